/*
 * Internal exception type for the uploader, offering the three usual constructors: none, a
 * message, or a message with an inner exception.
 */
using System;

namespace Brarovo.Front.Api.UseTogglePlugin.Uploader
{
    internal class GraphQlUploaderException : Exception
    {
        public GraphQlUploaderException()
        {
        }

        public GraphQlUploaderException(string message) : base(message)
        {
        }

        public GraphQlUploaderException(string message, Exception e) : base(message, e)
        {
        }
    }
}

/*
 * Reads the id of the created reversal, found under createReversal, as a long.
 */
using Newtonsoft.Json;
namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class UseToggleReversalAnswer
    {
        [JsonProperty("createReversal")]
        public CreateReversal CreateReversal { get; set; }
    }

    public class CreateReversal
    {
        [JsonProperty("id")]
        public long Id { get; set; }
    }
}

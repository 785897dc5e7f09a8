namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Attempts
{
    /// <summary>
    /// Tells GetLowRequest whether a request is sent as a query or as a mutation.
    /// </summary>
    internal enum EnumQLType
    {
        Query,
        Mutation
    }
}

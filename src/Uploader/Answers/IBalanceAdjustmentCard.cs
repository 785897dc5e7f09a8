namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    /// <summary>
    /// A card found on the service, as AddToggleCardToOrder holds the GetBalance reply.
    /// </summary>
    public interface IBalanceAdjustmentCard
    {
    }
}

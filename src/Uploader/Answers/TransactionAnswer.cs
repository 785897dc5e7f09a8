/*
 * JSON shape of a transaction, holding only its merchant_transaction_reference string; nullable
 * warnings are off for this file.
 */
#nullable disable

using Newtonsoft.Json;
namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class TransactionAnswer
    {
        [JsonProperty("merchant_transaction_reference")]
        public string MerchantTransactionReference { get; set; }
    }
}

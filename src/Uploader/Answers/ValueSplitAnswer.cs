/*
 * Splits an amount into tender and discount parts, both read as whole numbers.
 */
using Newtonsoft.Json;
namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class ValueSplitAnswer
    {
        [JsonProperty("tender")]
        public long Tender { get; set; }

        [JsonProperty("discount")]
        public long Discount { get; set; }
    }
}

/*
 * Maps the LineItems object's data array to a list of Datum records, each carrying only a numeric
 * id.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class UseToggleLineItems
    {
        [JsonProperty("LineItems")]
        public LineItems LineItems { get; set; }
    }

    public class LineItems
    {
        [JsonProperty("data")]
        public List<Datum> Data { get; set; }
    }

    public class Datum
    {
        [JsonProperty("id")]
        public long Id { get; set; }
    }
}

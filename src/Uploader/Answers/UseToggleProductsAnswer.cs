/*
 * Maps the Products array to a list of Product objects, each read from its id and name keys.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class UseToggleProductsAnswer
    {
        [JsonProperty("Products")]
        public List<Product> Products { get; set; }
    }

    public class Product
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}

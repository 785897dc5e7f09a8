/*
 * Maps a created order to its id and line items, each with a card holding id, reference, pin and
 * balance. CreateOrderAnswer pairs a product name with one parsed order answer and has no JSON
 * attributes.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class UseToggleCreateDigitalAnswer
    {
        [JsonProperty("createOrder")]
        public CreateOrder CreateOrder { get; set; }
    }

    public class CreateOrder
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("LineItems")]
        public List<LineItem> LineItems { get; set; }
    }
    
    public class LineItem
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("Card")]
        public Card Card { get; set; }
    }

    public class Card
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("card_reference")]
        public string CardReference { get; set; }

        /// <summary>
        /// The pin is kept as a string, so leading zeros survive.
        /// </summary>
        [JsonProperty("pin")]
        public string Pin { get; set; }

        [JsonProperty("balance")]
        public long Balance { get; set; }
    }

    public class CreateOrderAnswer
    {
        public string ProductName;
        public UseToggleCreateDigitalAnswer UseToggleCreateDigitalAnswer;
    }
}

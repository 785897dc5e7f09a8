/*
 * Maps the answer to a balance adjustment: its id and value, the line item with its card and
 * transaction reference, and the tender and discount split. CreateBalanceAjustmentAnswer carries
 * no JSON attributes, so it reads and writes its members under their own names, two as public
 * fields and the rest as properties.
 */
using System;

using Newtonsoft.Json;
namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class UseToggleCreateBalanceAdjustmentAnswer
    {
        [JsonProperty("createBalanceAdjustment")]
        public CreateBalanceAdjustment CreateBalanceAdjustment { get; set; }
    }

    public class CreateBalanceAdjustment
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("value")]
        public long Value { get; set; }

        /// <summary>
        /// Nested as LineItem, then Card and Transaction, mirroring the object layout in the JSON.
        /// </summary>
        [JsonProperty("LineItem")]
        public LineItemB LineItem { get; set; }

        [JsonProperty("ValueSplit")]
        public ValueSplitAnswer ValueSplit { get; set; }
    }

    public class LineItemB
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("Card")]
        public CardB Card { get; set; }
        
        [JsonProperty("Transaction")]
        public TransactionAnswer Transaction { get; set; }
    }

    public class CardB
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("card_reference")]
        public string CardReference { get; set; }

        [JsonProperty("balance")]
        public long Balance { get; set; }

        [JsonProperty("initial_balance")]
        public long InitialBalance { get; set; }

        /// <summary>
        /// DateTime here, unlike the card list answer, so the offset written in the text is not
        /// kept as a separate value.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTime CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTime UpdatedAt { get; set; }
    }

    /// <summary>
    /// Flat result with no JSON mapping; CardReference and Balance are fields, not properties, and
    /// all amounts are whole numbers.
    /// </summary>
    public class CreateBalanceAjustmentAnswer
    {
        public string CardReference;
        public long Balance;
        public bool IsRefunded { get; set; }
        public string ReturnReference { get; set; }
        public long InitialBalance { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
        public long Value { get; set; }
        public bool Failed { get; set; }
        public long Tender { get; set; }
        public long Discount { get; set; }
        public long LineItemId { get; set; }
    }
}

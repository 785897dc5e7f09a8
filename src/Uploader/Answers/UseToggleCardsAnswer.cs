/*
 * Maps one page of cards: Cards holds the data array and the total and per_page numbers exactly as
 * received. Each card exposes reference, balances, timestamps and a tender and discount split, and
 * it also serves as an IBalanceAdjustmentCard.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class UseToggleCardsAnswer
    {
        [JsonProperty("Cards")]
        public Cards Cards { get; set; }
    }

    public class Cards
    {
        [JsonProperty("data")]
        public List<UseToggleCardsAnswerCards> Data { get; set; }

        [JsonProperty("total")]
        public long Total { get; set; }

        [JsonProperty("per_page")]
        public long PerPage { get; set; }
    }

    public class UseToggleCardsAnswerCards : IBalanceAdjustmentCard
    {
        [JsonProperty("card_reference")]
        public string CardReference { get; set; }

        [JsonProperty("balance")]
        public long Balance { get; set; }

        [JsonProperty("initial_balance")]
        public long InitialBalance { get; set; }

        /// <summary>
        /// DateTimeOffset keeps the offset written in the timestamp text.
        /// </summary>
        [JsonProperty("created_at")]
        public DateTimeOffset CreatedAt { get; set; }

        [JsonProperty("updated_at")]
        public DateTimeOffset UpdatedAt { get; set; }

        /// <summary>
        /// Nullable, so a null or absent expiry stays null instead of becoming a default date.
        /// </summary>
        [JsonProperty("expiry_time")]
        public DateTimeOffset? ExpiryTime { get; set; }
        
        [JsonProperty("ValueSplit")]
        public ValueSplitAnswer ValueSplit { get; set; }
    }
}

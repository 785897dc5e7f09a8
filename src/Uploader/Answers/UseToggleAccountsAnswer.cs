/*
 * Maps a JSON answer whose Accounts array becomes a list of Account objects, each read from its id
 * and name keys.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class UseToggleAccountsAnswer
    {
        [JsonProperty("Accounts")]
        public List<Account> Accounts { get; set; }
    }

    public class Account
    {
        [JsonProperty("id")]
        public long Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}

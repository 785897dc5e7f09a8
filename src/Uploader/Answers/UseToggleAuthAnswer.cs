/*
 * Maps a nested answer, data then loginUser, down to one numeric id; each level is its own class
 * so Newtonsoft.Json can follow the nesting.
 */
using Newtonsoft.Json;
namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class UseToggleAuthAnswer
    {
        [JsonProperty("data")]
        public UseToggleAuthAnswerData Data { get; set; }
    }

    public class UseToggleAuthAnswerData
    {
        [JsonProperty("loginUser")]
        public LoginUser LoginUser { get; set; }
    }

    public class LoginUser
    {
        [JsonProperty("id")]
        public long Id { get; set; }
    }
}

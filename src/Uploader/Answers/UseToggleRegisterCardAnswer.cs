/*
 * Reads registerCard's id as nullable, so a null or absent id stays null rather than zero.
 */
using Newtonsoft.Json;
namespace Brarovo.Front.Api.UseTogglePlugin.Uploader.Answers
{
    public class UseToggleRegisterCardAnswer
    {
        [JsonProperty("registerCard")]
        public RegisterCard RegisterCard { get; set; }
    }

    public class RegisterCard
    {
        [JsonProperty("id")]
        public long? Id { get; set; }
    }
}

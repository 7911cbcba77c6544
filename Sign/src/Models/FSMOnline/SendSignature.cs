/*
 * Carries a signature id and the selected consent entries as a string array, under the JSON keys
 * the service expects.
 */
using Newtonsoft.Json;

namespace Sign.Models.FSMOnline
{
    public class SendSignature
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("CheckedEinwilligungFelder")]
        public string[] SelectedConsents { get; set; }
    }
}

/*
 * One consent read from JSON: its id, title, whether it is required or preselected, and the prompt
 * shown when it is left unselected.
 */
using Newtonsoft.Json;

namespace Sign.Models.FSMOnline
{
    public class Consent
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("titel")]
        public string Title { get; set; }

        [JsonProperty("pflicht")]
        public bool Required { get; set; }

        [JsonProperty("vorausgewaehlt")]
        public bool Preselected { get; set; }

        [JsonProperty("hinweisNichtAusgewaehlt")]
        public string UnselectedPrompt { get; set; }
    }
}

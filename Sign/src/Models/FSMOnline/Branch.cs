using Newtonsoft.Json;

namespace Sign.Models.FSMOnline
{
    public class Branch
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("kuerzel")]
        public string Code { get; set; }

        [JsonProperty("bezeichnung")]
        public string Name { get; set; }

        [JsonProperty("ausgeblendet")]
        public bool Hide { get; set; }

        public override string ToString()
        {
            // The text of the branch's button in the branch selection sheet.
            return Code + " - " + Name;
        }
    }
}

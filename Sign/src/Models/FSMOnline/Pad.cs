/*
 * Describes a signature pad record as read from JSON. Newtonsoft.Json maps the service's field
 * names onto these properties, and ToString returns the pad's name.
 */
using Newtonsoft.Json;

namespace Sign.Models.FSMOnline
{
    public class Pad
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("bezeichnung")]
        public string Name { get; set; }

        [JsonProperty("fidFiliale")]
        public string BranchId { get; set; }

        [JsonProperty("deviceId")]
        public string DeviceId { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }
}

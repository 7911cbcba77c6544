/*
 * Carries the device's hardware id, customer id, client id and user name as one JSON object with
 * German key names.
 */
using Newtonsoft.Json;

namespace Sign.Models.FSMOnline
{
    public class AuthRefreshRequest
    {
        [JsonProperty("hardwareId")]
        public string HardwareId { get; set; }

        [JsonProperty("kundenId")]
        public int CustomerId { get; set; }

        [JsonProperty("mandantId")]
        public int ClientId { get; set; }

        [JsonProperty("benutzername")]
        public string UserName { get; set; }
    }
}

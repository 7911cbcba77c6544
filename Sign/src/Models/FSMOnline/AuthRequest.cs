/*
 * Carries the user name, password and hardware id as one JSON object, with German keys for name
 * and password.
 */
using Newtonsoft.Json;

namespace Sign.Models.FSMOnline
{
    public class AuthRequest
    {
        [JsonProperty("benutzername")]
        public string UserName { get; set; }

        [JsonProperty("passwort")]
        public string Password { get; set; }

        [JsonProperty("hardwareId")]
        public string HardwareId { get; set; }
    }
}

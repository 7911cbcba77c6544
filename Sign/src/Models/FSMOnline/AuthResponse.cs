using Newtonsoft.Json;

namespace Sign.Models.FSMOnline
{
    /// <summary>
    /// Answer to a login or refresh; ErrorMessage is set instead of the token when it failed.
    /// </summary>
    public class AuthResponse
    {
        [JsonProperty("token")]
        public string Token { get; set; }

        /// <summary>
        /// Unix seconds.
        /// </summary>
        [JsonProperty("expiresAt")]
        public int ExpiresAt { get; set; }

        [JsonProperty("kundenId")]
        public int CustomerId { get; set; }

        [JsonProperty("mandantId")]
        public int ClientId { get; set; }

        [JsonProperty("errorMessage")]
        public string ErrorMessage { get; set; }
    }
}

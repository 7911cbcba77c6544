/*
 * Shapes the JSON reply to a signature creation, which holds a list of error entries and a view
 * model carrying an id.
 */
using Newtonsoft.Json;

namespace Sign.Models.FSMOnline
{
    public class SignatureCreateResponse
    {
        /// <summary>
        /// Stays null when the reply omits the key, because Newtonsoft.Json leaves missing members
        /// at their default, so check it before iterating.
        /// </summary>
        [JsonProperty("responses")]
        public ErrorResponse[] Responses { get; set; }

        [JsonProperty("viewModel")]
        public SignatureCreateResponseViewModel ViewModel { get; set; }

        public class SignatureCreateResponseViewModel
        {
            [JsonProperty("id")]
            public string Id { get; set; }
        }

        public class ErrorResponse
        {
            [JsonProperty("errorMessage")]
            public string ErrorMessage { get; set; }
        }
    }
}

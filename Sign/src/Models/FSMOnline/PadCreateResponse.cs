/*
 * Wraps the Pad that a pad-creation reply carries under its viewModel key.
 */
using Newtonsoft.Json;

namespace Sign.Models.FSMOnline
{
    public class PadCreateResponse
    {
        [JsonProperty("viewModel")]
        public Pad ViewModel { get; set; }
    }
}

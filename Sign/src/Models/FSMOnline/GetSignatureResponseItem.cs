/*
 * One signature entry of a job read from JSON; DocProcessManager takes the signee of the first
 * unsigned entry as the next signee.
 */
using Newtonsoft.Json;

namespace Sign.Models.FSMOnline
{
    /// <summary>
    /// One signature of a job.
    /// </summary>
    public class GetSignatureResponseItem
    {
        [JsonProperty("id")]
        public string SignatureId { get; set; }

        [JsonProperty("unterzeichner")]
        public string Signee { get; set; }

        [JsonProperty("unterschrieben")]
        public bool Signed { get; set; }
    }
}

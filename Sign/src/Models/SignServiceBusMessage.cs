using Newtonsoft.Json;

namespace Sign.Models
{
    /// <summary>
    /// A signing job as it arrives on the bus, as the student token answers it, or as the demo
    /// contract is built.
    /// </summary>
    public class SignServiceBusMessage
    {
        [JsonProperty("jobId")]
        public string JobId { get; set; }

        [JsonProperty("formId")]
        public string FormId { get; set; }

        [JsonProperty("padId")]
        public string PadId { get; set; }

        [JsonProperty("signatureId")]
        public string SignatureId { get; set; }

        [JsonProperty("consents")]
        public bool Consents { get; set; }

        [JsonProperty("signee")]
        public string Signee { get; set; }

        [JsonProperty("fileUrl")]
        public string FileUrl { get; set; }

        [JsonProperty("privacySignatureId")]
        public string PrivacySignatureId { get; set; }
    }
}

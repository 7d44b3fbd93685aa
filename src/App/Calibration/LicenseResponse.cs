/*
 * Every property is nullable, so a key missing from the server's JSON stays null instead of taking
 * a default. The nested classes map only the keys read here, and other members in the answer are
 * skipped by the serializer.
 */
using System.Text.Json.Serialization;

namespace App.Calibration
{
    /// <summary>
    /// The licence server's answer to an activation or validation request.
    /// </summary>
    public class LicenseResponse
    {
        /// <summary>
        /// Activation answers carry activated and validation answers carry valid; the other one
        /// stays null.
        /// </summary>
        [JsonPropertyName("activated")]
        public bool? Activated { get; set; }

        [JsonPropertyName("valid")]
        public bool? Valid { get; set; }

        [JsonPropertyName("error")]
        public string? Error { get; set; }

        [JsonPropertyName("license_key")]
        public LicenseKeyInfo? LicenseKey { get; set; }

        [JsonPropertyName("instance")]
        public InstanceInfo? Instance { get; set; }

        [JsonPropertyName("meta")]
        public MetaInfo? Meta { get; set; }

        public class LicenseKeyInfo
        {
            [JsonPropertyName("status")]
            public string? Status { get; set; }
        }

        public class InstanceInfo
        {
            [JsonPropertyName("id")]
            public string? Id { get; set; }
        }

        public class MetaInfo
        {
            /// <summary>
            /// Read as a JSON number, not as a string.
            /// </summary>
            [JsonPropertyName("product_id")]
            public long? ProductId { get; set; }

            [JsonPropertyName("customer_email")]
            public string? CustomerEmail { get; set; }

            [JsonPropertyName("customer_name")]
            public string? CustomerName { get; set; }
        }
    }
}

/*
 * JSON shape for a discovery result; StatusCode is nullable, so an absent statusCode stays null
 * rather than 0.
 */
using Newtonsoft.Json;

namespace AccountConfig
{
    public class GacsDiscoveryModel
    {
        [JsonProperty("signature")]
        public string Signature { get; set; }

        [JsonProperty("rawDiscoveryResponse")]
        public string RawDiscoveryResponse { get; set; }

        [JsonProperty("address")]
        public string Address { get; set; }

        [JsonProperty("statusCode")]
        public int? StatusCode { get; set; }
    }
}

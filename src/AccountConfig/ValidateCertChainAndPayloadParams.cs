/*
 * Public fields, not properties, bound by Newtonsoft to the JSON keys signature and payload.
 */
using Newtonsoft.Json;

namespace AccountConfig
{
    public class ValidateCertChainAndPayloadParams
    {
        [JsonProperty("signature")]
        public string signature;

        [JsonProperty("payload")]
        public string payload;
    }
}

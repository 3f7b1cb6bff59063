using System.Collections.Generic;
using AccountConfigLib;
using Dazzle.BaseClassLibrary.Network;

namespace AccountConfig.SessionRecording
{
    /// <summary>
    /// Cwa to SR agent base store info payload.
    /// </summary>
    public class CwaToSraStoreInfoBasePayload
    {
        /// <summary>
        /// Store user. 
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "username")]
        public string Username { get; set; }

        /// <summary>
        /// Customer ID.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "customerId")]
        public string CustomerId { get; set; }

        /// <summary>
        /// Store Type.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "storeType")]
        public AccountType StoreType { get; set; }

        /// <summary>
        /// DaaS Auth Token.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "srsecondaryDSAuthToken")]
        public string SrSecondaryDSAuthToken { get; set; }
    }

    /// <summary>
    /// Cwa to SR agent store info payload for StoreFront and Gateway URL.
    /// </summary>
    public class CwaToSraStoreInfoPayload : CwaToSraStoreInfoBasePayload
    {
        /// <summary>
        /// Gateway URL.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "gatewayUrl")]
        public string GatewayUrl { get; set; }

        /// <summary>
        /// NGS cookie. 
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "ngsCookie")]
        public string NgsCookie { get; set; }

        /// <summary>
        /// Network type. 
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "networkType")]
        public StoreReachabilityMode ReachabilityMode { get; set; }

        /// <summary> 
        /// SR cloud policy endpoint/URL. 
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "srpolicyEndpoint")]
        public string SrPolicyUrl { get; set; }

        /// <summary> 
        /// SR cloud server endpoint/URL. 
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "srserverEndpoint")]
        public string SrServerUrl{ get; set; }
    }

    /// <summary>
    /// CWA to SR agent store info payload for SR cloud endpoints(SR Cloud server url & policy url).
    /// </summary>
    public class CwaToSraCloudStoreInfoPayload : CwaToSraStoreInfoBasePayload
    {
        /// <summary>
        /// SR Cloud endpoints.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "srCloudEndpoints")]
        public List<SrCloudEndpoint> SrCloudEndpoints { get; set; }

        /// <summary>
        /// True if the URLs provided in "srCloudEndpoints" are enabled else false.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "serviceEnabled")]
        public bool ServiceEnabled { get; set; }

        /// <summary>
        /// Version of the message.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(PropertyName = "version")]
        public string Version { get; set; } = "2.0";
    }
}

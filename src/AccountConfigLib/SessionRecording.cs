using System.Collections.Generic;
using Dazzle.BaseClassLibrary.Network;

namespace AccountConfigLib
{
    /// <summary>
    /// What the session recording agent needs for an on-premises store.
    /// </summary>
    public class AuthInfoOnPrem
    {
        public string SecondaryToken { get; set; }
        public string NgsCookie { get; set; }
        public string GatewayUrl { get; set; }
        public StoreReachabilityMode NetworkType { get; set; }
    }

    /// <summary>
    /// What the session recording agent needs for a cloud store.
    /// </summary>
    public class AuthInfoCloud
    {
        public string SecondaryToken { get; set; }
        public bool ServiceEnabled { get; set; }
        public List<SrCloudEndpoint> CustomerEndpoints { get; set; }
    }

    /// <summary>
    /// One session recording cloud endpoint, e.g. Id "CallHome".
    /// </summary>
    public class SrCloudEndpoint
    {
        public string Id { get; set; }
        public string Url { get; set; }
    }

    /// <summary>
    /// The session recording cloud endpoints service's answer.
    /// </summary>
    public class SrCloudEndpointResponse
    {
        public List<SrCloudEndpoint> CustomerEndpoints { get; set; }
    }

    /// <summary>
    /// The CallHome endpoint's answer.
    /// </summary>
    public class SrCloudCallHomeResponse
    {
        public SrCloudCallHomeProperties Properties { get; set; }
    }

    public class SrCloudCallHomeProperties
    {
        public bool EndpointRecordingEnabled { get; set; }
    }
}

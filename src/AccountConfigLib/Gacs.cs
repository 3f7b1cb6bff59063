using System.Collections.Generic;

namespace AccountConfigLib
{
    /// <summary>
    /// GACS (app configuration service) documents, headers and payloads. Member names are the
    /// JSON keys.
    /// </summary>
    public class GetAppConfigDiscoveryDocumentCallbackPayload
    {
        public bool status;
        public GacsClientHandle gacsClientHandle;
        public List<ServiceUrl> storeUrls;
        public List<AllowedWebStoreUrl> allowedWebStores;
        public PreferredURL preferredUrl;
        public string storeAdditionAllowType;
        public bool isGACSConfiguredForWorkspace;
    }

    /// <summary>
    /// The GACS client handle as the page sees it: id is the handle string, type is "gacs".
    /// </summary>
    public class GacsClientHandle
    {
        public string id;
        public string type;
    }

    public class ServiceUrl
    {
        public string url;
        public string type;
        public bool isSelected;
        public string settingsAvailability;
        public string gacsStoreAllowType;
    }

    public class AllowedWebStoreUrl
    {
        public string url;
        public string type;
    }

    public class PreferredURL
    {
        public string url;
        public string type;
    }

    /// <summary>
    /// The part of a raw GACS discovery document that names the settings endpoints:
    /// {"Workspace": {"GacsSettingsEndpointsList": [{"Name": "public"|"private", "Url": "..."}]}}.
    /// </summary>
    public class DiscoveryResponseModel
    {
        public DiscoveryWorkspace Workspace;
    }

    public class DiscoveryWorkspace
    {
        public List<DiscoverySettingsEndpoint> GacsSettingsEndpointsList;
    }

    public class DiscoverySettingsEndpoint
    {
        public string Name;
        public string Url;
    }

    /// <summary>
    /// The outcome of checking a cached discovery file.
    /// </summary>
    public enum GacsDiscoveryStatus
    {
        Success = 0,
        InvalidPublicEndpoint,
        DiscoveryFileNotFound,
        DiscoveryFileIncorrect,
        SignatureMissing,
        DiscoveryResponseMissing,
        InvalidSignature,
        GeneralError
    }

    /// <summary>
    /// The settings request handed to ConfigUtils.FetchAppConfigV2Settings as JSON.
    /// </summary>
    public class StoreInformation
    {
        public string PublicGACSEndpoint { get; set; }
        public string PrivateGACSEndpoint { get; set; }
        public string StoreId { get; set; }
        public string ConfigUrl { get; set; }
        public bool AuthCall { get; set; }
        public GacsHeaders GacsHeaders { get; set; }
    }

    /// <summary>
    /// The request headers of a GACS settings fetch.
    /// </summary>
    public class GacsHeaders
    {
        public string ObrotroClientUrl { get; set; }
        public string ObrotroClientDeviceId { get; set; }
        public string ObrotroTransactionId { get; set; }
        public string ObrotroAuthdomain { get; set; }
        public string Authorization { get; set; }
    }

    /// <summary>
    /// The client URL header's JSON; unset members stay null so they are left out.
    /// </summary>
    public class ClientUrl
    {
        public string workspaceURL;
        public string webstoreURL;
        public string storefrontURL;
        public string gatewayURL;
    }
}

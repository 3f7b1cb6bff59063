using System.Collections.Generic;
using AccountConfig;
using Dazzle.Model;

namespace AccountConfigLib
{
    /// <summary>
    /// Parameters sent by or to the page as JSON. Member names are the JSON keys (reading is
    /// case-insensitive).
    /// </summary>
    public class AddAccountWithoutUIParams
    {
        public string storeUrl;
        public string configuredByAdmin;
        public bool isDiscoveredByEmail;
        public string sourceAddress;
        public bool allowCredUi;
        public string storeID;
    }

    public class StartCloudStoreFlowParams
    {
        public Dictionary<string, string> EndpointsInfo;
        public GacsDiscoveryModel GacsDiscoveryInfo;
        public RoamingAccountsEndpoints ParsedAccountsXML;
        public string RawAccountsXML;
        public object IdpClientConfig;
        public string Digest;
        public string UserInput;
        public GacsSettingsEndPoints GacsSettingsEndpoints;
        public string configuredByAdmin;
        public string gacsStoreAllowType;
        public bool? AllowCredUi;
    }

    public class StartLegacyStoreFlowParams
    {
        public string Url;
        public GacsDiscoveryModel GacsDiscoveryInfo;
        public string Type;
        public bool IsStoreFront;
        public GacsSettingsEndPoints GacsSettingsEndpoints;
        public string GacsStoreAllowType;
        public string ConfiguredByAdmin;
    }

    public class CustomPortalFlowParams
    {
        public string storeUrl;
        public GacsDiscoveryModel GacsDiscoveryInfo;
        public GacsSettingsEndPoints gacsSettingsEndPoints;
        public string userInput;
        public string configuredByAdmin;
        public string gacsStoreAllowType;
        public string storeID;
    }

    public class AddSelectedStoreParams
    {
        public string ctxAccountId;
        public GacsSettingsEndPoints gacsSettingsEndPoints;
        public string gacsStoreAllowType;
        public GacsDiscoveryModel GacsDiscoveryInfo;
    }

    /// <summary>
    /// Stores found by email or URL discovery (setAddressDiscoveredStoreUrlsV2).
    /// </summary>
    public class DiscoveredStoreWithAddress
    {
        public string configuredByAdmin;
        public List<AddressDiscoveredStore> storeUrls;
        public GacsSettingsEndPoints gacsSettingsEndpoints;
        public bool isEmail;
        public string address;
    }

    /// <summary>
    /// One store found by discovery. type is "serviceURL" or "allowedWebStoreURL";
    /// settingsAvailability is "settingsAvailable" when GACS settings exist; gacsStoreAllowType is
    /// "single" or "multiple".
    /// </summary>
    public class AddressDiscoveredStore
    {
        public string type;
        public string storeUrl;
        public string settingsAvailability;
        public string gacsStoreAllowType;
        public bool isSelected;
    }

    public class FetchGACSSettingsV2Params
    {
        public string storeUrl;
        public GacsSettingsEndPoints gacsSettingsEndpoints;
        public bool isStorefront;
        public bool isPrivate;
    }

    /// <summary>
    /// The public and private GACS settings endpoints of a store.
    /// </summary>
    public class GacsSettingsEndPoints
    {
        public GacsSettingsEndPoint publicEndPoint;
        public GacsSettingsEndPoint privateEndPoint;
    }

    public class GacsSettingsEndPoint
    {
        public string url;
    }

    /// <summary>
    /// The receiver's configuration mode, OR-ed into ConfigureCR's flags word next to 0x2000, so
    /// the values are distinct low bits.
    /// </summary>
    public enum ConfigType
    {
        Normal = 0,
        ForceLocation = 1,
        TrustLocation = 2,
        DevMode = 4
    }
}

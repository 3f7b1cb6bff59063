using System.Collections.Generic;

namespace AccountConfigLib
{
    /// <summary>
    /// Payloads of the answers sent to the page, and the page's answers the controller waits for.
    /// Member names are the JSON keys (reading is case-insensitive).
    /// </summary>
    public class ShouldAddAccountProceedCallbackPayload
    {
        public bool status;
    }

    public class LegacyStoreCallbackPayload
    {
        public List<Account> accounts;
    }

    public class ValidateCertificateAndPayloadCallback
    {
        public bool isValid;
    }

    public class GetEmailDiscoveredUrlUsingDNSandDHCPCallbackPayload
    {
        public string discoveredUrl;
    }

    public class GACSHybridStoreInfoModel
    {
        public string StoreURL;
        public string GatewayURL;
        public string Type;
    }

    public class GetAllGACSHybridStoresInfoPayload
    {
        public List<GACSHybridStoreInfoModel> stores;
    }

    public class IsSwitchViewAllowedOnAuthUICallbackPayload
    {
        public bool status;
    }

    /// <summary>
    /// The page's result of a GACS discovery (onPerformGACSDiscoveryComplete payload).
    /// </summary>
    public class PerformGACSDiscoveryResponse
    {
        public int ErrorCode;
        public string ErrorDescription;
        public string Signature;
        public string RawDiscoveryResponse;
        public List<AddressDiscoveredStore> StoreUrls;
        public GacsSettingsEndPoints GacsSettingsEndpoints;
    }

    public class OnPerformGACSDiscoveryCompleteResponse
    {
        public ResponseStatusEnum status;
        public PerformGACSDiscoveryResponse payload;
    }

    /// <summary>
    /// The page's answer to getNetworkLocation; Location is "NetworkLocationLAN" on the internal
    /// network.
    /// </summary>
    public class GetNetworkLocationResponse
    {
        public int ErrorCode;
        public string ErrorDescription;
        public string Location;
    }

    public class OnGetNetworkLocationCompleteResponse
    {
        public ResponseStatusEnum status;
        public GetNetworkLocationResponse payload;
    }
}

using System;
using System.Collections.Generic;
using Dazzle.Model;

namespace AccountConfigLib
{
    /// <summary>
    /// Asks the host to switch the current store, by service record id or by config URL.
    /// </summary>
    public class SwitchStoreArgs : EventArgs
    {
        public string switchUsingStoreId { get; set; }
        public string switchUsingConfigUrl { get; set; }
    }

    /// <summary>
    /// Raised when adding an account without UI failed.
    /// </summary>
    public class AddAccountWithoutUIErrorEventArgs : EventArgs
    {
        public string StoreUrl { get; set; }
    }

    /// <summary>
    /// An add-store request from another component (the "AddStore" event). storeType is a
    /// ProviderType value; callback answers (requestId, responseJson).
    /// </summary>
    public class AddStoreArgs : EventArgs
    {
        public string source { get; set; }
        public int storeType { get; set; }
        public string requestId { get; set; }
        public string storeInfo { get; set; }
        public Action<string, string> callback { get; set; }
    }

    /// <summary>
    /// Asks the host for the account list; the host answers through Callback(Id, accountsJson).
    /// </summary>
    public class GetAccountsEventArgs : EventArgs
    {
        public string Id { get; set; }
        public Action<string, string> Callback { get; set; }
    }

    /// <summary>
    /// Asks the host to add a cloud store; the host answers through Callback(Id, responseJson).
    /// </summary>
    public class AddNewCloudProviderEventArgs : EventArgs
    {
        public string Id { get; set; }
        public IDictionary<string, string> DiscoveryEndpointsJson { get; set; }
        public RoamingAccountsEndpoints RoamingAccountsEndpointsJson { get; set; }
        public string RawRoamingAccountsResponse { get; set; }
        public object IdpClientConfig { get; set; }
        public string Digest { get; set; }
        public string FTUUrl { get; set; }
        public GacsSettingsEndPoints GACSSettingsEndpointsJson { get; set; }
        public Action<string, string> Callback { get; set; }
        public string ConfiguredByAdmin { get; set; }
        public string GACSStoreAllowType { get; set; }
        public bool AllowCredUi { get; set; }
    }

    /// <summary>
    /// Asks the host to add an on-premises store; the host answers through Callback(Id, responseJson).
    /// </summary>
    public class AddNewOnPremProviderEventArgs : EventArgs
    {
        public string Id { get; set; }
        public IDictionary<string, string> DiscoveryEndpointsJson { get; set; }
        public RoamingAccountsEndpoints RoamingAccountsEndpointsJson { get; set; }
        public string RawRoamingAccountsResponse { get; set; }
        public string StoreType { get; set; }
        public string FtuUrl { get; set; }
        public Action<string, string> Callback { get; set; }
        public bool AllowCredUi { get; set; }
        public GacsSettingsEndPoints GACSSettingsEndpoints { get; set; }
        public string GACSStoreAllowType { get; set; }
    }

    /// <summary>
    /// Asks the host to add a web store (custom portal). The host puts its answer in
    /// CallbackResponse and hands the same args to the controller's StartCustomPortalFlowCallback.
    /// </summary>
    public class AddNewCustomPortalProviderEventArgs : EventArgs
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public GacsSettingsEndPoints gacsSettingsEndPoints { get; set; }
        public string FTUUrl { get; set; }
        public string configuredByAdmin { get; set; }
        public bool isSelected { get; set; }
        public string GACSStoreAllowType { get; set; }
        public string storeID { get; set; }
        public AccountConfigCallbackResponse CallbackResponse { get; set; }
    }

    /// <summary>
    /// Gives the host the GACS settings endpoints of an account or store.
    /// </summary>
    public class AddEndpointsEventArgs : EventArgs
    {
        public string PublicGACSEndpoint { get; set; }
        public string PrivateGACSEndpoint { get; set; }
        public string FtuUrl { get; set; }
        public string DiscoveryUrl { get; set; }
        public string AccountId { get; set; }
        public string GACSStoreAllowType { get; set; }
    }

    /// <summary>
    /// Asks the host to disable or enable a store as the GACS policy says.
    /// </summary>
    public class ToggleStoreByGACSArgs : EventArgs
    {
        public string ServiceRecordID { get; set; }
        public string GACSStoreAllowType { get; set; }
    }

    /// <summary>
    /// Asks the host to create a placeholder store for a URL found by email or URL discovery.
    /// </summary>
    public class CreateDummyProviderArgs : EventArgs
    {
        public string storeUrl { get; set; }
        public string sourceAddress { get; set; }
        public bool isEmail { get; set; }
        public string publicGACSEndpoint { get; set; }
        public string privateGACSEndpoint { get; set; }
        public string configuredByAdmin { get; set; }
        public string gacsStoreAllowType { get; set; }
    }

    /// <summary>
    /// Asks the controller to refresh a discovery document through the page. ReqContext may be
    /// null; the controller then makes its own.
    /// </summary>
    public class GetRefreshDiscoveryDocEventArgs : EventArgs
    {
        public IAccountConfigRequestContext ReqContext { get; set; }
        public string Id { get; set; }
        public string DiscoveryUrl { get; set; }
        public bool AllowCredUi { get; set; }
    }
}

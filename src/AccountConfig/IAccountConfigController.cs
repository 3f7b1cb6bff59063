using System;
using System.Collections.Generic;
using Dazzle.Browsers;
using Dazzle.Model;
using AccountMigration;
using AccountConfigLib;

namespace AccountConfig
{
    /// <summary>
    /// Host-side controller behind the bridge: it runs the account flows and reports results to the
    /// web view by request id.
    /// </summary>
    public interface IAccountConfigController
    {
        /// <summary>
        /// Gets or sets the AccountConfigView.
        /// </summary>
        ICtxWebBrowser AccountConfigView { get; set; }

        /// <summary>
        /// List of request ids for which response is pending
        /// </summary>
        List<string> PreservedRequestId { get; set; }

        /// <summary>
        /// Read-only; set by the controller as the user picks an account.
        /// </summary>
        string SelectedAccount { get; }

        /// <summary>
        /// Account Config Web UI is ready to load.
        /// </summary>
        void AccountConfigReady();

        /// <summary>
        /// Start the add account flow.
        /// </summary>
        void StartAddAccountFlow();

        /// <summary>
        /// Add Store Without UI
        /// </summary>
        /// <param name="configURL"></param>
        /// <param name="configuredByAdmin"></param>
        /// <param name="serviceRecordId"></param>
        /// <param name="isDiscoveredByEmail"></param>
        /// <param name="sourceAddress"></param>
        /// <param name="allowCredUi"></param>
        string AddAccountWithoutUI(string configURL, string configuredByAdmin, string serviceRecordId = null, bool isDiscoveredByEmail = false, string sourceAddress = "", bool allowCredUi = true);

        /// <summary>
        /// Switch view the given URL name.
        /// </summary>
        void SwitchView(string viewName);

        /// <summary>
        /// Get the list of accounts added on the host.
        /// </summary>
        /// <param name="id">Request id.</param>
        void GetAccounts(string id);

        /// <summary>
        /// List of Accounts.
        /// </summary>
        /// <param name="accountsList"> Accounts Info. </param>
        void AccountsPopulated(string id, string accountsList);

        /// <summary>
        /// Add a new Store URL on the host.
        /// </summary>
        /// <param name="e">Event arguments.</param>
        void AddStore(EventArgs e);

        /// <summary>
        /// Start the cloud store flow
        /// </summary>
        /// <param name="paramsjson"> Parameters containing the URL of the new store to be added with cloud launch option </param>
        /// <param name="callback"> Callback function to be executed after showing onboarding UI </param>
        void StartCloudStoreFlow(string id, string paramsjson, Action<string, string> callback = null);

        /// <summary>
        /// Initial params that are required by the webview before the configuration flow starts. Will be empty if there
        /// no params.
        /// </summary>
        /// <returns>Dictionary of param name vs value.</returns>
        Dictionary<string, string> GetAccountConfigInitData();

        /// <summary>
        /// Forwards a named action from the page.
        /// </summary>
        void SendAction(string action);

        /// <summary>
        /// perfTimeStamp is passed as text exactly as the page sent it.
        /// </summary>
        void PerformanceMeasure(string eventName, string perfTimeStamp);

        void ShowAccounts();

        void DoTryAgain();

        /// <summary>
        /// Ends the flow and releases what the controller holds.
        /// </summary>
        void CleanExit();

        /// <summary>
        /// Fire the callback for the request Id.
        /// </summary>
        /// <param name="id">Req Id.</param>
        /// <param name="response">Json response.</param>
        void SetResponse(string id, string response);

        void CloseAddAccountView();

        /// <summary>
        /// Returns a request id that OnDiscoveryRefreshComplete later answers.
        /// </summary>
        string StartDiscoveryRefresh(object sender, EventArgs e);

        void OnDiscoveryRefreshComplete(string id, string response);

        /// <summary>
        /// An empty transactionId means no transaction id was supplied by the caller.
        /// </summary>
        PerformGACSDiscoveryResponse PerformGACSDiscovery(string id, string address, string transactionId = "");

        GetNetworkLocationResponse GetNetworkLocation(string url);

        void DisableStoreByGACS(string id, string serviceRecordId, string gacsStoreAllowType);

        void EnableStoreByGACS(string id, string serviceRecordId, string gacsStoreAllowType);

        void OnPerformGACSDiscoveryComplete(string id, string response);

        void OnGetAppConfigDiscoveryDocumentComplete(string id, string response);

        /// <summary>
        /// status mirrors the result field of ConfigCRStatusParams, and requestID should be one
        /// held in PreservedRequestId.
        /// </summary>
        void HandleConfigCRResponse(int status, string requestID);

        void StartLegacyStoreFlow(string id, string jsonParams);

        void ShouldAddAccountProceed(string id, string param);

        /// <summary>
        /// accList is the account list text received from the receiver.
        /// </summary>
        void ProcessAccountInfoFromReceiver(string accList);
        void AddSelectedAccount(string requestId, string jsonParams);

        /// <summary>
        /// callback, when given, runs once the on-premises flow has a response.
        /// </summary>
        void StartOnPremStoreFlow(string id, string jsonParams, Action<string, string> callback = null);

        void ValidatePublicCertChain(string requestId, string certificate);

        void ValidateCertChainAndPayload(string requestId, string jsonParams);

        void SetAddressDiscoveredStoreUrls(string storeUrlWithAddress);

        void SetAddressDiscoveredStoreUrlsV2(string storeUrlWithAddress);

        void FetchGACSSettingsV2(string jsonParams);

        void OnAddAccountWithoutUIComplete(string id, string response);

        void OnGetNetworkLocationComplete(string id, string response);

        void StartCustomPortalFlow(string id, string jsonParams);

        void StartCustomPortalFlowCallback(object sender, EventArgs e);

        void AddNewWSAccount();

        void SkipWSMigration();

        void StartAccountMigrationFlow(string skipCount);

        IAccountMigrationController GetAccountMigrationInstance();

        void MigrateAccountFromWebToNative(IGlobalState state, String storeUrl, String gatewayUrl);

        void ValidateConfigSettings(string reqId, string jsonParams);

        void GetEmailDiscoveredUrlUsingDNSandDHCP(string id, string jsonParams);

        void GetAppConfigDiscoveryDocument(string id, string jsonParams);

        void Dispose();

        void switchNativeWebView(string switchNativeWebViewParamsJson);

        void IsSwitchViewAllowedOnAuthUI(string reqId);

        void GetAllGACSHybridStoresInfo(string id);
    }
}

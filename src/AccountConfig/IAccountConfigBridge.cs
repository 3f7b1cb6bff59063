/*
 * Declares the string-only surface between the account configuration web UI and native code.
 * Requests take an id plus a plain or JSON string. Many requests have a same-named
 * on...Complete(id, response) counterpart whose id ties a reply to its request. Some members take
 * no id, such as accountConfigReady, switchView and showAccounts, and have no declared
 * counterpart. Every member returns void, so any result has to come back through a later call
 * rather than a return value.
 */
namespace AccountConfig
{
    public interface IAccountConfigBridge
    {
        void fetch(string id, string inputJSON);

        void writeTrace(string traceInfo);

        void startLegacyStoreFlow(string id, string param);

        void shouldAddAccountProceed(string id, string param);

        void onRefreshComplete(string id, string response);

        void onPerformGACSDiscoveryComplete(string id, string response);

        /// <summary>
        /// Takes no arguments and only signals readiness, with no id to answer.
        /// </summary>
        void accountConfigReady();

        void onWebUIReadyToLoad(string storeDetails);

        void getAccounts(string id);

        void startCloudStoreFlow(string id, string jsonParams);

        void startOnPremStoreFlow(string id, string jsonParams);

        void addSelectedAccount(string requestId, string jsonParams);

        void validatePublicCertChain(string requestId, string certificate);

        void validateCertChainAndPayload(string requestId, string jsonParams);

        /// <summary>
        /// Neither this nor the V2 variant below takes a request id, and no completion member is
        /// declared for them.
        /// </summary>
        void setAddressDiscoveredStoreUrls(string storeUrlWithAddress);

        void setAddressDiscoveredStoreUrlsV2(string storeUrlWithAddress);

        /// <summary>
        /// Unlike most requests, this carries only a JSON payload and no id.
        /// </summary>
        void fetchGACSSettingsV2(string jsonParams);

        void validateConfigSettings(string reqId, string jsonParams);

        void getEmailDiscoveredUrlUsingDNSandDHCP(string reqId, string jsonParams);

        void getAppConfigDiscoveryDocument(string id, string jsonParams);

        void onAddAccountWithoutUIComplete(string id, string response);

        void onGetNetworkLocationComplete(string id, string response);

        void continueMigration();

        void skipMigration();

        void displayCertificate(string displayCertificateParamsJson);

        void switchNativeWebView(string switchNativeWebViewParamsJson);

        void isSwitchViewAllowedOnAuthUI(string reqId);

        void getAllGACSHybridStoresInfo(string id);

        void startAddAccountFlow();

        void switchView(string viewName);

        void onGetAccountsComplete(string id, string accountsList);

        void onCloudStoreComplete(string id, string response);

        /// <summary>
        /// Pascal-cased unlike its neighbours, so case-sensitive lookups must use this exact
        /// spelling.
        /// </summary>
        void AddAccountWithoutUI(string requestId, string addAccountWithoutUIParams);

        void GetNetworkLocation(string requestId, string getNetworkLocationParams);

        void onLegacyStoreComplete(string id, string response);

        void onShouldAddAccountProceedComplete(string id, string response);

        /// <summary>
        /// The lowercase "on" in "AllowedonAuthUI" differs from isSwitchViewAllowedOnAuthUI and
        /// must be matched exactly.
        /// </summary>
        void onIsSwitchViewAllowedonAuthUIComplete(string id, string response);

        void onOnPremStoreComplete(string id, string response);

        void sendAction(string action);

        void performanceMeasure(string jsonParam);

        void showAccounts();

        void doTryAgain();

        /// <summary>
        /// Takes three separate strings rather than a JSON payload, and allowCredUi arrives as
        /// text, not a bool.
        /// </summary>
        void startDiscoveryRefresh(string transactionId, string discoveryUrl, string allowCredUi);

        void performGACSDiscovery(string transactionId, string performGACSDiscoveryParams);

        void onAddSelectedAccountComplete(string requestId, string payload);

        void onValidatePublicCertChainComplete(string requestId, string payload);

        void onValidateCertChainAndPayloadComplete(string requestId, string payload);

        void closeAddAccountView();

        void onCustomPortalComplete(string id, string response);

        void onValidateConfigSettingsComplete(string reqId, string response);

        void onGetEmailDiscoveredUrlUsingDNSandDHCPComplete(string reqId, string response);

        void onGetAppConfigDiscoveryDocumentComplete(string reqId, string response);

        /// <summary>
        /// skipCount is passed as a string, so any count has to be parsed by the receiver.
        /// </summary>
        void startAccountMigrationFlow(string skipCount);

        void onGetAllGACSHybridStoresInfoComplete(string id, string accountsList);
    }
}

/*
 * Implements IAccountConfigController for tests by handing most calls to one static
 * AccountConfigController, which the constructor builds. For asynchronous bridge calls it then
 * blocks for up to TimeoutForTestExecution on a task from the controller's shared map, picked by
 * flow key, and throws when the expected result string does not arrive. SetTestPremise hands the
 * controller this class's static handlers as its event sinks. When raised, they set public static
 * flags, capture their arguments and answer with a success or failure payload chosen by
 * FailureTestCase. Tests must call SetTestPremise and register a task for each flow key before
 * driving a flow, because reading an absent key from the map fails. All flags and captured values
 * are static, so they stay set from one test to the next until a test clears them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Analytics;
using AccountConfigLib;
using AccountMigration;
using CWAConfigManager;
using Dazzle.BaseClassLibrary;
using Dazzle.BaseClassLibrary.Shims;
using Dazzle.BaseClassLibrary.Win32;
using Dazzle.Browsers;
using Dazzle.Model;
using Newtonsoft.Json;
using Shared;

namespace AccountConfig
{
	public class GetEmailDiscoveredUrlUsingDNSandDHCPReqObj {
		public string address;
	}
	
	/// <summary>
	/// Marked ComVisible so COM clients can call the wrapper like the real controller. The wrapper
	/// keeps no state of its own: instance members reach the static parentInstance and the static
	/// test fields below.
	/// </summary>
	[ComVisible(true)]
	public class AccountConfigControllerTestWrapper : IAccountConfigController
	{
        /// <summary>
        /// The time to wait in milliseconds for a task to complete. Currently based on the slowest (asynchronous) test case execution time.
        /// </summary>
        private const int TimeoutForTestExecution = 2000;

        // singleton obj for forwarding calls.
        private static IAccountConfigController parentInstance;

        // To assert failure test cases.
        public static bool FailureTestCase = false;

        // Mock callback from AR
        public static bool getAllProvidersCalled = false;

        /// <summary>
        /// The Id taken from GetAccountsEventArgs by getAllProviders, which passes the same value
        /// back into AccountsPopulated.
        /// </summary>
        public static string idReceived = null;

        /// <summary>
        /// Like the other Called flags, this is only ever set to true in this file. A test that
        /// checks it must reset it first, or a value left by an earlier test will pass the check.
        /// </summary>
        public static bool addNewCloudProviderCalled = false;

        public static bool addNewCustomPortalProviderCalled = false;

        public static bool addNewOnPremProviderCalled = false;

        public static bool addEndpointsCalled = false;

        public static bool disableStoreByGACSCalled = false;

        public static bool enableStoreByGACSCalled = false;

        /// <summary>
        /// The cloud event arguments captured by addNewCloudProvider, so tests can check the Id and
        /// parameters the controller sent.
        /// </summary>
        public static AddNewCloudProviderEventArgs argsToAddCloudProvider;

        public static AddNewCustomPortalProviderEventArgs argsToAddCustomPortalProvider;

        public static AddNewOnPremProviderEventArgs argsToAddNewOnPremProvider;

        public static AddEndpointsEventArgs argsToAddEndpoints;

        public static bool switchProviderCalled = false;

        /// <summary>
        /// Store id read from SwitchStoreArgs.switchUsingStoreId when the controller raises its
        /// switch-provider event.
        /// </summary>
        public static string providerId = null;

        public static bool switchToUIForCloudCalled = false;

        public static bool showAccountsCalled = false;

        public static bool createDummyProviderCalled = false;

        /// <summary>
        /// Set by HandleConfigCRResponse once the legacy flow reports "LegacyFlowComplete". It is
        /// true only when the controller's certCommonName equals string.Empty.
        /// </summary>
        public static bool isEmptyCertificateCommonName = false;

        /// <summary>
        /// Reads and writes go straight to parentInstance. Before any wrapper has been constructed
        /// parentInstance is null, so touching this property then throws.
        /// </summary>
        public ICtxWebBrowser AccountConfigView
        {
            get
            {
                return parentInstance.AccountConfigView;
            }
            set
            {
                parentInstance.AccountConfigView = value;
            }
        }

        /// <summary>
        /// Hands the list reference through in both directions, so changes to the returned list
        /// happen in the controller's own list.
        /// </summary>
        public List<string> PreservedRequestId
        {
            get {
                return parentInstance.PreservedRequestId;
            }
            set {
                parentInstance.PreservedRequestId = value;
            }
        }

        /// <summary>
        /// Read-only here, because the wrapper exposes only the getter of the controller's value.
        /// </summary>
        public string SelectedAccount
        {
            get {
                return parentInstance.SelectedAccount;
            }
        }

        /// <summary>
        /// Account list that StartLegacyStoreFlow feeds to ProcessAccountInfoFromReceiver, and only
        /// when configCRTestReturnValue is ErrorStatus.Success.
        /// </summary>
        public static string accListFromReceiver;
        /// <summary>
        /// Cast to int and passed as the error status to HandleConfigCRResponse in
        /// StartLegacyStoreFlow. It also decides whether accListFromReceiver is processed first.
        /// </summary>
        public static ErrorStatus configCRTestReturnValue;

        /// <summary>
        /// Canned one-entry account list (the "all" pseudo-account) that getAllProviders serializes
        /// with Json.NET and returns. It is created once per process and may be replaced by tests.
        /// </summary>
        public static AccountConfigCallbackResponse accounts = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new List<AccountDetails>(){new AccountDetails(){ storeName = "All Accounts", storeID = "all", storeURL = string.Empty, ctxAccountId = "all", enabled = true, allAccounts = true }});

        /// <summary>
        /// Sets the single instance to other task completion source objects
        /// </summary>
        /// <param name="key">The key of the static task completion source dictionary</param>
        /// <param name="tcs">The specific task completion source object to be associated with provided key</param>
        public static void SetTaskCompletionSource(AccountConfigController.TaskCompletionSourceKeys key, TaskCompletionSource<string> tcs)
        {
            // Adds to the controller's own static map, so the controller and this wrapper's waits
            // see the same task for a key. StartLegacyStoreFlow replaces an entry through the
            // indexer instead.
            AccountConfigController.taskCompletionSources.Add(key, tcs);
        }

        /// <summary>
        /// Exposes the controller's map itself, not a copy, so indexer writes here change what the
        /// controller completes.
        /// </summary>
        public static IDictionary<AccountConfigController.TaskCompletionSourceKeys, TaskCompletionSource<string>> taskCompletionSources
        {
            get
            {
                return AccountConfigController.taskCompletionSources;
            }
        }

        /// <summary>
        /// Stands in for the receiver's get-accounts handler. It records the request id and
        /// immediately calls AccountsPopulated with the serialized canned accounts, so GetAccounts
        /// can complete without a real receiver. A different EventArgs type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        internal static void getAllProviders(object sender, EventArgs e)
        {
            getAllProvidersCalled = true;
            idReceived = ((GetAccountsEventArgs)e).Id;
            parentInstance.AccountsPopulated(idReceived, JsonConvert.SerializeObject(accounts));
        }

        /// <summary>
        /// Stands in for the cloud add handler. When FailureTestCase is set it returns an
        /// AddCloudAccountException failure payload, otherwise a success payload with no accounts.
        /// It then completes CLOUDFLOW with "StartCloudStoreFlow", which StartCloudStoreFlow and
        /// AddStore wait for.
        /// </summary>
        internal static void addNewCloudProvider(object sender, EventArgs e)
        {
            addNewCloudProviderCalled = true;
            argsToAddCloudProvider = (AddNewCloudProviderEventArgs)e;
            AccountConfigCallbackResponse payload;
            if (FailureTestCase)
            {
                payload = AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.AddCloudAccountException, "Exception while Adding Cloud Account : exception", String.Empty);
            }
            else
            {
                payload = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(null);
            }
            // When the args carry no callback the payload is dropped, but the CLOUDFLOW task is
            // still completed below.
            argsToAddCloudProvider.Callback?.Invoke(argsToAddCloudProvider.Id, JsonConvert.SerializeObject(payload));
            // SetResult throws InvalidOperationException if the task has already completed, so
            // each test run needs a fresh CLOUDFLOW source registered.
            taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CLOUDFLOW].SetResult("StartCloudStoreFlow");
        }

        /// <summary>
        /// Unlike the cloud and on-prem handlers, this one writes the payload into the args'
        /// CallbackResponse instead of invoking a callback. It then passes the same args to the
        /// controller's StartCustomPortalFlowCallback.
        /// </summary>
        internal static void addNewCustomPortalProvider(object sender, EventArgs e)
        {
            addNewCustomPortalProviderCalled = true;
            argsToAddCustomPortalProvider = (AddNewCustomPortalProviderEventArgs)e;
            if (FailureTestCase)
            {
                argsToAddCustomPortalProvider.CallbackResponse = AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.AddCustomPortalAccountException, "Exception while adding Custom Portal: exception", String.Empty);
            }
            else
            {
                argsToAddCustomPortalProvider.CallbackResponse = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(null);
            }

            // Must come after CallbackResponse is set, because the controller receives this same e
            // and reads the response from it.
            parentInstance.StartCustomPortalFlowCallback(sender, e);

            // The task waits up to TimeoutForTestExecution for a completion from elsewhere, and is
            // completed here when none came. Wait throws when the task has faulted.
            if (!taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CUSTOMPORTAL].Task.Wait(TimeoutForTestExecution))
            {
                // TrySetResult is used because the controller may already have completed the task.
                // In that case the call just returns false instead of throwing.
                taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CUSTOMPORTAL].TrySetResult("StartCustomPortalFlow");
            }
            else if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CUSTOMPORTAL].Task.Exception != null)
            {
                throw new Exception("StartCustomPortalFlow took too much time, hence aborted");
            }
        }

        /// <summary>
        /// Same pattern as addNewCloudProvider, but with the on-prem error code and ONPREMFLOW,
        /// completed with "StartOnPremStoreFlow" for StartOnPremStoreFlow and AddStore.
        /// </summary>
        static void addNewOnPremProvider(object sender, EventArgs e)
        {
            addNewOnPremProviderCalled = true;
            AddNewOnPremProviderEventArgs args = (AddNewOnPremProviderEventArgs)e;
            AccountConfigCallbackResponse payload;
            if (FailureTestCase)
            {
                payload = AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.AddOnPremAccountException, "Exception while adding On Prem Account: exception", String.Empty);
            }
            else
            {
                payload = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(null);
            }
            args.Callback?.Invoke(args.Id, JsonConvert.SerializeObject(payload));
            taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.ONPREMFLOW].SetResult("StartOnPremStoreFlow");
        }

        /// <summary>
        /// Records the call in addEndpointsCalled. The cast throws InvalidCastException when e is
        /// not AddEndpointsEventArgs.
        /// </summary>
        static void addEndpoints(object sender, EventArgs e)
        {
            addEndpointsCalled = true;
            AddEndpointsEventArgs args = (AddEndpointsEventArgs)e;
            AccountConfigCallbackResponse payload;
            if (FailureTestCase)
            {
                payload = AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.AddOnPremAccountException, "Exception while sending endpoints for On Prem Account: exception", String.Empty);
            }
            else
            {
                payload = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(null);
            }
        }

        /// <summary>
        /// Records the disable call in disableStoreByGACSCalled. The cast throws when e is not
        /// ToggleStoreByGACSArgs. enableStoreByGACS below does the same for enabling.
        /// </summary>
        static void disableStoreByGACS(object sender, EventArgs e)
        {
            disableStoreByGACSCalled = true;
            ToggleStoreByGACSArgs args = (ToggleStoreByGACSArgs)e;
            AccountConfigCallbackResponse payload;
            if (FailureTestCase)
            {
                payload = AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.AddOnPremAccountException, "Exception while sending endpoints for On Prem Account: exception", String.Empty);
            }
            else
            {
                payload = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(null);
            }
        }

        static void enableStoreByGACS(object sender, EventArgs e)
        {
            enableStoreByGACSCalled = true;
            ToggleStoreByGACSArgs args = (ToggleStoreByGACSArgs)e;
            AccountConfigCallbackResponse payload;
            if (FailureTestCase)
            {
                payload = AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.AddOnPremAccountException, "Exception while sending endpoints for On Prem Account: exception", String.Empty);
            }
            else
            {
                payload = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(null);
            }
        }

        /// <summary>
        /// Records that the controller asked to switch stores and which store id it named.
        /// </summary>
        internal static void switchProvider(object sender, EventArgs e)
        {
            SwitchStoreArgs args = (SwitchStoreArgs)e;
            switchProviderCalled = true;
            providerId = args.switchUsingStoreId;
        }

        /// <summary>
        /// Takes no arguments because the controller calls it as a plain action. It only sets its
        /// flag, as showAccounts does.
        /// </summary>
        internal static void switchToUIForCloud()
        {
            switchToUIForCloudCalled = true;
        }

        internal static void showAccounts()
        {
            showAccountsCalled = true;
        }

        internal static void createDummyProviderHandler(object sender, EventArgs e)
        {
            createDummyProviderCalled = true;
        }

        /// <summary>
        /// Sets up the single instance of native object and assigns to other based on which type of event subscription required. Some methods are only used during test cases hence can't be set at once.
        /// </summary>
        public static void SetTestPremise(ICTXBrowserFactory factory, IDispatcher dispatcher, IAccountConfigBridge accountConfigBridge, ConcurrentDictionary<string, IAccountConfigRequestContext> map, IAppReceiverWrapper receiver, INativeMethodsWrapper nmw, ICtxFTUProcessorStub ftuProcessorStub, IAccountMigrationController migrationController, ICtxAnalytics analytics)
        {
            // Hands this class's static handlers to the controller as positional arguments, so the
            // controller's events land in the flag-setting stubs above. This must run before any
            // flow that raises those events.
            AccountConfigController.SetTestPremise(factory, dispatcher, accountConfigBridge, getAllProviders, addNewCloudProvider, addNewCustomPortalProvider, addNewOnPremProvider, addEndpoints, disableStoreByGACS, enableStoreByGACS, switchProvider, createDummyProviderHandler, switchToUIForCloud, showAccounts, map, receiver, nmw, migrationController, analytics);
        }

        public AccountConfigControllerTestWrapper(IHostIndexControls wpfRoot, ICtxWebBrowser mainView, ICallsToJavascript mainView_comms)
		{
            // Each construction replaces the static parentInstance, so every wrapper instance
            // forwards to the controller built most recently.
            parentInstance = new AccountConfigController(wpfRoot, mainView, mainView_comms);
        }

        /// <summary>
        /// Pure pass-through, like every member below that has no wait after the forwarded call.
        /// </summary>
        public void AccountConfigReady()
        {
            parentInstance.AccountConfigReady();
        }

        public Dictionary<String, String> GetAccountConfigInitData()
        {
            return parentInstance.GetAccountConfigInitData();
        }

        public void StartAddAccountFlow()
        {
            parentInstance.StartAddAccountFlow();
        }

        public void SwitchView(string viewName)
        {
            parentInstance.SwitchView(viewName);
        }

        public void AccountsPopulated(String id, String accountsList)
        {
            parentInstance.AccountsPopulated(id, accountsList);
        }

        public void StartCustomPortalFlowCallback(object sender, EventArgs e)
        {
            parentInstance.StartCustomPortalFlowCallback(sender, e);
        }
        
        public void SendAction(String id)
	    {
            parentInstance.SendAction(id);
	    }

        public void PerformanceMeasure(String eventName, String perfTimeStamp)
        {
            parentInstance.PerformanceMeasure(eventName, perfTimeStamp);
        }

        public void ShowAccounts()
        {
            parentInstance.ShowAccounts();
        }

        public void DoTryAgain()
        {
            parentInstance.DoTryAgain();
        }

        public void CleanExit()
        {
            parentInstance.CleanExit();
        }

        public string StartDiscoveryRefresh(object sender, EventArgs e)
        {
            return parentInstance.StartDiscoveryRefresh(sender, e);
        }
        
        public void OnDiscoveryRefreshComplete(String id, String response)
        {
            parentInstance.OnDiscoveryRefreshComplete(id, response);
        }

        public PerformGACSDiscoveryResponse PerformGACSDiscovery(String id, String address, String transactionId)
        { 
            return parentInstance.PerformGACSDiscovery(id, address, transactionId);
        }

        public void OnPerformGACSDiscoveryComplete(String id, String response)
        {
            parentInstance.OnPerformGACSDiscoveryComplete(id, response);
        }

        public void OnGetAppConfigDiscoveryDocumentComplete(String id, String response)
	    {
            parentInstance.OnGetAppConfigDiscoveryDocumentComplete(id, response);
	    }

        public GetNetworkLocationResponse GetNetworkLocation(String url)
        {
            return parentInstance.GetNetworkLocation(url);
        }

        public void OnGetNetworkLocationComplete(String id, String response)
        {
            parentInstance.OnGetNetworkLocationComplete(id, response);
        }

        public void SetResponse(String id, String response)
        {
            parentInstance.SetResponse(id, response);
        }

        public void ProcessAccountInfoFromReceiver(String accInfo)
        {
            parentInstance.ProcessAccountInfoFromReceiver(accInfo);
        }

        public void CloseAddAccountView()
        {
            parentInstance.CloseAddAccountView();
        }

        public String AddAccountWithoutUI(String configUrl, String configuredByAdmin, String serviceRecordId, bool isDiscoveredByEmail = false, String sourceAddress = "", bool allowCredUi = true)
        {
            return parentInstance.AddAccountWithoutUI(configUrl, configuredByAdmin, serviceRecordId, isDiscoveredByEmail, sourceAddress, allowCredUi);
        }

        public void SetAddressDiscoveredStoreUrls(String storeUrlWithAddress)
        {
            parentInstance.SetAddressDiscoveredStoreUrls(storeUrlWithAddress);
        }

        public void SetAddressDiscoveredStoreUrlsV2(String storeUrlWithAddress)
        {
            parentInstance.SetAddressDiscoveredStoreUrlsV2(storeUrlWithAddress);
        }

        public void OnAddAccountWithoutUIComplete(String id, String response)
        {
            parentInstance.OnAddAccountWithoutUIComplete(id, response);
        }

        public IAccountMigrationController GetAccountMigrationInstance()
        {
            return parentInstance.GetAccountMigrationInstance();
        }

        public void AddStore(EventArgs e)
        {
            parentInstance.AddStore(e);
            // The cast throws InvalidCastException unless e is AddStoreArgs. It happens after the
            // forward, so the controller has already handled the call by then.
            var addStoreArgs = (AddStoreArgs)e;
            // Example: storeType equal to CLOUD_ACCOUNT waits on CLOUDFLOW, which
            // addNewCloudProvider completes. Any other storeType value, not just on-prem, waits on
            // ONPREMFLOW.
            AccountConfigController.TaskCompletionSourceKeys key = (addStoreArgs.storeType == (int)AccountConfigController.StoreType.CLOUD_ACCOUNT) ? AccountConfigController.TaskCompletionSourceKeys.CLOUDFLOW : AccountConfigController.TaskCompletionSourceKeys.ONPREMFLOW;
            // The boolean from Wait is not checked, so the method returns after at most
            // TimeoutForTestExecution whether or not the flow finished.
            taskCompletionSources[key].Task.Wait(TimeoutForTestExecution);
            if (taskCompletionSources[key].Task.Exception != null)
                throw new Exception("AddStore took too much time, hence aborted");
        }

        public void AddNewWSAccount()
        {
            parentInstance.AddNewWSAccount();
        }

        public void MigrateAccountFromWebToNative(IGlobalState state, string storeUrl, string gatewayUrl)
        {
            parentInstance.MigrateAccountFromWebToNative(state, storeUrl, gatewayUrl);
        }

        public void SkipWSMigration()
        {
            parentInstance.SkipWSMigration();
        }

        public void StartAccountMigrationFlow(string skipCount)
        {
            parentInstance.StartAccountMigrationFlow(skipCount);
        }

        public void switchNativeWebView(string webView)
        {
            parentInstance.switchNativeWebView(webView);
        }

        /* ------------------------START: AMClient bridge funcs ---------------------------- */
        public void GetAccounts(string id)
        {
            parentInstance.GetAccounts(id);
            // The || short-circuits, so Result is read only after Wait returned true and cannot
            // block. The call throws on a 2000 ms timeout or on any result other than
            // "AccountsPopulated".
            if (!(taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.GETACCOUNTS].Task.Wait(TimeoutForTestExecution)) || (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.GETACCOUNTS].Task.Result != "AccountsPopulated"))
                throw new Exception("GetAccounts took too much time, hence aborted");
        }

        public void StartCloudStoreFlow(string id, string paramsJson, Action<string, string> callback=null)
        {
            // Only id and paramsJson reach the controller. Completion comes from
            // addNewCloudProvider when the controller raises its cloud event.
            parentInstance.StartCloudStoreFlow(id, paramsJson);
            if(!(taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CLOUDFLOW].Task.Wait(TimeoutForTestExecution)) || (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CLOUDFLOW].Task.Result != "StartCloudStoreFlow"))
                {
                if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CLOUDFLOW].Task.Exception != null)
                    throw new Exception("StartCloudStoreFlow took too much time, hence aborted");
            }
        }

        public void StartOnPremStoreFlow(string id, string paramsJson, Action<string, string> callback = null)
        {
            // The on-prem counterpart of StartCloudStoreFlow, completed by addNewOnPremProvider
            // with "StartOnPremStoreFlow".
            parentInstance.StartOnPremStoreFlow(id, paramsJson);
            if (!(taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.ONPREMFLOW].Task.Wait(TimeoutForTestExecution)) || (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.ONPREMFLOW].Task.Result != "StartOnPremStoreFlow"))
                {
                if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.ONPREMFLOW].Task.Exception != null)
                    throw new Exception("StartOnPremStoreFlow took too much time, hence aborted");
            }
        }

        public void StartCustomPortalFlow(string id, string paramsJson)
        {
            // The result is set by addNewCustomPortalProvider through TrySetResult when the
            // controller raises its custom-portal event.
            parentInstance.StartCustomPortalFlow(id, paramsJson);
            if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CUSTOMPORTAL].Task.Wait(TimeoutForTestExecution) && (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CUSTOMPORTAL].Task.Result == "StartCustomPortalFlow"))
                return;
            else if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CUSTOMPORTAL].Task.Exception != null)
                throw new Exception("StartCustomPortalFlow took too much time, hence aborted");
        }

        public void StartLegacyStoreFlow(string id, string paramsJson)
        {
            // Runs in two phases. First it waits for "StartLegacyFlow", then it drives the
            // configuration response step itself and waits again on a new task for
            // "LegacyFlowComplete".
            parentInstance.StartLegacyStoreFlow(id, paramsJson);
            if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.LEGACYFLOW].Task.Wait(TimeoutForTestExecution) && (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.LEGACYFLOW].Task.Result == "StartLegacyFlow"))
            {
                // A completed TaskCompletionSource cannot be reset, so a new one is put into the
                // controller's map. This must happen before HandleConfigCRResponse, or the second
                // phase's completion would target the old, already finished task.
                taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.LEGACYFLOW] = new TaskCompletionSource<string>();
                // Example: with configCRTestReturnValue = Success, accListFromReceiver is
                // processed and status 0-equivalent Success is passed on. With any other value the
                // account list is skipped and only the error status goes through.
                if (configCRTestReturnValue == ErrorStatus.Success)
                    parentInstance.ProcessAccountInfoFromReceiver(accListFromReceiver);
                parentInstance.HandleConfigCRResponse((int)configCRTestReturnValue, id);
                if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.LEGACYFLOW].Task.Wait(TimeoutForTestExecution) && (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.LEGACYFLOW].Task.Result == "LegacyFlowComplete"))
                    return;
                else
                    throw new Exception("LegacyFlowComplete took too much time, hence aborted");
            }
            else
                throw new Exception("StartLegacyStoreFlow took too much time, hence aborted");
        }

        /// <summary>
        /// Does nothing and does not reach the controller.
        /// </summary>
        public void ShouldAddAccountProceed(string id, string paramsJson)
        {
        }

        public void AddSelectedAccount(string requestId, string jsonParams)
        {
            parentInstance.AddSelectedAccount(requestId, jsonParams);
            // Shares the LEGACYFLOW key with the legacy flow, but expects the result
            // "AddSelectedAccount". A task left completed with another result makes this throw at
            // once.
            if (!(taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.LEGACYFLOW].Task.Wait(TimeoutForTestExecution)) || (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.LEGACYFLOW].Task.Result != "AddSelectedAccount"))
                throw new Exception("AddSelectedAccount took too much time, hence aborted");
        }
        /// <summary>
        /// Has three outcomes. "LegacyFlowComplete" records the certificate common name check.
        /// "requestIdMissing" returns quietly. A timeout or any other result throws.
        /// </summary>
        public void HandleConfigCRResponse(int errorStatus, string requestID)
        {
            parentInstance.HandleConfigCRResponse(errorStatus, requestID);
            bool taskExecutedSucessfully = taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.LEGACYFLOW].Task.Wait(TimeoutForTestExecution);
            if (taskExecutedSucessfully && (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.LEGACYFLOW].Task.Result == "LegacyFlowComplete"))
            {
                // Only string.Empty counts, so a null certCommonName leaves the flag false.
                isEmptyCertificateCommonName = AccountConfigController.certCommonName == string.Empty;
            }
            else if (!taskExecutedSucessfully || (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.LEGACYFLOW].Task.Result != "requestIdMissing"))
                throw new Exception("HandleConfigCRResponse took too much time, hence aborted");
        }

        public void ValidateConfigSettings(string reqId, string jsonParams)
        {
            parentInstance.ValidateConfigSettings(reqId, jsonParams);
            // Waits on VALIDATESETTINGS for "ValidateConfigSettings" and throws on a timeout or
            // any other result.
            if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.VALIDATESETTINGS].Task.Wait(TimeoutForTestExecution) && (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.VALIDATESETTINGS].Task.Result == "ValidateConfigSettings"))
                return;
            else
                throw new Exception("ValidateConfigSettings took too much time, hence aborted");
        }

        public void DisableStoreByGACS(string id, string serviceRecordId, string gacsAllowStoreType)
        {
            // No wait follows. Tests observe this path through disableStoreByGACSCalled if the
            // controller raises its disable event. EnableStoreByGACS below works the same way.
            parentInstance.DisableStoreByGACS(id, serviceRecordId, gacsAllowStoreType);
        }

        public void EnableStoreByGACS(string id, string serviceRecordId, string gacsAllowStoreType)
        {
            parentInstance.EnableStoreByGACS(id, serviceRecordId, gacsAllowStoreType);
        }

        public void FetchGACSSettingsV2(string jsonParams)
        {
            parentInstance.FetchGACSSettingsV2(jsonParams);
        }

        public void ValidatePublicCertChain(string reqId,string jsonParams)
        {
            parentInstance.ValidatePublicCertChain(reqId,jsonParams);
            // Uses the same VALIDATEPUBLICCERT key as ValidateCertChainAndPayload but expects a
            // different result. A task still completed from the other call makes this one throw
            // without waiting, so a fresh source is needed before each.
            if (!(taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.VALIDATEPUBLICCERT].Task.Wait(TimeoutForTestExecution)) || (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.VALIDATEPUBLICCERT].Task.Result != "ValidatePublicCertChain"))
                throw new Exception("ValidatePublicCertChain took too much time, hence aborted");
        }

        public void ValidateCertChainAndPayload(string reqId,string jsonParams)
        {
            parentInstance.ValidateCertChainAndPayload(reqId,jsonParams);
            // Example: if VALIDATEPUBLICCERT still holds a task completed with
            // "ValidatePublicCertChain", Wait returns true at once, the result comparison fails,
            // and this throws.
            if (!(taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.VALIDATEPUBLICCERT].Task.Wait(TimeoutForTestExecution)) || (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.VALIDATEPUBLICCERT].Task.Result != "ValidateCertChainAndPayload"))
                throw new Exception("ValidateCertChainAndPayload took too much time, hence aborted");
        }

        public void GetEmailDiscoveredUrlUsingDNSandDHCP(String reqId, String jsonParams)
        {
            parentInstance.GetEmailDiscoveredUrlUsingDNSandDHCP(reqId,jsonParams);
            // Waits on GETEMAILDISCOVEREDURLUSINGDNSANDDHCP for a result matching the method name
            // and throws on a timeout or mismatch. GetAppConfigDiscoveryDocument and
            // GetAllGACSHybridStoresInfo follow the same pattern with their own keys.
            if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.GETEMAILDISCOVEREDURLUSINGDNSANDDHCP].Task.Wait(TimeoutForTestExecution) && (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.GETEMAILDISCOVEREDURLUSINGDNSANDDHCP].Task.Result == "GetEmailDiscoveredUrlUsingDNSandDHCP"))
                return;
            else 
                throw new Exception("GetEmailDiscoveredUrlUsingDNSandDHCP took too much time, hence aborted");
        }
        public void GetAppConfigDiscoveryDocument(String reqId, String jsonParams)
        {
            parentInstance.GetAppConfigDiscoveryDocument(reqId, jsonParams);
            if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.GETAPPCONFIGDISCOVERYDOCUMENT].Task.Wait(TimeoutForTestExecution) && (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.GETAPPCONFIGDISCOVERYDOCUMENT].Task.Result == "GetAppConfigDiscoveryDocument"))
                return;
            else
                throw new Exception("GetAppConfigDiscoveryDocument took too much time, hence aborted");
        }

        public void Dispose()
        {
            // Disposes the shared controller. Other wrapper instances still point at it, because
            // parentInstance is static.
            parentInstance.Dispose();
        }

        public void IsSwitchViewAllowedOnAuthUI(string reqId)
        {
            // Forwarded without a wait, so any answer is observed only through the controller's
            // own response path.
            parentInstance.IsSwitchViewAllowedOnAuthUI(reqId);
        }

        public void GetAllGACSHybridStoresInfo(string reqId)
        {
            parentInstance.GetAllGACSHybridStoresInfo(reqId);
            if (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.GETALLGACSHYBRIDSTORESINFO].Task.Wait(TimeoutForTestExecution) && (taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.GETALLGACSHYBRIDSTORESINFO].Task.Result == "GetAllGACSHybridStoresInfo"))
                return;
            else
                throw new Exception("GetAllGACSHybridStoresInfo took too much time, hence aborted");
        }
        /* ------------------------END: AMClient bridge funcs ---------------------------- */
    }
}

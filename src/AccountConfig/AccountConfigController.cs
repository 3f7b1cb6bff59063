/*
 * Connects a hosted web view with native code that adds and maintains store accounts. The bridge
 * object is exposed to page script as "accountConfigNative", and answers go back to the web view
 * through the bridge's on...Complete methods. Most flows parse JSON params, move to a pool thread,
 * save or write GACS discovery data, raise static handler events for the providers, and then reply
 * to the bridge. Calls that need an answer from the web view register a context in a shared map by
 * id and wait on it until SetResponse or CleanExit releases them. Much state is static, so
 * SetTestPremise must run before the constructor, and Dispose comes last.
 */
using AccountConfigLib;
using AccountMigration;
using Analytics;
using Dazzle;
using Dazzle.BaseClassLibrary;
using Dazzle.BaseClassLibrary.Shims;
using Dazzle.BaseClassLibrary.Win32;
using Dazzle.BrowserLauncher;
using Dazzle.Browsers;
using Dazzle.Logger;
using Dazzle.Model;
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SentryCrashReportingHelper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using System.Linq;
using AccountConfig.GACS;
using static Dazzle.Logger.TraceModule;
using WebToNativeMigration;
using Shared;

namespace AccountConfig
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [SupportedOSPlatform("windows")]
    public class AccountConfigController : IAccountConfigController
    {
        /// <summary>
        /// Static, so it outlives any one instance. The constructor creates it only when it is
        /// null, and Dispose sets it back to null so the next instance binds a fresh bridge to
        /// itself.
        /// </summary>
        private static IAccountConfigBridge accConfigBridge;

        /// <summary>
        /// Set by AccountConfigReady and cleared by Dispose. ConfigureNewAccountWithoutUI reads it
        /// to decide between adding the account now and deferring the add to
        /// AccountConfigReadyEvent.
        /// </summary>
        public static bool IsAccountConfigReady { get; set; } = false;
        /// <summary>
        /// Set by CleanExit and cleared again by the constructor. While it is true,
        /// StartDiscoveryRefresh, PerformGACSDiscovery and GetNetworkLocation return at once
        /// without sending a request to the web view.
        /// </summary>
        public static bool IsShuttingDown = false;

        public Dazzle.Browsers.ICtxWebBrowser AccountConfigView { get; set; }
        /// <summary>
        /// The constructor replaces it with a new factory unless SetTestPremise supplied one first.
        /// </summary>
        public static Dazzle.Browsers.ICTXBrowserFactory browserFactory;
        /// <summary>
        /// Host controls passed to the constructor. Every view change and window restore in this
        /// class goes through this object.
        /// </summary>
        private IHostIndexControls hostIndexControl;
        /// <summary>
        /// Together with _storedHostWindowVisibilityState, this holds what switchNativeWebView
        /// saves when the native auth web view opens and puts back on "Restore".
        /// </summary>
        private View _storedView;
        /// <summary>
        /// Once SetTestPremise sets this flag, every later constructor keeps the injected
        /// dependencies instead of creating real ones. Nothing in this class resets it.
        /// </summary>
        public static bool isTestInstance;
        /// <summary>
        /// Set at the end of each constructor and cleared by Dispose. Static
        /// ConfigureNewAccountWithoutUI and GetInstance both use it, so they always see the latest
        /// instance, or null after Dispose.
        /// </summary>
        private static IAccountConfigController _instance;
        private static IAccountMigrationController accountMigrationController;
        private static IWebToNativeAccountMigrationController webToNativeAccountMigrationController;
        private static SessionRecording.SessionRecordingLink sessionRecordingLink;
        /// <summary>
        /// Read by the CertificateWarning branch of HandleConfigCRResponse and reset to empty
        /// there, so a name cannot carry over into a later reply.
        /// </summary>
        public static string certCommonName=string.Empty;

        // To raise event internally in this class for completion of AccountConfig Startup.
        public static event EventHandler AccountConfigReadyEvent;


        /// <summary>
        /// Taken from the Receiver's account info in ProcessAccountInfoFromReceiver. When it is
        /// non-blank, PickAndAddAccountFromAccountsList trusts that account without letting the
        /// user choose.
        /// </summary>
        public string SelectedAccount { get; private set; }

        public static EventHandler GetAccountsHandler { get; set; }
        /// <summary>
        /// Static hooks raised by the flows below. SetTestPremise adds handlers with +=, so
        /// repeated calls stack them. Dispose clears only AccountsProviderHandler and
        /// TryAgainProviderHandler.
        /// </summary>
        public static EventHandler<AddAccountWithoutUIErrorEventArgs> OnAddAccountWithoutUIError { get; set; }
        public static EventHandler AddNewCloudProviderHandler { get; set; }
        public static EventHandler AddNewCustomPortalProviderHandler { get; set; }
        public static EventHandler AddNewOnPremProviderHandler { get; set; }
        public static EventHandler AddEndpointsHandler { get; set; }
        public static EventHandler DisableStoreByGACSHandler { get; set; }
        public static EventHandler EnableStoreByGACSHandler { get; set; }
        public static Action AccountsProviderHandler { get; set; }
        public static Action TryAgainProviderHandler { get; set; }
        /// <summary>
        /// Assigned by the constructor or by SetTestPremise, and set to null by Dispose.
        /// </summary>
        public static IDispatcher Dispatcher { get; set; }
        /// <summary>
        /// Ids of legacy requests waiting on the Receiver. StartLegacyStoreFlow adds each id, and
        /// HandleConfigCRResponse removes it when the Receiver reports back.
        /// </summary>
        public List<string> PreservedRequestId
        {
            get { return _preservedRequestID; }
            set { _preservedRequestID = value; }
        }
        /// <summary>
        /// Stays IntPtr.Zero until OnMainWindowLoaded sets it. StartLegacyStoreFlow passes it to
        /// the Receiver.
        /// </summary>
        public static IntPtr WpfWindowHandle
        {
            get; private set;
        }
        /// <summary>
        /// Used as the errorDescription of the failure that StartDiscoveryRefresh returns once
        /// shutdown has begun.
        /// </summary>
        public const string ACCOUNTCONFIG_REQUEST_ABORTED = "Aborting refresh flow since cleanexit is called";
        private static IAppReceiverWrapper Receiver;
        private static INativeMethodsWrapper NativeMethodsWrapper;
        private static ICtxAnalytics ctxAnalytics;

        /// <summary>
        /// Requests waiting for a web view answer, keyed by id. StartDiscoveryRefresh,
        /// PerformGACSDiscovery and GetNetworkLocation add entries, and SetResponse removes each
        /// entry exactly once when it releases the waiter.
        /// </summary>
        private static ConcurrentDictionary<string, IAccountConfigRequestContext> requestMap;

        /// <summary>
        /// Each constructor replaces it, so accounts discovered under an earlier instance are
        /// dropped. ProcessAccountInfoFromReceiver fills it, and the legacy flows read its
        /// discovered account list.
        /// </summary>
        public static AccountInfo accountInfo;
        /// <summary>
        /// Completion sources keyed by flow; within this class only SetTestPremise assigns it, as
        /// an empty dictionary. While it is null every flow skips completing it. When it is set,
        /// each key a flow indexes must already be present, because the dictionary indexer throws
        /// for a missing key instead of returning null.
        /// </summary>
        public static IDictionary<TaskCompletionSourceKeys, TaskCompletionSource<String>> taskCompletionSources;

        /// <summary>
        /// Static entry point for a headless add. It runs at once when the controller is ready;
        /// otherwise it subscribes a closure that calls whatever _instance is current when
        /// AccountConfigReadyEvent fires. Note that configuredByAdmin moves to the second argument
        /// when forwarded to AddAccountWithoutUI.
        /// </summary>
        public static void ConfigureNewAccountWithoutUI(string configUrl, string serviceRecordId = null, bool isDiscoveredByEmail = false, string sourceAddress = "", string configuredByAdmin="false", bool allowCredUi=true)
        {
            Tracer.AccountConfig.Trace("Adding the account using the config Url " + configUrl);
            if (IsAccountConfigReady)
            {
                _instance.AddAccountWithoutUI(configUrl, configuredByAdmin, serviceRecordId, isDiscoveredByEmail, sourceAddress, allowCredUi);
            }
            else
            {
                // Closures are never removed one by one, so three calls made before readiness give
                // three adds when AccountConfigReady fires. CleanExit drops any that are still
                // queued by nulling the event.
                AccountConfigReadyEvent += (s, e) =>
                {
                    _instance.AddAccountWithoutUI(configUrl, configuredByAdmin, serviceRecordId, isDiscoveredByEmail, sourceAddress, allowCredUi);
                };
            }
        }

        /*Sets up a test premise for the functional test automation to inject the mocks for the class under test */
        public static void SetTestPremise(ICTXBrowserFactory factory, IDispatcher dispatcher, IAccountConfigBridge accountConfigBridge, EventHandler getAllProviders,
                                          EventHandler addNewCloudProviderHandler, EventHandler addNewCustomPortalProviderHandler, EventHandler addNewOnPremProviderHandler, EventHandler addEndpointsHandler, EventHandler disableStoreByGACSHandler, EventHandler enableStoreByGACSHandler,
                                          EventHandler switchProvider, EventHandler createDummyProviderHandler, Action switchToUIForCloud, Action showManageStoresDialogCallback, ConcurrentDictionary<string, IAccountConfigRequestContext> map,
                                          IAppReceiverWrapper receiver, INativeMethodsWrapper nmw, IAccountMigrationController migrationController, ICtxAnalytics analytics)
        {
            // Must run before the constructor. With this flag set, the constructor skips creating
            // the browser factory, request map, receiver, dispatcher, native wrapper, analytics,
            // both migration controllers and the session recording link, so the injected objects
            // stay in use and the web-to-native controller stays null.
            isTestInstance = true;
            browserFactory = factory;
            accConfigBridge = accountConfigBridge;
            // GetAccounts, SendAction and SetAddressDiscoveredStoreUrlsV2 raise the handlers held
            // by AccountConfigCommon. That is why these three go there rather than onto this
            // class's own properties.
            AccountConfigCommon.GetAccountsHandler += getAllProviders;
            AddNewCloudProviderHandler += addNewCloudProviderHandler;
            AddNewCustomPortalProviderHandler += addNewCustomPortalProviderHandler;
            AddNewOnPremProviderHandler += addNewOnPremProviderHandler;  
            AddEndpointsHandler += addEndpointsHandler;
            DisableStoreByGACSHandler += disableStoreByGACSHandler;
            EnableStoreByGACSHandler += enableStoreByGACSHandler;
            AccountConfigCommon.SwitchProviderHandler += switchProvider;
            AccountConfigCommon.CreateDummyProviderHandler += createDummyProviderHandler;
            AccountsProviderHandler += showManageStoresDialogCallback;
            TryAgainProviderHandler += switchToUIForCloud;
            requestMap = map;
            Receiver = receiver;
            Dispatcher = dispatcher;
            NativeMethodsWrapper = nmw;
            // A fresh empty dictionary. An entry must be added for each key a flow will complete
            // before that flow runs.
            taskCompletionSources = new Dictionary<TaskCompletionSourceKeys, TaskCompletionSource<string>>();
            accountMigrationController = migrationController;
            ctxAnalytics = analytics;
        }

        private WindowVisibilityState _storedHostWindowVisibilityState = new WindowVisibilityState()
        {
            IsOnScreen = false
        };

        private List<String> _preservedRequestID = new List<String>();
        
        /// <summary>
        /// Builds or reuses the dependencies, exposes the bridge to the web view, resets the
        /// shutdown flag and becomes the current instance.
        /// </summary>
        public AccountConfigController(IHostIndexControls wpfRoot, ICtxWebBrowser mainView, ICallsToJavascript mainView_comms)
        {
            Tracer.AccountConfig.Trace("Initializing accountConfig module...");

            if (!isTestInstance)
            {
                browserFactory = new CTXBrowserFactory();
                requestMap = new ConcurrentDictionary<string, IAccountConfigRequestContext>();
                Receiver = new AppReceiverWrapper();
                Dispatcher = CurrentDispatcherWrapper.Instance;
                NativeMethodsWrapper = new NativeMethodsWrapper();
                ctxAnalytics = CtxAnalytics.GetAnalytics();
                // Both migration controllers receive this instance and the host controls, so they
                // can call back into it.
                accountMigrationController = new AccountMigrationController(this, wpfRoot, ConfigUtils.GetAccountMigrationSettingStub(), ctxAnalytics);
                webToNativeAccountMigrationController = new WebToNativeAccountMigrationController(this, wpfRoot, ctxAnalytics);
                ConfigUtils.CWAShareConfigSdkInit(string.Empty);
                // ??= starts the link only while none exists; Dispose stops it and sets it to null
                // so a later instance starts a new one.
                sessionRecordingLink ??= SessionRecording.SessionRecordingLink.Start();
            }
            // accountInfo is static, so a new instance discards the discovered accounts held for
            // the previous one.
            accountInfo = new AccountInfo();
            this.hostIndexControl = wpfRoot;
            AccountConfigView = mainView;
            AccountDetails acc = new AccountDetails();
            if (accConfigBridge == null)
            {
                /* the handler will be nullified if the account config objects are
                    * disposed off. But we need a new instance of accountConfigBridge for victory lap to 
                    * work for the second time. This null check will create a new instance / maintain a 
                    * singleton instance of accountConfigBridge.
                    */
                accConfigBridge = new AccountConfigBridge(this, mainView_comms, acc, this.hostIndexControl);
            }

            // Names the bridge accountConfigNative for page script. Every web view call into
            // native code arrives through this object.
            AccountConfigView.SetJavaScriptObjectRepository(accConfigBridge, "accountConfigNative");

            // Clears a shutdown left by an earlier instance's CleanExit, so requests are sent
            // again.
            IsShuttingDown = false;
            _instance = this;
            // Subscribes AddStore to the shared "AddStore" event. The handler passes the raw
            // EventArgs on, and AddStore does the cast.
            Shared.EventManager.Register(new List<string> { "AddStore" }, (s, e) => AddStore(e));
        }

        public static IAccountConfigController GetInstance()
        {
            return _instance;
        }

        /// <summary>
        /// Sets the flag before raising the event. Because of this order, a
        /// ConfigureNewAccountWithoutUI call made from inside a handler runs at once instead of
        /// queuing on the event that is being raised. Raising the event replays every closure
        /// queued before readiness.
        /// </summary>
        public void AccountConfigReady()
        {
            Tracer.AccountConfig.Trace("Account Config is initialized with storage");
            SentryCrashReporting.AddBreadCrumb("Account Config is initialized with storage", "SelfService");
            IsAccountConfigReady = true;

            //Raise event that account config is ready
            AccountConfigReadyEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Starts a headless add. A new GUID becomes the request id; it is returned to the caller
        /// and sent to the bridge with the serialized params. OnAddAccountWithoutUIComplete later
        /// receives an id with the outcome. With allowCredUi false the current view is left as it
        /// is.
        /// </summary>
        public String AddAccountWithoutUI(string configURL, string configuredByAdmin, string serviceRecordId = null, bool isDiscoveredByEmail = false, string sourceAddress = "", bool allowCredUi=true )
        {
            Tracer.AccountConfig.Trace(configURL + " added without UI");
            var acctWithoutUIID =
                Guid.NewGuid().ToString();
            // Serialized with Json.NET using the member names as written. For example, storeID
            // carries serviceRecordId and is null unless the caller gave one.
            AddAccountWithoutUIParams storeParams = new AddAccountWithoutUIParams
            {
                storeUrl = configURL,
                configuredByAdmin = configuredByAdmin,
                isDiscoveredByEmail = isDiscoveredByEmail,
                sourceAddress = sourceAddress,
                allowCredUi = allowCredUi,
                storeID = serviceRecordId
            };
            SentryCrashReporting.AddBreadCrumb("AddaccountwithoutUI invoked for " + configURL, "SelfService");
            accConfigBridge.AddAccountWithoutUI(acctWithoutUIID, JsonConvert.SerializeObject(storeParams));
            if (allowCredUi)
            {
                hostIndexControl.CurrentView = View.AccountConfig;
            }
            return acctWithoutUIID;
        }

        /// <summary>
        /// The order matters: CleanExit runs first, so every waiting request is released before the
        /// bridge and the other statics are set to null. Afterwards GetInstance returns null, and
        /// the next constructor builds a new bridge.
        /// </summary>
        public void Dispose()
        {
            CleanExit();
            sessionRecordingLink?.Stop();
            sessionRecordingLink = null;
            Dispatcher = null;
            accConfigBridge = null;
            IsAccountConfigReady = false;
            accountMigrationController = null;
            webToNativeAccountMigrationController = null;
            AccountsProviderHandler = null;
            TryAgainProviderHandler = null;
            _instance = null;
        }

        /// <summary>
        /// The response's "payload" is itself JSON text, hence the second parse. Status "0" means
        /// success. Any other status reads errorCode and errorDescription plus a third nested
        /// "payload" that holds storeURL. A missing key on either path throws out of this method,
        /// because nothing here catches it.
        /// </summary>
        public void OnAddAccountWithoutUIComplete(string id, string response)
        {
            JObject obj = JObject.Parse(response);
            JObject payloadObj = JObject.Parse(obj["payload"].ToString());
            bool isSuccess = false;
            if (obj["status"].ToObject<string>() == "0")
            {
                isSuccess = true;
                Tracer.AccountConfig.Trace("AddAccountWithoutUI was successful");
                // A missing isSelected counts as true. The AccountConfig view opens only when the
                // default view is not all accounts.
                bool isSelected = payloadObj["isSelected"]?.ToObject<bool>() ?? true;
                if(!Config.IsDefaultViewAllAccounts && isSelected)
                    hostIndexControl.CurrentView = View.AccountConfig;
            }
            else
            {
                Tracer.AccountConfig.Trace("AddAccountWithoutUI was unsuccessful");
                JObject payload = JObject.Parse(payloadObj["payload"].ToString());
                string url = payload["storeURL"].ToObject<string>();
                Tracer.AccountConfig.Error("Error code:" + payloadObj["errorCode"].ToObject<string>() + "Error Message: " + payloadObj["errorDescription"].ToObject<string>() + "store url:" + payload["storeURL"].ToObject<string>());
                // The sender is null, and subscribers receive only the failing store URL.
                OnAddAccountWithoutUIError?.Invoke(null,new AddAccountWithoutUIErrorEventArgs() { StoreUrl = url}); 
                hostIndexControl.CurrentView = View.ConfigError;
            }

            // The two migration flags are checked independently, so one result can notify both
            // controllers with the same id and outcome.
            if(Config.AccountMigrationEnabled)
            {
                AccountMigrationController.onAddAccountWithoutUiComplete?.Invoke(this, new AccountMigration.AddAccountStatus { requestId = id, isSuccess = isSuccess});
            }
            if (Config.IsGoNativeForCloudEnabled)
            {
                WebToNativeMigration.WebToNativeAccountMigrationController.onAddAccountWithoutUiComplete?.Invoke(this, new WebToNativeAddAccountStatus { requestId = id, isSuccess = isSuccess });
            }
        }

        /// <summary>
        /// All values are strings. Bool flags go through ToString, so a true flag arrives as "True"
        /// and a false one as "False".
        /// </summary>
        public Dictionary<string, string> GetAccountConfigInitData()
        {
            return new Dictionary<string, string>()
            {
                { "locale", Config.Locale },
                { "isHttpAllowed", Config.IsHttpAllowed.ToString() },
                { "debugMode", Config.DebugMode.ToString() },
                { "allowCustomPortalConfig", Config.CustomPortalEnabled.ToString() },
                { "allowAppConfigStaging", Config.AppConfigStagingEnabled.ToString() },
                { "brandingName", ConfigUtils.GetBrandName() },
                { "brandingType", ConfigUtils.GetBrandingType().ToString() },
                { "appConfigEnabled", Config.GlobalAppConfigEnabled.ToString() },
                { "isUnifiedAuthenticationEnabled",Config.IsUnifiedAuthenticationEnabled.ToString()},
                { "isAuthenticatedGlobalAppConfigServiceEnabled", Config.IsAuthenticatedGlobalAppConfigServiceEnabled.ToString() },
                { "clientVersion", Config.Version },
                { "osVersion", Config.detailedWinVersion },
                { "installedPluginsInfo", InstalledGacsPluginInfo.GetInstalledGacsPluginInfo() },
                { "clientId", Config.ClientId },
                { "isSingleStoreHybridGACSEnabled", Config.IsSingleStoreHybridGACSSupportEnabled.ToString() },
                { "gacsDevelopUrl", Config.GACSDevelopmentUrl.ToString() },
                { "gacsDiscoveryRegion", Config.GACSDiscoveryRegion.ToString()},
                { "appconfigGetDiscoveryDocumentEnabled", Config.IsCommonGacsLibraryFlowEnabled.ToString() }
            };
        }

        /// <summary>
        /// Handles the shared "AddStore" event. The args must be AddStoreArgs, and storeType must
        /// map to Cloud or OnPremise. A wrong args type or any other store type throws, and the
        /// catch only logs it, so nothing is added. requestId, storeInfo and the callback are
        /// handed to the chosen flow.
        /// </summary>
        public void AddStore(EventArgs eventArgs)
        {
            try
            {
                AddStoreArgs args = (AddStoreArgs)eventArgs;

                Tracer.AccountConfig.Trace("adding store from source: " + args.source);
                Dictionary<ProviderType, Action<string, string, Action<string, string>>> actions = new Dictionary<ProviderType, Action<string, string, Action<string, string>>>();
                actions.Add(ProviderType.Cloud, StartCloudStoreFlow);
                actions.Add(ProviderType.OnPremise, StartOnPremStoreFlow);

                // For the "CEB" source, the AccountConfig view is chosen only when the window is
                // known to be off screen. A null visibility state gives a null comparison, which
                // is not equal to false, so the view is left alone. The window is restored in
                // either case.
                if (args.source == "CEB")
                {
                    if (hostIndexControl.WindowVisibilityState?.IsOnScreen == false)
                    {
                        hostIndexControl.CurrentView = View.AccountConfig;
                    }
                    hostIndexControl.RestoreWindowToAppropriateState(false, "CEB");
                }
                // The int storeType is cast to ProviderType, so its numbering must follow that
                // enum, as StoreType below does.
                actions[(ProviderType)args.storeType](args.requestId, args.storeInfo, args.callback);
            }
            catch (Exception e)
            {
                Tracer.AccountConfig.Error("Failed to add store: " + e.Message);
            }
        }

        /// <summary>
        /// Saves the current view before the bridge starts the add-account flow and the view
        /// switches to AddAccount. Switching first would make the host save AddAccount instead of
        /// the view it should return to.
        /// </summary>
        public void StartAddAccountFlow()
        {
            SentryCrashReporting.AddBreadCrumb($"Rendering New Add Account View with AllowAddStore={Config.AllowAddStore} and CustomPortalEnabled= {Config.CustomPortalEnabled}", "SelfService");
            Tracer.AccountConfig.Trace("Start Addaccount flow inside account config");
            Tracer.AccountConfig.AOLogUserActivityInfo(Config.SupportabilityPrefix + Config.SupportabilityAddAccount + " AddAccount flow started");
            hostIndexControl.PreserveViewBeforeAddAccount();
            accConfigBridge.startAddAccountFlow();
            hostIndexControl.CurrentView = View.AddAccount;
        }
        
        /// <summary>
        /// "webui" is handled natively, and only when host controls exist. Any other name goes to
        /// the web view bridge, and the call is skipped when the bridge is null after Dispose.
        /// </summary>
        public void SwitchView(string viewName)
        {
            Tracer.AccountConfig.Trace("SwitchView called on webmodules to " + viewName);
            if (viewName == "webui")
            {
                Tracer.AccountConfig.Trace("Switching the view to WebUI");
                if (hostIndexControl != null)
                    hostIndexControl.CurrentView = View.WebUi;
            }
            else
            {
                accConfigBridge?.switchView(viewName);
            }
        }

        /// <summary>
        /// Runs the account query on a pool thread. The handler receives the web view's id and
        /// AccountsPopulated as its callback, which sends the list back to the bridge under the
        /// same id.
        /// </summary>
        public void GetAccounts(string id)
        {
            Task.Run(() =>
            {
                try
                {
                    Tracer.AccountConfig.Trace("GetAccounts called with id " + id);
                    AccountConfigCommon.GetAccountsHandler?.Invoke(this, new GetAccountsEventArgs
                    {
                        Id = id, // id is sent from webmodule-view for identification purposes
                        Callback = AccountsPopulated
                    });
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Error($"Exception occurred in GetAccounts: {e} ");
                    SentryCrashReporting.AddBreadCrumb("Exception occurred in GetAccounts " + e.Message, "SelfService");
                    // Only exceptions thrown while raising the handler land here. Failures inside
                    // AccountsPopulated are caught and reported there.
                    taskCompletionSources?[TaskCompletionSourceKeys.GETACCOUNTS]?.TrySetException(e);
                }
            });
        }
        
        /// <summary>
        /// Sends the list to the bridge and then completes GETACCOUNTS. If the bridge throws, the
        /// same completion source receives the exception instead of a result.
        /// </summary>
        public void AccountsPopulated(string id, string accountsList)
        {
            try
            {
                Tracer.AccountConfig.Trace("onGetAccountsComplete being invoked for id " + id + ", response " + accountsList);
                accConfigBridge.onGetAccountsComplete(id, accountsList);
                taskCompletionSources?[TaskCompletionSourceKeys.GETACCOUNTS]?.TrySetResult("AccountsPopulated");
            }
            catch (Exception e)
            {
                Tracer.AccountConfig.Error($"Exception occurred in AccountsPopulated  {e} ");
                SentryCrashReporting.AddBreadCrumb("Exception occurred in AccountsPopulated", "SelfService");
                taskCompletionSources?[TaskCompletionSourceKeys.GETACCOUNTS]?.TrySetException(e);
            }
        }

        /// <summary>
        /// Restores the window on the calling thread. Then, on a pool thread, it parses
        /// StartCloudStoreFlowParams, records GACS data and raises AddNewCloudProviderHandler with
        /// the parsed endpoints. The result goes to the given callback or, when that is null, to
        /// the bridge's onCloudStoreComplete. Exceptions are logged and faulted into CLOUDFLOW, but
        /// the web view gets no reply for them.
        /// </summary>
        public void StartCloudStoreFlow(string id, string paramsJson, Action<string, string> callback = null)
        {
            hostIndexControl.RestoreWindowToAppropriateState(false, "CWA");
            Task.Run(() =>
            {
                try
                {
                    // config is sent from webmodule-view
                    StartCloudStoreFlowParams config = JsonConvert.DeserializeObject<StartCloudStoreFlowParams>(paramsJson);
                    Tracer.AccountConfig.Trace("StartCloudStoreFlow called with id " + id + " and params " + paramsJson);

                    String discoveryEndpoint = String.Empty;
                    if (config.EndpointsInfo != null)
                    {
                        // Taken from the "DiscoveryDocument" entry. It is empty when that entry or
                        // EndpointsInfo is missing, and only the older write path below uses it.
                        discoveryEndpoint = config.EndpointsInfo.ContainsKey("DiscoveryDocument") ? config.EndpointsInfo["DiscoveryDocument"] : String.Empty;
                    }

                    // Exactly one of two paths runs. Under the common GACS library flow, the
                    // client handle is saved against the serviceRecordId entry (skipped when that
                    // entry is blank). Otherwise the discovery response is written.
                    if(Config.IsCommonGacsLibraryFlowEnabled)
                    {
                        if (config.EndpointsInfo != null)
                        {
                            config.EndpointsInfo.TryGetValue("serviceRecordId", out string serviceRecordId);
                            if (!string.IsNullOrWhiteSpace(serviceRecordId))
                            {
                                SaveGacsHandle(serviceRecordId, JObject.Parse(paramsJson));
                            }
                        }
                    }
                    else
                    {
                        GacsHandler.WriteGacsDiscoveryResponse(config.GacsDiscoveryInfo, discoveryEndpoint);
                    }

                    // AddNewCloud
                    AddNewCloudProviderHandler?.Invoke(this, new AddNewCloudProviderEventArgs
                    {
                        Id = id,
                        DiscoveryEndpointsJson = config.EndpointsInfo, // ex: CustomerSettings, gacs_stores
                        RoamingAccountsEndpointsJson = config.ParsedAccountsXML, // ex: sharefile, cwsauth
                        RawRoamingAccountsResponse = config.RawAccountsXML, // discoveryXML
                        IdpClientConfig = config.IdpClientConfig,
                        Digest = config.Digest,
                        FTUUrl = config.UserInput,
                        GACSSettingsEndpointsJson = config.GacsSettingsEndpoints,
                        Callback = callback ?? accConfigBridge.onCloudStoreComplete,
                        ConfiguredByAdmin = config.configuredByAdmin,
                        GACSStoreAllowType = config.gacsStoreAllowType,
                        AllowCredUi = config.AllowCredUi ?? true,
                    });
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.CLOUDFLOW]?.TrySetResult("StartCloudStoreFlow");
                    }
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Error("Exception occured in StartCloudStoreFlow: " + e.ToString() + " ");
                    SentryCrashReporting.AddBreadCrumb("Exception occured in StartCloudStoreFlow " + e.Message, "SelfService");
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.CLOUDFLOW]?.TrySetException(e);
                    }
                }
            });
        }

        /// <summary>
        /// The on-premises version of StartCloudStoreFlow. It reads the params as a raw JObject, so
        /// an absent key gives null instead of failing; allowCredUi defaults to true. The default
        /// callback is the bridge's onOnPremStoreComplete.
        /// </summary>
        public void StartOnPremStoreFlow(string id, string paramsJson, Action<string, string> callback = null)
        {
            hostIndexControl.RestoreWindowToAppropriateState(false, "CWA");
            Task.Run(() =>
            {
                try
                {
                    JObject config = JObject.Parse(paramsJson);
                    Tracer.AccountConfig.Trace("StartOnPremStoreFlow called with id " + id + " and params " + paramsJson);
                    if(Config.IsCommonGacsLibraryFlowEnabled)
                    {
                        // Here the handle is keyed by the normalized userInputUrl and is read from
                        // "gacsClientHandleForStore" instead of the default property.
                        var url = config["userInputUrl"]?.ToString();
                        if(!string.IsNullOrWhiteSpace(url))
                        {
                            SaveGacsHandle(NormalizeUrl(url), config, "gacsClientHandleForStore"); 
                        }
                    }
                    else
                    {
                        GacsDiscoveryModel gacsInfo = config["gacsDiscoveryInfo"]?.ToObject<GacsDiscoveryModel>();
                        string gacsEndpointResponse = config["endpointsInfo"]?["DiscoveryDocument"]?.ToString();
                        GacsHandler.WriteGacsDiscoveryResponse(gacsInfo, gacsEndpointResponse);
                    }
                    AddNewOnPremProviderHandler?.Invoke(this, new AddNewOnPremProviderEventArgs
                    {
                        Id = id,
                        DiscoveryEndpointsJson = config["endpointsInfo"]?.ToObject<IDictionary<string, string>>(),
                        RoamingAccountsEndpointsJson = config["parsedAccountsXML"]?.ToObject<Dazzle.Model.RoamingAccountsEndpoints>(),
                        RawRoamingAccountsResponse = config["rawAccountsXML"]?.ToString(),
                        StoreType = config["storeType"]?.ToString(),
                        FtuUrl = config["userInputUrl"]?.ToString(),
                        Callback = callback ?? accConfigBridge.onOnPremStoreComplete,
                        AllowCredUi = config["allowCredUi"]?.ToObject<bool>() ?? true,
                        GACSSettingsEndpoints=config["gacsSettingsEndpoints"]?.ToObject<GacsSettingsEndPoints>(),
                        GACSStoreAllowType = config["storeAdditionAllowType"]?.ToString()
                    });
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.ONPREMFLOW]?.TrySetResult("StartOnPremStoreFlow");
                    }
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Error("Exception occured in StartOnPremStoreFlow: " + e.ToString() + " ");
                    SentryCrashReporting.AddBreadCrumb("Exception occured in StartOnPremStoreFlow" + e.Message, "SelfService");
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.ONPREMFLOW]?.TrySetException(e);
                    }
                }
            });
        }

        private string NormalizeUrl(string url)
        {
            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                url = "https://" + url;

            url = url.TrimEnd('/');

            var match = Regex.Match(url, @"^(https?://[^?]+?)/?(\?(.+))$", RegexOptions.IgnoreCase);

            if (match.Success)
            {
                var baseUrl = match.Groups[1].Value;
                var query = match.Groups[3].Value;
                return $"{baseUrl}/Obrotro/{query}/Discovery";
            }

            else if (Regex.IsMatch(url, @"/Obrotro/[^/]+/Discovery$", RegexOptions.IgnoreCase))
            {
                return url;
            }

            else if (Regex.IsMatch(url, @"/Obrotro/[^/]+$", RegexOptions.IgnoreCase))
                url += "/Discovery";
            else
                url += "/Obrotro/Store/Discovery";

            return url;
        }

        /// <summary>
        /// The legacy Receiver flow, run on a pool thread. It parses the params, records GACS data,
        /// works out a config type and a hidden flag, optionally fetches pre-auth settings and
        /// raises AddEndpointsHandler, and then asks the Receiver to configure the store. The
        /// answer arrives later in HandleConfigCRResponse under the same id, which stays in
        /// PreservedRequestId until then.
        /// </summary>
        public void StartLegacyStoreFlow(string id, string paramsJson)
        {
            Task.Run(() =>
            {
                try
                {
                    Tracer.AccountConfig.Trace($"StartLegacyStoreFlow[" + id + "] invoked with params : " + paramsJson);

                    // config is sent from webmodule-view
                    StartLegacyStoreFlowParams config = JsonConvert.DeserializeObject<StartLegacyStoreFlowParams>(paramsJson);

                    if(Config.IsCommonGacsLibraryFlowEnabled)
                    {
                        //for SELF-1657 trimming E2E/T2E known endpoints from the URL
                        if (!string.IsNullOrWhiteSpace(config?.Url))
                        {
                            // The handle is keyed by NormalizeUrl, the same form
                            // StartOnPremStoreFlow uses for its key.
                            var normalizedUrl = NormalizeUrl(config.Url);
                            SaveGacsHandle(normalizedUrl, JObject.Parse(paramsJson));
                        }
                    }
                    else
                    {
                        GacsHandler.WriteGacsDiscoveryResponse(config?.GacsDiscoveryInfo, config?.Url);
                    }
                    
                    // config is dereferenced here without a null check, so a params string of
                    // "null" throws into the catch below.
                    string storeUrl = config.Url;
                    string type = config.Type;
                    bool isStoreFront = config.IsStoreFront;
                    ConfigType configtype = ConfigType.Normal;
                    var publicGacsUrl = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(config?.GacsSettingsEndpoints?.publicEndPoint?.url);
                    var privateGacsUrl = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(config?.GacsSettingsEndpoints?.privateEndPoint?.url);
                    var gacsStoreAllowType = config?.GacsStoreAllowType;
                    var configuredByAdmin = config?.ConfiguredByAdmin;
                    var hidden = false;
                    // A store is hidden only when the setting allows it and configuredByAdmin is
                    // true, ADM, GPFX or CLI, in any letter case. For example, "adm" hides the
                    // store and "false" does not.
                    if (!string.IsNullOrWhiteSpace(configuredByAdmin) && Config.AddHiddenStoresConfiguredByAdmin)
                    {
                        hidden = configuredByAdmin.Equals("true", StringComparison.OrdinalIgnoreCase) ||
                                 configuredByAdmin.Equals("ADM", StringComparison.OrdinalIgnoreCase) ||
                                 configuredByAdmin.Equals("GPFX", StringComparison.OrdinalIgnoreCase) ||
                                 configuredByAdmin.Equals("CLI", StringComparison.OrdinalIgnoreCase);
                    }

                    // The type maps case-insensitively: "url" to ForceLocation,
                    // "StoreURLWithoutCertValidation" to TrustLocation and "email" to DevMode. Any
                    // other value keeps Normal.
                    if (String.Equals(type, "url", StringComparison.OrdinalIgnoreCase))
                    {
                        configtype = ConfigType.ForceLocation;
                    }
                    else if (String.Equals(type, "StoreURLWithoutCertValidation", StringComparison.OrdinalIgnoreCase))
                    {

                        configtype = ConfigType.TrustLocation;
                        
                    }
                    else if (String.Equals(type, "email", StringComparison.OrdinalIgnoreCase))
                    {
                        configtype = ConfigType.DevMode;
                    }
                    SentryCrashReporting.AddBreadCrumb($"Starting Legacy store flow for {storeUrl} with ConfigType {configtype}", "SelfService");
                    Tracer.AccountConfig.Trace("StartLegacyStoreFlow called with id : " + id + " for account: " + storeUrl);
                    PreservedRequestId.Add(id);

                    Process[] processes;
                    // DevMode (the email type) skips pre-auth settings and endpoints. Errors in
                    // this block are only logged, so ConfigureCR still runs.
                    if (Config.IsAuthenticatedGlobalAppConfigServiceEnabled && configtype != ConfigType.DevMode)
                    {
                        try
                        {
                            // The pre-auth fetch needs a public GACS URL. AddEndpointsHandler is
                            // raised even when that URL is blank.
                            if(!string.IsNullOrWhiteSpace(publicGacsUrl)) 
                            { 
                                GacsHandler.FetchV2PreAuthSettingsForOnPremUrl(storeUrl, publicGacsUrl, isStoreFront);
                            }
                            AddEndpointsHandler?.Invoke(this, new AddEndpointsEventArgs
                            {
                                PublicGACSEndpoint = publicGacsUrl,
                                PrivateGACSEndpoint =privateGacsUrl,
                                FtuUrl = storeUrl,
                                DiscoveryUrl = String.Empty,
                                AccountId = String.Empty,
                                GACSStoreAllowType =gacsStoreAllowType
                            });
                        }
                        catch (Exception e)
                        {
                            Tracer.AccountConfig.Error($"Exception occurred while fetching preauth settings for onprem: {e} ");
                        }
                    }
                    // When a process named Receiver is running, the first one found is passed to
                    // AllowSetForegroundWindow before ConfigureCR; otherwise that step is skipped.
                    processes = Process.GetProcessesByName("Receiver");
                    if (processes != null && processes.Length > 0)
                    {
                        Receiver.AllowSetForegroundWindow(processes[0].Id);
                    }
                    // The flags argument ORs a fixed bit with the config type. The window handle
                    // is narrowed with ToInt32, and the id lets HandleConfigCRResponse match the
                    // reply.
                    Receiver.ConfigureCR(storeUrl, 8192 | (int)configtype, WpfWindowHandle.ToInt32(), id, hidden);
                    if(taskCompletionSources != null)
                    {
                        // LEGACYFLOW is completed when the request is sent, not when the Receiver
                        // answers. HandleConfigCRResponse and AddSelectedAccount later try the
                        // same key, and TrySetResult returns false once the source is already
                        // complete.
                        taskCompletionSources[TaskCompletionSourceKeys.LEGACYFLOW]?.TrySetResult("StartLegacyFlow");
                    }
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Error("Exception occurred in StartLegacyStoreFlow: " + e.ToString() + " ");
                    SentryCrashReporting.AddBreadCrumb("Exception occurred in StartLegacyStoreFlow " + e.Message, "SelfService");
                    taskCompletionSources?[TaskCompletionSourceKeys.LEGACYFLOW]?.TrySetException(e);
                }
            });
        }
        /// <summary>
        /// Runs synchronously. The reply is always a success payload whose status is the boolean
        /// from CanAccountAdditionProceed.
        /// </summary>
        public void ShouldAddAccountProceed(string id, string paramsJson)
        {
            var canProceed = CtxBrowserHelper.CanAccountAdditionProceed(paramsJson);
            string responseJson = JsonConvert.SerializeObject(AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new ShouldAddAccountProceedCallbackPayload
            {
               status=canProceed
            }));
            accConfigBridge.onShouldAddAccountProceedComplete(id,responseJson);
        }
        /// <summary>
        /// Stores the handle id found under gacsClientHandleKey against key. The token must have
        /// child values; a missing or scalar token only logs. A handle object without "id" passes a
        /// null id on.
        /// </summary>
        private void SaveGacsHandle(string key, JObject paramsJObject, string gacsClientHandleKey = "gacsClientHandle")
        {
            
            JToken handleToken = paramsJObject[gacsClientHandleKey];
            if (handleToken != null && handleToken.HasValues)
            {
                var handleId = handleToken["id"]?.ToString();
                Tracer.AccountConfig.Trace($"Extracted GACS client handle string: {handleId} for: {key}");
                GacsApiManager.SetGacsHandle(key, handleId);
            }
            else
            {
                Tracer.AccountConfig.Trace($"No gacsClientHandle found in paramsJson for: {key}");
            }
        }

        /// <summary>
        /// Runs on a pool thread. It records GACS data keyed by the store URL, then raises
        /// AddNewCustomPortalProviderHandler with isSelected fixed to true. Exceptions are logged
        /// and faulted into CUSTOMPORTAL only.
        /// </summary>
        public void StartCustomPortalFlow(string id, string jsonParams)
        {
            Task.Run(() =>
            {
                try
                {
                    // config is sent from webmodule-view
                    CustomPortalFlowParams config = JsonConvert.DeserializeObject<CustomPortalFlowParams>(jsonParams);
                    Tracer.AccountConfig.Trace("StartCustomPortalFlow called with id " + id + " and params " + jsonParams);
                    if(Config.IsCommonGacsLibraryFlowEnabled)
                    {
                        // Under the library flow a blank storeUrl skips saving the handle. A null
                        // config throws at this line into the catch.
                        if (!string.IsNullOrWhiteSpace(config.storeUrl))
                        {
                            SaveGacsHandle(config.storeUrl, JObject.Parse(jsonParams));
                        }
                    }
                    else
                    {
                        GacsHandler.WriteGacsDiscoveryResponse(config?.GacsDiscoveryInfo, config?.storeUrl);
                    }
                    AddNewCustomPortalProviderHandler?.Invoke(this, new AddNewCustomPortalProviderEventArgs
                    {
                        Id = id,
                        Url = config.storeUrl,
                        gacsSettingsEndPoints =config.gacsSettingsEndPoints,
                        FTUUrl=config.userInput,
                        configuredByAdmin=config.configuredByAdmin,
                        isSelected=true,
                        GACSStoreAllowType=config.gacsStoreAllowType,
                        storeID=config.storeID
                    });
                    SentryCrashReporting.AddBreadCrumb("Adding Custom Portal store for " + config.storeUrl, "SelfService");
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.CUSTOMPORTAL]?.TrySetResult("StartCustomPortalFlow");
                    }
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Error("Exception occured in StartCustomPortalFlow: " + e.ToString() + " ");
                    SentryCrashReporting.AddBreadCrumb("Exception occured in StartCustomPortalFlow " + e.Message, "SelfService");
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.CUSTOMPORTAL]?.TrySetException(e);
                    }
                }
            });
        }
        /// <summary>
        /// Handles the Receiver's reply to ConfigureCR on a pool thread. The id is dropped from
        /// PreservedRequestId, then errorStatus selects the reply. Success goes through
        /// PickAndAddAccountFromAccountsList, and AccountActivationNotCompleted answers success
        /// with no accounts. CertificateWarning answers failure carrying the certificate common
        /// name, and any other status answers failure. The serialized reply goes to
        /// onLegacyStoreComplete under the same id.
        /// </summary>
        public void HandleConfigCRResponse(int errorStatus, string requestID)
        {
           

            Task.Run(() =>
            {
                try
                {
                    Tracer.AccountConfig.Trace($"HandleConfigCRResponse called by Receiver errorStatus : {errorStatus}");
                    SentryCrashReporting.AddBreadCrumb($"HandleConfigCRResponse called by Receiver errorStatus : {errorStatus}", "SelfService");
                    AccountConfigCallbackResponse resObj = null;
                    if (!String.IsNullOrWhiteSpace(requestID))
                    {
                        PreservedRequestId.Remove(requestID);
                    }

                    // Without an id nothing can be routed to the web view. The method logs,
                    // completes LEGACYFLOW with "requestIdMissing" and returns without calling the
                    // bridge.
                    if (String.IsNullOrWhiteSpace(requestID))
                    {
                        Tracer.AccountConfig.Error("No preserved requestID found for status from Receiver : " + errorStatus.ToString());
                        Tracer.AccountConfig.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityAddAccount + " Request flow  failed due No preserved requestID found for status from Receiver: " + ((ErrorStatus)errorStatus).ToUserString());
                        taskCompletionSources?[TaskCompletionSourceKeys.LEGACYFLOW]?.TrySetResult("requestIdMissing");
                        return;
                    }
                    else if (errorStatus == (int)ErrorStatus.Success)
                    {
                        resObj = PickAndAddAccountFromAccountsList();
                    }
                    else if (errorStatus == (int)ErrorStatus.AccountActivationNotCompleted)
                    {
                        resObj = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new LegacyStoreCallbackPayload
                        {
                            accounts = new List<Account>()
                        });
                        
                        // Besides the success reply with an empty account list, clients are
                        // notified and the window is restored.
                        Receiver.SendNotificationToClients();
                        hostIndexControl.RestoreWindowToAppropriateState(false, "CWA");
                    }
                    else if (errorStatus == (int)ErrorStatus.CertificateWarning)
                    {
                        Tracer.AccountConfig.Trace("Common Name of Certificate is : {0}", certCommonName);
                        Tracer.AccountConfig.AOLogUserActivityWarning(Config.SupportabilityPrefix + Config.SupportabilityAddAccount + " Certificate Warning - Common Name of Certificate is: " + certCommonName);
                        // The name is sent once and then cleared. A second warning that arrives
                        // without a new name therefore carries an empty string.
                        resObj = AccountConfigCallbackResponse.GenerateFailureCallbackPayload(errorStatus, "AppReceiver returned error " + ((ErrorStatus)errorStatus).ToString(), certCommonName);
                        certCommonName = String.Empty;
                    }
                    else
                    {
                        Tracer.AccountConfig.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityAddAccount + " Request flow failed due to an error: " + ((ErrorStatus)errorStatus).ToUserString());
                        resObj = AccountConfigCallbackResponse.GenerateFailureCallbackPayload(errorStatus, "AppReceiver returned error " + ((ErrorStatus)errorStatus).ToString(), "");
                    }
                    
                    string resString = JsonConvert.SerializeObject(resObj);
                    Tracer.AccountConfig.Trace("onLegacyStoreComplete being invoked for id " + requestID + ", response " + resString);
                    accConfigBridge.onLegacyStoreComplete(requestID, resString);
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.LEGACYFLOW]?.TrySetResult("LegacyFlowComplete");
                    }
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Error("Exception occured in HandleConfigCRResponse: " + e.ToString() + " ");
                    Tracer.AccountConfig.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityAddAccount + " Request failed due to an error: " + e.Message);
                    SentryCrashReporting.AddBreadCrumb("Exception occured in HandleConfigCRResponse " + e.Message, "SelfService");
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.LEGACYFLOW]?.TrySetException(e);
                    }
                }
            });
         }

        /// <summary>
        /// Clears the stored account info, fills it from the Receiver's string and derives
        /// SelectedAccount from it.
        /// </summary>
        public void ProcessAccountInfoFromReceiver(string accInfo)
        {
            Tracer.AccountConfig.Trace("ProcessAccountInfoFromReceiver " + accInfo);
            accountInfo.ClearAccountInfo();
            accountInfo.HandleAccountInfo(accInfo);
            SelectedAccount = accountInfo.GetSelectedAccountId();
        }

        /// <summary>
        /// Adds the account picked from a discovered list, on a pool thread. A blank ctxAccountId
        /// makes the Receiver clear credentials and cancel its configuration. Otherwise the account
        /// is trusted, after AddEndpointsHandler is raised for it when authenticated GACS is on and
        /// the id is in the discovered list.
        /// </summary>
        public void AddSelectedAccount(string requestId, string jsonParams)
        {
            Task.Run(() =>
            {
                try
                {
                    AddSelectedStoreParams addSelectedStoreParams = JsonConvert.DeserializeObject<AddSelectedStoreParams>(jsonParams);
                    string ctxAccountId = addSelectedStoreParams.ctxAccountId;
                    string GacsPublicEndpoint = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(addSelectedStoreParams?.gacsSettingsEndPoints?.publicEndPoint?.url);
                    string GacsPrivateEndpoint = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(addSelectedStoreParams?.gacsSettingsEndPoints?.privateEndPoint?.url);
                    string GACSStoreAllowType = addSelectedStoreParams?.gacsStoreAllowType;
                    Tracer.AccountConfig.Trace("AddSelectedAccount[" + requestId + "] invoked with param ctxAccountId : " + ctxAccountId);
                    if (Config.IsCommonGacsLibraryFlowEnabled)
                    {
                        var url = addSelectedStoreParams?.GacsDiscoveryInfo?.Address;
                        if (!string.IsNullOrWhiteSpace(url))
                        {
                            SaveGacsHandle(url, JObject.Parse(jsonParams));
                        }
                    }
                    else
                    {
                        GacsHandler.WriteGacsDiscoveryResponse(addSelectedStoreParams?.GacsDiscoveryInfo, addSelectedStoreParams?.GacsDiscoveryInfo?.Address);
                    }

                    if (string.IsNullOrWhiteSpace(ctxAccountId))
                    {
                        /*
                        * This condition is hit when the previous discovery did not work.
                        * Previous discovery would usually be an email discovery, where we want to populate the
                        * list of discovered accounts. But in case if the email discovery across
                        * everything failed miserably then the last legacy type of discovery may have a random
                        * response from stfailover.
                       */
                        InformReceiverToClearCreds();
                    }
                    else
                    {
                        try
                        {
                            // Errors while finding the account or raising the handler are only
                            // logged, so TrustAccount still runs afterwards.
                            if (Config.IsAuthenticatedGlobalAppConfigServiceEnabled)
                            {
                                Account selectedAccount = accountInfo.GetDiscoveredAccountList().Find((account) => {
                                    return account.ctxAccountId == ctxAccountId;
                                });
                                if (selectedAccount != null)
                                {
                                    AddEndpointsHandler?.Invoke(this, new AddEndpointsEventArgs
                                    {
                                        PublicGACSEndpoint = GacsPublicEndpoint,
                                        PrivateGACSEndpoint = GacsPrivateEndpoint,
                                        FtuUrl = selectedAccount.ftuURL,
                                        DiscoveryUrl = selectedAccount.storeURL,
                                        AccountId = selectedAccount.ctxAccountId,
                                        GACSStoreAllowType = GACSStoreAllowType
                                    });
                                }
                            }
                        }
                        catch (Exception e) 
                        {
                            Tracer.AccountConfig.Error($"Exception occured in while performing discovery for selected on prem account: {e} ");
                        }
                        Receiver.TrustAccount(ctxAccountId, true);
                    }
                    // The reply is success on both branches, including the one where a blank
                    // ctxAccountId skipped trusting.
                    accConfigBridge.onAddSelectedAccountComplete(requestId, JsonConvert.SerializeObject(AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(null)));
                    hostIndexControl.RestoreWindowToAppropriateState(false, "CWA");
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.LEGACYFLOW]?.TrySetResult("AddSelectedAccount");
                    }
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Error("Exception occured in AddSelectedAccount: " + e.ToString() + " ");
                    SentryCrashReporting.AddBreadCrumb("Exception occured in AddSelectedAccount " + e.Message, "SelfService");
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.LEGACYFLOW]?.TrySetException(e);
                    }
                }
            });
        }

        /// <summary>
        /// Answers a custom portal add. e must be AddNewCustomPortalProviderEventArgs, or the casts
        /// throw. On success it shows AuthmanView, unless authenticated GACS is on and the store
        /// was not selected. Clients are notified on a pool thread without waiting, while the
        /// bridge reply is sent on the caller's thread.
        /// </summary>
        public void StartCustomPortalFlowCallback(object sender, EventArgs e)
        {
            string id = ((AddNewCustomPortalProviderEventArgs)e).Id;
            AccountConfigCallbackResponse res=((AddNewCustomPortalProviderEventArgs)e).CallbackResponse;
            bool isSelected = ((AddNewCustomPortalProviderEventArgs)e).isSelected;
            if(res.status==ResponseStatusEnum.Success)
            {
                if (!Config.IsAuthenticatedGlobalAppConfigServiceEnabled || isSelected)
                {
                    hostIndexControl.CurrentView = View.AuthmanView;
                }
            }
            string resString = JsonConvert.SerializeObject(res);
            Tracer.AccountConfig.Trace("onCustomPortalComplete being invoked for id " + id + ", response " + resString);
            Task.Run(() => Receiver.SendNotificationToClients());
            accConfigBridge.onCustomPortalComplete(id, resString);
        }

        /// <summary>
        /// id is sent as a store id, not a URL. No reply goes back to the web view.
        /// </summary>
        public void SendAction(string id)
        {
            Tracer.AccountConfig.Trace("SendAction called with id " + id);
            AccountConfigCommon.SwitchProviderHandler?.Invoke(this, new SwitchStoreArgs
            {
                switchUsingStoreId = id
            });
        }
        /// <summary>
        /// PerfTimeStamp is Unix time in milliseconds, as text, converted to local time; for
        /// example "0" is 1970-01-01 00:00 UTC shown in local time. Non-numeric text makes
        /// long.Parse throw, and nothing here catches it. Only two event names are forwarded to the
        /// shared event manager; any other is just logged.
        /// </summary>
        public void PerformanceMeasure(string eventName, string PerfTimeStamp)
        {
            Tracer.AccountConfig.Trace($"PerformanceMeasure called with eventName {eventName} {PerfTimeStamp} ");
            DateTime PerfTimeStampInDateFormat=DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(PerfTimeStamp)).UtcDateTime.ToLocalTime();
            switch (eventName)
            {
                case "AddAccountForm_Rendered":
                    Shared.EventManager.SendEvent("AddAccountWindowDisplayed", this, new AddAccountWindowDisplayedEventArgs(PerfTimeStampInDateFormat));
                    Tracer.AccountConfig.Trace(DateTime.UtcNow.ToString("HH:mm:ss:fff") + ": AddAccountWindowDisplayed event fired");
                    break;
                case "AddAccountFlow_Started":
                    Shared.EventManager.SendEvent("AddAccountFlowStarted", this, new AddAccountFlowStartedEventArgs(PerfTimeStampInDateFormat));
                    Tracer.AccountConfig.Trace(DateTime.UtcNow.ToString("HH:mm:ss:fff") + ": AddAccountFlowStarted event fired");
                    break;

                default:
                    Tracer.AccountConfig.Trace("Event Name " + eventName + " is not part of constants defined in EventManager");
                    break;
            }
        }

        /// <summary>
        /// Raises the handler if it is set. Dispose nulls it, so afterwards the call only logs.
        /// </summary>
        public void ShowAccounts()
        {
            Tracer.AccountConfig.Trace("ShowAccounts called ");
            AccountsProviderHandler?.Invoke();
        }

        /// <summary>
        /// Same as ShowAccounts: after Dispose the handler is null and the call only logs.
        /// </summary>
        public void DoTryAgain()
        {
            Tracer.AccountConfig.Trace("DoTryAgain called ");
            TryAgainProviderHandler?.Invoke();
        }

        public void CloseAddAccountView()
        {
            Tracer.AccountConfig.Trace("CloseAddAccountView called");
            hostIndexControl.HandleCloseOnAddAccount();
        }

        /// <summary>
        /// Sends a refresh request and waits on its context for the web view's answer. After
        /// CleanExit it returns at once with a Failure whose payload is a JSON string nested inside
        /// the outer JSON. A request with no context gets a new one. TryAdd leaves an existing
        /// entry in place if the id is already pending. The text returned is whatever SetResponse
        /// stored, and after CleanExit that is a plain message, not JSON.
        /// </summary>
        public string StartDiscoveryRefresh(object sender, EventArgs e)
        {
            if (IsShuttingDown)
            {
                IDictionary<string, object> payLoadJson = new Dictionary<string, object>()
                {
                    { "errorCode", ErrorStatus.AccountConfigShutdown},
                    { "errorDescription", ACCOUNTCONFIG_REQUEST_ABORTED},
                };
                return JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    { "status", ResponseStatusEnum.Failure },
                    { "payload", JsonConvert.SerializeObject(payLoadJson) }
                });
            }

            IAccountConfigRequestContext context = ((GetRefreshDiscoveryDocEventArgs)e).ReqContext;
            if (context == null)
            {
                context = new AccountConfigRequestContext(true);
            }
            requestMap.TryAdd(((GetRefreshDiscoveryDocEventArgs)e).Id, context);
            string id = ((GetRefreshDiscoveryDocEventArgs)e).Id;
            string discoveryUrl = ((GetRefreshDiscoveryDocEventArgs)e).DiscoveryUrl;
            bool allowCredUi = ((GetRefreshDiscoveryDocEventArgs)e).AllowCredUi;
            Tracer.AccountConfig.Trace($"StartDiscoveryRefresh being invoked for id {id}, discoveryUrl {discoveryUrl}, allowCredUi {allowCredUi}");
            // allowCredUi is sent as the text "True" or "False".
            accConfigBridge.startDiscoveryRefresh(id, discoveryUrl, allowCredUi.ToString());
            context.WaitForResponse();

            return context.Response;
        }

        /// <summary>
        /// Releases the refresh waiting under id with the web view's response text.
        /// </summary>
        public void OnDiscoveryRefreshComplete(string id, string response)
        {
            Tracer.AccountConfig.Trace("Refresh discovery doc response received for the  Id : " + id);
            SetResponse(id, response);
        }

        /// <summary>
        /// Blocks until the web view answers through OnPerformGACSDiscoveryComplete; returns null
        /// after CleanExit, on failure or exception.
        /// </summary>
        public PerformGACSDiscoveryResponse PerformGACSDiscovery(string id, string address, string transactionId = "")
        {
            try
            {
                if (IsShuttingDown)
                {
                    return null;
                }
                Tracer.AccountConfig.Trace("Performing GACS Discovery for address: " + address);
                var context = new AccountConfigRequestContext(true);
                requestMap.TryAdd(id, context);
            
                // A blank transactionId falls back to the request id; for example, id "a1" with no
                // transaction id sends transactionId "a1".
                string performGACSDiscoveryParams = JsonConvert.SerializeObject(new Dictionary<string, string>
                        {
                            {"address",address},
                            {"transactionId",String.IsNullOrWhiteSpace(transactionId)?id:transactionId}
                        });
				accConfigBridge.performGACSDiscovery(id, performGACSDiscoveryParams);
                context.WaitForResponse();
				// After CleanExit the stored response is plain text, so deserializing it throws
				// and the catch leads to returning null.
				var response = JsonConvert.DeserializeObject<OnPerformGACSDiscoveryCompleteResponse>(context.Response);
                if(response.status==ResponseStatusEnum.Success)
                {
                    return response.payload;
                }
                else
                {
                    // A failure payload is only logged, and null is returned below.
                    Tracer.Controller.Error("Error code:" + response.payload.ErrorCode.ToString() + " Error Message: " + response.payload.ErrorDescription);
                }
            }
            catch (Exception e)
            {
                Tracer.Controller.Error($"PerformGACSDiscovery threw an exception = {e}");
            }
            return null;
        }

        /// <summary>
        /// Follows the same pattern as PerformGACSDiscovery, but with a fresh GUID as id, so
        /// callers cannot collide on ids. OnGetNetworkLocationComplete releases the wait.
        /// </summary>
        public GetNetworkLocationResponse GetNetworkLocation(string url)
        {
            try
            {
                // As in PerformGACSDiscovery, no request is sent after CleanExit.
                if (IsShuttingDown)
                {
                    return null;
                }
                Tracer.AccountConfig.Trace("GetNetworkLocation for url: " + url);
                var id = Guid.NewGuid().ToString();
                var context = new AccountConfigRequestContext(true);
                requestMap.TryAdd(id, context);

                string getNetworkLocationParams = JsonConvert.SerializeObject(new Dictionary<string, string>
                        {
                            {"url",url}
                        });
                accConfigBridge.GetNetworkLocation(id, getNetworkLocationParams);
                context.WaitForResponse();
                var response = JsonConvert.DeserializeObject<OnGetNetworkLocationCompleteResponse>(context.Response);
                if (response.status == ResponseStatusEnum.Success)
                {
                    return response.payload;
                }
                else
                {
                    Tracer.Controller.Error("Error code:" + response.payload.ErrorCode.ToString() + " Error Message: " + response.payload.ErrorDescription);
                }
            }
            catch (Exception e)
            {
                Tracer.Controller.Error($"GetNetworkLocation threw an exception = {e}");
            }
            return null;
        }

        public void OnGetNetworkLocationComplete(string id, string response)
        {
            Tracer.AccountConfig.Trace("GetNetworkLocation response received for the  Id : " + id);
            SetResponse(id, response);
        }

        public void DisableStoreByGACS(string id, string serviceRecordId, string gacsAllowStoreType)
        {
            Tracer.Controller.Trace($"Disabling store by GACS for serviceRecordId - {serviceRecordId} and transactionId - {id}");
            // id appears only in the trace. The handler receives just the record id and the allow
            // type.
            DisableStoreByGACSHandler?.Invoke(this, new ToggleStoreByGACSArgs { ServiceRecordID = serviceRecordId, GACSStoreAllowType = gacsAllowStoreType });
        }

        public void EnableStoreByGACS(string id, string serviceRecordId, string gacsStoreAllowType)
        {
            Tracer.Controller.Trace($"Enabling store by GACS for serviceRecordId - {serviceRecordId} and transactionId - {id}");
            // Mirrors DisableStoreByGACS with the enable handler.
            EnableStoreByGACSHandler?.Invoke(this, new ToggleStoreByGACSArgs { ServiceRecordID = serviceRecordId, GACSStoreAllowType = gacsStoreAllowType });
        }
        public void OnPerformGACSDiscoveryComplete(string id, string response)
        {
            Tracer.AccountConfig.Trace("PerformGACSDiscovery response received for the  Id : " + id);
            SetResponse(id, response);
        }

        /// <summary>
        /// Goes through SetResponse, so the answer reaches only a waiter registered under id in
        /// requestMap. With no such waiter it is dropped.
        /// </summary>
        public void OnGetAppConfigDiscoveryDocumentComplete(string id, string response)
        {
            Tracer.AccountConfig.Trace("GetAppConfigDiscoveryDocument response received for the  Id : " + id);
            SetResponse(id, response);
        }

        /// <summary>
        /// TryRemove makes delivery one-shot. The first answer for an id sets Response and releases
        /// the waiter; a late, duplicate or unknown id is ignored. Response is set before
        /// GotResponse, so the released waiter reads the new value.
        /// </summary>
        public void SetResponse(string id, string response)
        {
            Tracer.AccountConfig.Trace("SetResponse called for the id: " + id);
            IAccountConfigRequestContext context;
            if (requestMap.TryRemove(id, out context))
            {
                context.Response = response;
                context.GotResponse();
            }
        }

        public void SetAddressDiscoveredStoreUrls(string storeUrlWithAddress)
        {
            // Passes the raw string straight to AccountConfigCommon without parsing it here.
            AccountConfigCommon.SetAddressDiscoveredStoreURLs(storeUrlWithAddress);
        }

        /// <summary>
        /// Creates providers for stores found by address discovery. Each serviceURL entry becomes a
        /// dummy provider, each allowedWebStoreURL entry becomes a custom portal provider, and
        /// other types are skipped. GACS endpoints go only with entries marked "settingsAvailable".
        /// Afterwards, the first entry flagged isSelected is switched to by its URL. Any exception,
        /// such as a null list or a missing settingsAvailability, is logged and ends processing,
        /// and stores already created remain.
        /// </summary>
        public void SetAddressDiscoveredStoreUrlsV2(string storeUrlWithAddress)
        {
            try
            {
                DiscoveredStoreWithAddress discoveredStoreWithAddress = JsonConvert.DeserializeObject<DiscoveredStoreWithAddress>(storeUrlWithAddress);
                var configuredByAdmin = discoveredStoreWithAddress.configuredByAdmin;
                List<AddressDiscoveredStore> storeUrls = discoveredStoreWithAddress.storeUrls;

                string publicGacsUrl = String.Empty;
                string privateGacsUrl = String.Empty;
                if(discoveredStoreWithAddress.gacsSettingsEndpoints != null)
                {
                    publicGacsUrl = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(discoveredStoreWithAddress.gacsSettingsEndpoints.publicEndPoint?.url);
                    privateGacsUrl = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(discoveredStoreWithAddress.gacsSettingsEndpoints.privateEndPoint?.url);
                }

                if (discoveredStoreWithAddress.isEmail)
                {
                    SentryCrashReporting.AddBreadCrumb($"{storeUrls?.Count} Email Discovery store added", "SelfService");
                }
                else
                {
                    SentryCrashReporting.AddBreadCrumb($"{storeUrls?.Count} Url Discovery store added", "SelfService");
                }
                for (int i = 0; i < storeUrls.Count; i++)
                {
                    if (String.Equals(storeUrls[i].type, "serviceURL", StringComparison.OrdinalIgnoreCase))
                    {
                        Tracer.AccountConfig.Trace("CreateDummyProvider called for storeurl = " + storeUrls[i].storeUrl);
                        AccountConfigCommon.CreateDummyProviderHandler?.Invoke(this, new CreateDummyProviderArgs
                        {
                            storeUrl = storeUrls[i].storeUrl,
                            sourceAddress = discoveredStoreWithAddress.address,
                            isEmail = discoveredStoreWithAddress.isEmail,
                            publicGACSEndpoint = storeUrls[i].settingsAvailability.Equals("settingsAvailable", StringComparison.OrdinalIgnoreCase) ? publicGacsUrl : string.Empty,
                            privateGACSEndpoint = storeUrls[i].settingsAvailability.Equals("settingsAvailable", StringComparison.OrdinalIgnoreCase) ? privateGacsUrl : string.Empty,
                             configuredByAdmin = configuredByAdmin,
                            gacsStoreAllowType = storeUrls[i].gacsStoreAllowType
                        });
                    }                  
                    else if (String.Equals(storeUrls[i].type, "allowedWebStoreURL", StringComparison.OrdinalIgnoreCase))
                    {
                        Tracer.AccountConfig.Trace("CustomPortalProvider called for storeurl = " + storeUrls[i].storeUrl);
                        AddNewCustomPortalProviderHandler?.Invoke(this, new AddNewCustomPortalProviderEventArgs
                        {
                            Id = Guid.Empty.ToString(),
                            Url = storeUrls[i].storeUrl,
                            gacsSettingsEndPoints = storeUrls[i].settingsAvailability.Equals("settingsAvailable", StringComparison.OrdinalIgnoreCase) ? discoveredStoreWithAddress?.gacsSettingsEndpoints : null,
                            FTUUrl=discoveredStoreWithAddress?.address,
                            configuredByAdmin=configuredByAdmin,
                            isSelected=storeUrls[i].isSelected
                        });
                    }
                }

                // FindIndex returns -1 when no entry is selected, and then no switch is requested.
                int index = storeUrls.FindIndex(x => x.isSelected);
                if (index != -1)
                {
                    string storeUrl = storeUrls[index].storeUrl;
                    AccountConfigCommon.SwitchProviderHandler?.Invoke(this, new SwitchStoreArgs
                    {
                        switchUsingConfigUrl = storeUrl
                    });
                }
            }
            catch (Exception e)
            {
                Tracer.AccountConfig.Error($"SetAddressDiscoveredStoreUrlsV2 threw an exception = {e}");
            }
        }

        /// <summary>
        /// Only a public request fetches pre-auth settings; a private one does nothing further.
        /// gacsSettingsEndpoints and its publicEndPoint must be present even then, because the URL
        /// is read before the check; a missing one throws into the catch.
        /// </summary>
        public void FetchGACSSettingsV2(string jsonParams)
        {
            try
            {
                var fetchGACSSettingsV2Params = JsonConvert.DeserializeObject<FetchGACSSettingsV2Params>(jsonParams);
                var storeUrl = fetchGACSSettingsV2Params.storeUrl;
                var gacsSettingsEndpoints = fetchGACSSettingsV2Params.gacsSettingsEndpoints;
                var isStorefront = fetchGACSSettingsV2Params.isStorefront;
                var isPrivate = fetchGACSSettingsV2Params.isPrivate;
                string publicEndpoint = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(gacsSettingsEndpoints.publicEndPoint.url);
                if (!isPrivate)
                {
                    GacsHandler.FetchV2PreAuthSettingsForOnPremUrl(storeUrl, publicEndpoint, isStorefront);
                }
            }
            catch (Exception e)
            {
                Tracer.AccountConfig.Error($"FetchGACSSettings threw and exception = {e}");
            }
        }

        private void InformReceiverToClearCreds()
        {
            // RegisterWindowMessage returns the same id for the same string in every process, so
            // the posted id matches any other process that registers "ClearAllCredentials".
            var clearCredsMessageCode = (int)NativeMethodsWrapper.RegisterWindowMessage("ClearAllCredentials");
            IntPtr receiverWindowMessageWindowHandle = NativeMethodsWrapper.FindWindow("ReceiverMessageClass", "ReceiverMessageWindow");
            // The message is posted only when the Receiver message window exists, but
            // CancelConfigureCR runs in both cases.
            if (receiverWindowMessageWindowHandle != IntPtr.Zero)
            {
                Tracer.UI.Trace("Informing receiver to clear creds");
                SentryCrashReporting.AddBreadCrumb("Thread ID: " + System.Threading.Thread.CurrentThread.Name + ", Informing receiver to clear creds", "SelfService");
                NativeMethodsWrapper.PostMessage(receiverWindowMessageWindowHandle, clearCredsMessageCode, IntPtr.Zero, IntPtr.Zero);
            }
            Receiver.CancelConfigureCR();
        }
        /// <summary>
        /// Called by Dispose and usable on its own. It drops every ready-event subscriber, marks
        /// shutdown so new requests stop, logs memory, and then answers every pending request with
        /// a plain error message. As a result, StartDiscoveryRefresh hands the message back, while
        /// PerformGACSDiscovery and GetNetworkLocation fail to parse it and return null.
        /// </summary>
        public void CleanExit()
        {
            AccountConfigReadyEvent = null;
            IsShuttingDown = true;
            Tracer.AccountConfig.Trace("CleanExit was called - aborting all pending requests!!");
            string errorMessage = "Clearing the requestMap as CleanExit was called";

            try
            {
                //Log system memory
                ComputerInfo currentComputerInfo = new ComputerInfo();
                // 1048576 is 1024 × 1024, so 4294967296 free bytes logs as 4096MB, with the
                // remainder dropped by integer division. Both readings sit inside the try, so a
                // failure only logs.
                SentryCrashReporting.AddBreadCrumb("Available System Memory during end of the app cycle" + (currentComputerInfo.AvailablePhysicalMemory / 1048576).ToString() + "MB", "SelfService");
                SentryCrashReporting.AddBreadCrumb("Memory used by the application:" + (Process.GetCurrentProcess().PrivateMemorySize64 / (1024 * 1024)).ToString() + "MB", "SelfService");

            }
            catch (Exception e)
            {
                Tracer.AccountConfig.Error(e, "Failed to get system memory information");
            }

            // Keys on a ConcurrentDictionary returns a snapshot, so SetResponse can remove entries
            // while this loop runs.
            foreach (string id in requestMap.Keys)
            {
                SetResponse(id, errorMessage);
            }
        }

        public void AddNewWSAccount()
        {
            // The controller is null after Dispose, and it is whatever SetTestPremise injected
            // under a test premise.
            accountMigrationController.AddNewWSAccount();
        }

        public void SkipWSMigration()
        {
            accountMigrationController.SkipWSMigration();
        }
        public void StartAccountMigrationFlow(string skipCount)
        {
            // skipCount is passed to the bridge as text, unchanged.
            accConfigBridge.startAccountMigrationFlow(skipCount);
        }

        public IAccountMigrationController GetAccountMigrationInstance()
        {
            return accountMigrationController;
        }

        public void MigrateAccountFromWebToNative(IGlobalState state, string storeUrl, string gatewayUrl)
        {
            // This controller is created only outside the test premise, and Dispose sets it to
            // null.
            webToNativeAccountMigrationController.MigrateAccountFromWebToNative(state, storeUrl, gatewayUrl);
        }

        /// <summary>
        /// Runs on a pool thread. The bridge gets a reply only when validation succeeds without
        /// throwing; on an exception the web view gets nothing, and only VALIDATESETTINGS is
        /// faulted.
        /// </summary>
        public void ValidateConfigSettings(string reqId, string jsonParams)
        {
            Task.Run(() =>
            {
                try
                {
                    AccountConfigCallbackResponse response = AccountConfigCommon.ValidateConfigSettings(jsonParams);
                    accConfigBridge.onValidateConfigSettingsComplete(reqId, JsonConvert.SerializeObject(response));
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.VALIDATESETTINGS]?.TrySetResult("ValidateConfigSettings");
                    }
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Trace("Exception validating config settings for reqId " + reqId);
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.VALIDATESETTINGS]?.TrySetException(e);
                    }
                }
            });
            
        }

        /// <summary>
        /// Same shape as ValidateConfigSettings. No reply is sent on an exception, and it shares
        /// VALIDATEPUBLICCERT with ValidateCertChainAndPayload.
        /// </summary>
        public void ValidatePublicCertChain(string reqId, string certificate)
        {
            Task.Run(() =>
            {
                try
                {
                    AccountConfigCallbackResponse response = AccountConfigCommon.ValidateCertChain(certificate);
                    accConfigBridge.onValidatePublicCertChainComplete(reqId, JsonConvert.SerializeObject(response));
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.VALIDATEPUBLICCERT]?.TrySetResult("ValidatePublicCertChain");
                    }
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Trace("Exception validating public certificate chain for reqId " + reqId);
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.VALIDATEPUBLICCERT]?.TrySetException(e);
                    }
                }
            });
        }
        /// <summary>
        /// This api validates the cert chain and then the receiver
        /// If it is valid it reports isValid as true
        /// else it reports it false
        /// This is to show warning in case the cert is not issued by a trusted connection for the receiver validation
        /// </summary>
        public void ValidateCertChainAndPayload(string reqId, string jsonParams)
        {
            Task.Run(() =>
            {
                try
                {
                    AccountConfigCallbackResponse response = AccountConfigCommon.ValidateCertChainAndPayload(jsonParams);
                    accConfigBridge.onValidateCertChainAndPayloadComplete(reqId, JsonConvert.SerializeObject(response));
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.VALIDATEPUBLICCERT]?.TrySetResult("ValidateCertChainAndPayload");
                    }
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Trace("Exception validating certificate chain and payload for reqId " + reqId);
                    // Unlike the other validators, an exception still produces a bridge reply: a
                    // success payload with isValid false.
                    AccountConfigCallbackResponse response = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new ValidateCertificateAndPayloadCallback
                    {
                        isValid = false
                    });
                    accConfigBridge.onValidateCertChainAndPayloadComplete(reqId, JsonConvert.SerializeObject(response));
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.VALIDATEPUBLICCERT]?.TrySetException(e);
                    }
                }
            });
        }

        /// <summary>
        /// Runs on a pool thread. A helper failure becomes a FetchAppConfigError failure payload. A
        /// success can carry a null URL, because the helper reports success whenever no exception
        /// was thrown.
        /// </summary>
        public void GetEmailDiscoveredUrlUsingDNSandDHCP(string reqId, string jsonParams)
        {
            Task.Run(() =>
            {
                try
                {         
                    var getEmailDiscoveredUrlUsingDNSandDHCPReqObj = JsonConvert.DeserializeObject<GetEmailDiscoveredUrlUsingDNSandDHCPReqObj>(jsonParams);
                    (bool success, string discoveredUrl) = GetEmailDiscoveredUrlUsingDNSandDHCP(getEmailDiscoveredUrlUsingDNSandDHCPReqObj.address);

                    AccountConfigCallbackResponse response;
                    if (success)
                    {
                        response = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new GetEmailDiscoveredUrlUsingDNSandDHCPCallbackPayload
                        {
                            discoveredUrl = discoveredUrl
                        });
                    }
                    else
                    {
                        response = AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.FetchAppConfigError, "email discovery using DNS and DHCP failed", "");
                    }

                    accConfigBridge.onGetEmailDiscoveredUrlUsingDNSandDHCPComplete(reqId, JsonConvert.SerializeObject(response));
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.GETEMAILDISCOVEREDURLUSINGDNSANDDHCP]?.TrySetResult("GetEmailDiscoveredUrlUsingDNSandDHCP");
                    }
                }
                catch (Exception e)
                {
                    Tracer.AccountConfig.Error($"Exception while getting discovered url for email using dns/dhcp for reqId {reqId}: {e}");
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.GETEMAILDISCOVEREDURLUSINGDNSANDDHCP]?.TrySetException(e);
                    }
                }
            });
        }

        public void GetAppConfigDiscoveryDocument(string reqId, string jsonParams)
        {
            // Runs on the caller's thread, and a parse error here is not caught. The bridge and
            // completion sources are handed to GacsApiManager.
            var getAppConfigDiscoveryDocumentReqObj = JsonConvert.DeserializeObject<GetAppConfigDiscoveryDocumentReqObj>(jsonParams);
            GacsApiManager.GetAppConfigDiscoveryDocument(reqId, getAppConfigDiscoveryDocumentReqObj.address, accConfigBridge, taskCompletionSources);
        }

        /// <summary>
        /// Runs on a pool thread. Keys are copied with ToList before the loop, and a null map gives
        /// a success reply with an empty list. Each entry's URL is its key, and missing metadata
        /// gives a null gateway and type. On an exception the bridge gets a DefaultAppConfigError
        /// failure carrying the message.
        /// </summary>
        public void GetAllGACSHybridStoresInfo(string reqId)
        {
            Task.Run(() =>
            {
                List<GACSHybridStoreInfoModel> stores = new List<GACSHybridStoreInfoModel>();
                try
                {
                    var gacsHybridHashMap = GACSHybridUtility.GetGACSHybridStoresInfo();
                    if(gacsHybridHashMap != null)
                    {
                        foreach(var key in gacsHybridHashMap.Keys.ToList())
                        {
                            var gacsMeta = gacsHybridHashMap[key];
                            GACSHybridStoreInfoModel gacsHybridStoreInfo = new GACSHybridStoreInfoModel()
                            {
                                StoreURL = key,
                                GatewayURL = gacsMeta?.GatewayURL,
                                Type = gacsMeta?.Type
                            };
                            stores.Add(gacsHybridStoreInfo);
                        }
                    }

                    AccountConfigCallbackResponse response = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new GetAllGACSHybridStoresInfoPayload
                    {
                        stores = stores
                    });
                    accConfigBridge.onGetAllGACSHybridStoresInfoComplete(reqId, JsonConvert.SerializeObject(response));
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.GETALLGACSHYBRIDSTORESINFO]?.TrySetResult("GetAllGACSHybridStoresInfo");
                    }
                }
                catch (Exception e)
                {
                    AccountConfigCallbackResponse response = AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.DefaultAppConfigError, $"getting GACS configured hybrid stores info failed: {e.Message}", "");
                    accConfigBridge.onGetAllGACSHybridStoresInfoComplete(reqId, JsonConvert.SerializeObject(response));
                    SentryCrashReporting.AddBreadCrumb("Exception occurred in GetAllGACSHybridStoresInfo " + e.Message, "SelfService");
                    Tracer.AccountConfig.Error($"Exception while getting GACS configured hybrid stores info for reqId {reqId}: {e}");
                    if (taskCompletionSources != null)
                    {
                        taskCompletionSources[TaskCompletionSourceKeys.GETALLGACSHYBRIDSTORESINFO]?.TrySetException(e);
                    }
                }
            });
        }
        /// <summary>
        /// "WMAuthView" (trimmed, in any letter case) saves the visibility state and view, forces
        /// the window on screen and activated, shows AuthmanNativeWebView, and marks the lite
        /// window open with its reference URI. "Restore" brings the saved view back and clears the
        /// flag and URI. A null WebView throws at Trim, and nothing here catches it.
        /// </summary>
        public void switchNativeWebView(string switchNativeWebViewParamsJson)
        {
            SwitchNativeWebViewParams switchNativeWebViewParams = JsonConvert.DeserializeObject<SwitchNativeWebViewParams>(switchNativeWebViewParamsJson);
            var webView = switchNativeWebViewParams?.WebView;
            Tracer.AccountConfig.Trace("switchNativeWebView : "+ switchNativeWebViewParamsJson);
            if (String.Equals(webView.Trim(), "WMAuthView", StringComparison.OrdinalIgnoreCase))
            {
                _storedHostWindowVisibilityState=this.hostIndexControl.WindowVisibilityState;
                _storedView=hostIndexControl.CurrentView;
                hostIndexControl.WindowVisibilityState = new WindowVisibilityState()
                {
                    IsOnScreen = true,
                    ShouldActivate = true
                };
                hostIndexControl.CurrentView = View.AuthmanNativeWebView;
                AuthmanLite.AuthmanLiteController.IsAMLWindowOpen = true;
                AuthmanLite.AuthmanLiteController.GetInstance().referenceUri = switchNativeWebViewParams?.referenceUri;
            }
            else if(String.Equals(webView.Trim(), "Restore", StringComparison.OrdinalIgnoreCase))
            {
                // The saved visibility comes back only while the window is on screen, so a hidden
                // window stays hidden.
                if(this.hostIndexControl.WindowVisibilityState.IsOnScreen==true)
                {
                    this.hostIndexControl.WindowVisibilityState = this._storedHostWindowVisibilityState;
                }
                hostIndexControl.RestoreViewOnLoginWindowClose(_storedView);
                AuthmanLite.AuthmanLiteController.GetInstance().referenceUri = "";
                AuthmanLite.AuthmanLiteController.IsAMLWindowOpen = false;
            }
            else
            {
                Tracer.AccountConfig.Trace("Cannot switch to web view : " + webView);
            }
        }

        /// <summary>
        /// Returns false, with a null URL, only when the lookup throws. Any other result, null
        /// included, counts as success.
        /// </summary>
        private (bool, string) GetEmailDiscoveredUrlUsingDNSandDHCP(string address)
        {
            string discoveredUrl = null;
            try
            {
                // java implementation gets the latest discovered url for email in 5s (timeout for dhcp as well for each interface)          
                discoveredUrl = AppReceiver.GetConfigForEmail(address);   
                Tracer.AccountConfig.Trace("GetEmailDiscoveredUrlUsingDNSandDHCP discovered url: " + discoveredUrl);
            }
            catch (Exception e)
            {              
                Tracer.AccountConfig.Trace($"GetEmailDiscoveredUrlUsingDNSandDHCP failed due to error: {e}");
                return (false, discoveredUrl);
            }

            return (true, discoveredUrl);
        }

        /// <summary>
        /// sender must be a DependencyObject inside a Window. The handle is read when the event
        /// fires and replaces any earlier value.
        /// </summary>
        public static void OnMainWindowLoaded(object sender, EventArgs args)
        {
            WpfWindowHandle = new WindowInteropHelper(Window.GetWindow((DependencyObject)sender)).Handle;
        }

        /// <summary>
        /// Decides the legacy flow's Success reply from the discovered accounts. An empty list
        /// gives an AccountRejectedByOperator failure. A non-blank SelectedAccount is trusted
        /// directly and answered with an empty list. Otherwise the full list is returned for the
        /// user to choose from.
        /// </summary>
        private AccountConfigCallbackResponse PickAndAddAccountFromAccountsList()
        {
            AccountConfigCallbackResponse resObj;
            if (accountInfo.GetDiscoveredAccountList().Count == 0)
            {
                Tracer.AccountConfig.Trace("PickAndAddAccountFromAccountsList::DiscoveredList was empty, no account found");
                resObj = AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.AccountRejectedByOperator, "No account found which can be trusted", "");
            }
            else if (!String.IsNullOrWhiteSpace(SelectedAccount))
            {
                /* Only 1 entry in Onprem case, the account will always be trusted and added.
                 * In Cloud case if there's 1 account it will be added without asking for details.
                 */
                Tracer.AccountConfig.Trace("PickAndAddAccountFromAccountsList::SelectedAccount " + SelectedAccount + " will be trusted");
                SentryCrashReporting.AddBreadCrumb("PickAndAddAccountFromAccountsList::SelectedAccount " + SelectedAccount + " will be trusted", "SelfService");
                string publicGacsUrl = String.Empty;
                string privateGacsUrl = String.Empty;
                try
                {
                    // With authenticated GACS on, the selected account first goes through GACS
                    // discovery to get its allow type and endpoints. Any exception, including one
                    // from a missing account or a null discovery result, is logged and the account
                    // is still trusted. Only the single-store check below returns early.
                    if (Config.IsAuthenticatedGlobalAppConfigServiceEnabled)
                    {
                        string id = Guid.NewGuid().ToString();
                        Account account = accountInfo.GetDiscoveredAccountList().FirstOrDefault((account) => { return String.Equals(account.ctxAccountId, SelectedAccount); });

                        PerformGACSDiscoveryResponse response = PerformGACSDiscovery(id, account.storeURL);
                        GacsDiscoveryModel gacsDiscoveryModel = new GacsDiscoveryModel()
                        {
                            Address = account.storeURL,
                            Signature = response.Signature,
                            RawDiscoveryResponse = response.RawDiscoveryResponse,
                        };

                        if (!Config.IsCommonGacsLibraryFlowEnabled)
                        {
                            GacsHandler.WriteGacsDiscoveryResponse(gacsDiscoveryModel, account.storeURL);
                        }
                            
                        // Both values come from the first store flagged isSelected. If none is
                        // flagged, the endpoints stay empty and the allow type becomes "multiple".
                        string storeAdditionAllowStoreType = response?.StoreUrls?.FirstOrDefault((store) => { return store.isSelected; })?.settingsAvailability;
                        string gacsStoreAllowType = response?.StoreUrls?.FirstOrDefault((store) => { return store.isSelected; })?.gacsStoreAllowType ?? "multiple";

                        // When the allow type does not permit this addition and the URL is not a
                        // hybrid GACS store, a failure is returned before TrustAccount, so nothing
                        // is added.
                        if (!GacsHandler.IsSingleStoreTypeStoreAdditionAllowed(gacsStoreAllowType, account.storeURL) && !GACSHybridUtility.IsHybridGACSStore(account.storeURL))
                        {
                            return AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.SingleGACSAccountExists, "secondary store with store type single is not allowed as an account already exists","");
                        }
                        
                        if (String.Equals(storeAdditionAllowStoreType, "settingsAvailable", StringComparison.OrdinalIgnoreCase))
                        {
                            publicGacsUrl = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(response?.GacsSettingsEndpoints?.publicEndPoint?.url);
                            privateGacsUrl = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(response?.GacsSettingsEndpoints?.privateEndPoint?.url);
                        }

                        AddEndpointsHandler?.Invoke(this, new AddEndpointsEventArgs
                        {
                            PublicGACSEndpoint = publicGacsUrl,
                            PrivateGACSEndpoint = privateGacsUrl,
                            FtuUrl = account.ftuURL,
                            DiscoveryUrl = account.storeURL,
                            AccountId = account.ctxAccountId,
                            GACSStoreAllowType = gacsStoreAllowType
                        });
                    }
                }
                catch(Exception e)
                {
                    Tracer.AccountConfig.Error($"Error occurred while performing GACS discovery for selected account: {e}");
                }

                Receiver.TrustAccount(SelectedAccount, true);
              
                resObj = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new LegacyStoreCallbackPayload
                {
                    accounts = new List<Account>()
                });
                hostIndexControl.RestoreWindowToAppropriateState(false, "CWA");
            }
            else
            {
                Tracer.AccountConfig.Trace("PickAndAddAccountFromAccountsList::DiscoveredList has many entries. User has to pick one");
                SentryCrashReporting.AddBreadCrumb("PickAndAddAccountFromAccountsList::DiscoveredList has many entries. User has to pick one", "SelfService");
                resObj = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new LegacyStoreCallbackPayload
                {
                    accounts = accountInfo.GetDiscoveredAccountList()
                });
            }
            return resObj;
        }

        public void IsSwitchViewAllowedOnAuthUI(string reqId)
        {
            Tracer.AccountConfig.Trace("isSwitchViewAllowedOnAuthUI with reqId " + reqId);
            // The answer is simply whether the window is currently on screen.
            bool allowed = hostIndexControl.WindowVisibilityState.IsOnScreen;
            string responseJson = JsonConvert.SerializeObject(AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(new IsSwitchViewAllowedOnAuthUICallbackPayload
            {
                status = allowed
            }));

            accConfigBridge.onIsSwitchViewAllowedonAuthUIComplete(reqId, responseJson);

        }

        /// <summary>
        /// Keys into taskCompletionSources. Some are shared: StartLegacyStoreFlow,
        /// HandleConfigCRResponse and AddSelectedAccount all complete LEGACYFLOW, and both
        /// certificate validators complete VALIDATEPUBLICCERT.
        /// </summary>
        public enum TaskCompletionSourceKeys
        {
            CLOUDFLOW,
            LEGACYFLOW,
            VALIDATESETTINGS,
            GETACCOUNTS,   
            CUSTOMPORTAL,
            VALIDATEPUBLICCERT,
            ONPREMFLOW,
            GETEMAILDISCOVEREDURLUSINGDNSANDDHCP,
            GETAPPCONFIGDISCOVERYDOCUMENT,
            GETALLGACSHYBRIDSTORESINFO
        }

        // The store type carried by AddStoreArgs.storeType, in ProviderType's numbering.
        public enum StoreType
        {
            /// <summary>
            /// Same value as ProviderType.Cloud, so this store type makes AddStore pick
            /// StartCloudStoreFlow.
            /// </summary>
            CLOUD_ACCOUNT = (int)ProviderType.Cloud
        }
    }
}

/*
 * Connects a hosted web page and the native account-configuration controller in both directions.
 * Methods that call SendtoAccountConfig run a named page script with string arguments. Until
 * AccountConfigController reports the page ready, each such call is queued on its ready event and
 * replayed when the event fires. Methods that call parent take a request id and JSON text and pass
 * them to the controller, and results return to the page through the on...Complete script names.
 * fetch, writeTrace and displayCertificate do their work here: an HTTP request reported back by
 * id, mapping page log records onto native tracing, and showing a server's certificate.
 */
using AccountConfigLib;
using Dazzle;
using Dazzle.BaseClassLibrary;
using Dazzle.BaseClassLibrary.Net;
using Dazzle.BaseClassLibrary.Utility;
using Dazzle.Browsers;
using Dazzle.Logger;
using Dazzle.Logger.CDF;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace AccountConfig
{
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class AccountConfigBridge : IAccountConfigBridge
    {
        /// <summary>
        /// Script channel used only by InvokeScriptOnAccountConfig; protected, so derived classes
        /// can reach it too.
        /// </summary>
        protected ICallsToJavascript callsToJs;

        /// <summary>
        /// Controller that receives every request the page-facing methods forward; the methods that
        /// talk to the page never use it.
        /// </summary>
        private IAccountConfigController parent;

        private IAccountDetails accountDetails;

        /// <summary>
        /// Its SspHandle is the owner window that displayCertificate passes to the certificate
        /// viewer.
        /// </summary>
        private IHostIndexControls hostIndexControls;
        /// <summary>
        /// Nothing here is null-checked, so a null dependency only fails with a
        /// NullReferenceException when a method first uses it.
        /// </summary>
        public AccountConfigBridge(IAccountConfigController parent, ICallsToJavascript callsToJavascript, IAccountDetails accountDetails, IHostIndexControls wpfRoot)
        {
            callsToJs = callsToJavascript;
            this.parent = parent;
            this.accountDetails = accountDetails;
            hostIndexControls = wpfRoot;
        }

        /// <summary>
        /// The ready check reads a static flag on AccountConfigController, so readiness is shared
        /// by every bridge instance rather than tracked per page.
        /// </summary>
        private void SendtoAccountConfig(string name, params string[] args)
        {
            if (AccountConfigController.IsAccountConfigReady)
            {
                InvokeScriptOnAccountConfig(name, args);
            }
            else
            {
                // The delegate captures name and args, so the call is replayed later with the same
                // values. Multicast handlers run in subscription order, so queued calls reach the
                // page in the order they were requested.
                AccountConfigController.AccountConfigReadyEvent += delegate
                {
                    InvokeScriptOnAccountConfig(name, args);
                };
            }
        }

        /// <summary>
        /// Wraps every outgoing script call so that an exception thrown by invokeScriptAsync is
        /// logged with the script name and then swallowed. It is never raised to the bridge method
        /// or to the ready event that replayed it.
        /// </summary>
        private void InvokeScriptOnAccountConfig(string name, params string[] args)
        {
            try
            {
                callsToJs.invokeScriptAsync(name, args);
            }
            catch (Exception ex)
            {
                Tracer.Web.Error(ex, $"Error calling web script Script Name: {name}");
            }
        }

        public void startAddAccountFlow()
        {
            SendtoAccountConfig("startAddAccountFlow");
        }

        public void switchView(string viewName)
        {
            SendtoAccountConfig("switchView", viewName);
        }

        /// <summary>
        /// Completion calls hand the page the id from its original request together with a result
        /// string, which is passed on unchanged.
        /// </summary>
        public void onGetAccountsComplete(string id, string accountDetails)
        {
            SendtoAccountConfig("onGetAccountsComplete", id, accountDetails);
        }

        public void onCloudStoreComplete(string id, string response)
        {
            SendtoAccountConfig("onCloudStoreComplete", id, response);
        }

        public void onOnPremStoreComplete(string id, string response)
        {
            SendtoAccountConfig("onOnPremStoreComplete", id, response);
        }

        public void onShouldAddAccountProceedComplete(string id, string response)
        {
            SendtoAccountConfig("onShouldAddAccountProceedComplete", id, response);
        }

        public void onIsSwitchViewAllowedonAuthUIComplete(string id, string response)
        {   
            SendtoAccountConfig("onIsSwitchViewAllowedonAuthUIComplete",id, response);
        }
        public void onLegacyStoreComplete(string id, string response)
        {
            SendtoAccountConfig("onLegacyStoreComplete", id, response);
        }

        /// <summary>
        /// The page-side function name differs from this method's name: startDiscoveryRefresh runs
        /// "startRefreshFlow". allowCredUi travels as text, not as a bool.
        /// </summary>
        public void startDiscoveryRefresh(string transactionId, string discoveryUrl, string allowCredUi)
        {
            SendtoAccountConfig("startRefreshFlow", transactionId, discoveryUrl, allowCredUi);
        }

        public void performGACSDiscovery(string callbackId, string performGACSDiscoveryParams)
        {
            SendtoAccountConfig("performGACSDiscovery", callbackId, performGACSDiscoveryParams);
        }

        public void onAddSelectedAccountComplete(string requestId, string payload)
        {
            SendtoAccountConfig("onAddSelectedAccountComplete", requestId, payload);
        }
        public void onValidatePublicCertChainComplete(string requestId, string payload)
        {
            SendtoAccountConfig("onValidatePublicCertChainComplete", requestId, payload);
        }

        public void onValidateCertChainAndPayloadComplete(string requestId, string payload)
        {
            SendtoAccountConfig("onValidateCertChainAndPayloadComplete", requestId, payload);
        }

        /// <summary>
        /// Runs the page's lower-camel "addAccountWithoutUI"; the C# method name is capitalised,
        /// but the script name is not.
        /// </summary>
        public void AddAccountWithoutUI(string id, string addAccountWithoutUIParams)
        {
            SendtoAccountConfig("addAccountWithoutUI", id, addAccountWithoutUIParams);
        }

        public void GetNetworkLocation(string callbackId, string getNetworkLocationParams)
        {
            SendtoAccountConfig("getNetworkLocation", callbackId, getNetworkLocationParams);
        }

        public void onCustomPortalComplete(string id, string response)
        {
            SendtoAccountConfig("onCustomPortalComplete", id, response);
        }

        public void onValidateConfigSettingsComplete(string reqId, string response)
        {
            SendtoAccountConfig("onValidateConfigSettingsComplete", reqId, response);
        }

        public void onGetEmailDiscoveredUrlUsingDNSandDHCPComplete(string reqId, string response)
        {
            SendtoAccountConfig("onGetEmailDiscoveredUrlUsingDNSandDHCPComplete", reqId, response);
        }

        /// <summary>
        /// Unlike its neighbours, this goes to the controller rather than to the page.
        /// </summary>
        public void isSwitchViewAllowedOnAuthUI(string reqId)
        {
            parent.IsSwitchViewAllowedOnAuthUI(reqId);
        }
        public void onGetAllGACSHybridStoresInfoComplete(string id, string accountDetails)
        {
            SendtoAccountConfig("onGetAllGACSHybridStoresInfoComplete", id, accountDetails);
        }

        public void onGetAppConfigDiscoveryDocumentComplete(string reqId, string response)
        {
            SendtoAccountConfig("onGetAppConfigDiscoveryDocumentComplete", reqId, response);
        }

        /// <summary>
        /// skipCount is a string and is passed through without any numeric check.
        /// </summary>
        public void startAccountMigrationFlow(string skipCount)
        {
            SendtoAccountConfig("startAccountMigrationFlow", skipCount);
        }

        /// <summary>
        /// Being async void, fetch gives its caller nothing to await; the only way a result comes
        /// out is through an onFetchComplete script call carrying the same id.
        /// </summary>
        public async void fetch(string id, string inputJSON)
        {
            FetchParams fetchParams;
            try
            {
                fetchParams = JsonConvert.DeserializeObject<FetchParams>(inputJSON);
            }
            catch (Exception ex)
            {
                // The raw input is written to the log so malformed requests can be diagnosed. The
                // page is answered with a failure for this id.
                Tracer.AccountConfig.Error($"Exception while deserializing input json: {inputJSON} into dictionary: {ex}");
                // A deserialization failure is answered right away with a DefaultAppConfigError
                // failure payload, so the page still gets a reply for this id, and the HTTP
                // request is skipped.
                SendtoAccountConfig("onFetchComplete", id, JsonConvert.SerializeObject(AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)ErrorStatus.DefaultAppConfigError, "Invalid input", string.Empty)));
                return;
            }
            // The whole result dictionary becomes the payload. The status depends only on whether
            // an "errorCode" key is present, not on its value, so a result holding errorCode 0 is
            // still reported as Error.
            Dictionary<string, object> result = await HTTPFetch.Fetch(fetchParams);
            AccountConfigCallbackResponse accountConfigCallbackResponse = new AccountConfigCallbackResponse
            {
                status = (result.ContainsKey("errorCode") ? ResponseStatusEnum.Error : ResponseStatusEnum.Success),
                payload = result
            };
            SendtoAccountConfig("onFetchComplete", id, JsonConvert.SerializeObject(accountConfigCallbackResponse));
        }

        /// <summary>
        /// Readiness reported by the page goes to the controller; queued SendtoAccountConfig calls
        /// wait on AccountConfigController's flag and event.
        /// </summary>
        public void accountConfigReady()
        {
            parent.AccountConfigReady();
        }

        public void startLegacyStoreFlow(string id, string jsonParams)
        {
            parent.StartLegacyStoreFlow(id, jsonParams);
        }
        public void shouldAddAccountProceed(string id, string jsonParams)
        {
            parent.ShouldAddAccountProceed(id, jsonParams);
        }

        public void onRefreshComplete(string id, string response)
        {
            parent.OnDiscoveryRefreshComplete(id, response);
        }

        public void onPerformGACSDiscoveryComplete(string id, string response)
        {
            parent.OnPerformGACSDiscoveryComplete(id, response);
        }

        /// <summary>
        /// Expects a JSON trace record. When AotCategory is non-null, the message goes to a
        /// user-activity log with Config.SupportabilityPrefix; otherwise it is written to the plain
        /// trace at the parsed level without the prefix.
        /// </summary>
        public void writeTrace(string traceInfo)
        {
            try
            {
                AccountConfigTraceModule accountConfigTrace = JsonConvert.DeserializeObject<AccountConfigTraceModule>(traceInfo);
                // A traceInfo of "null" deserializes to null, so this dereference throws; the
                // catch below records only the exception message.
                if (accountConfigTrace.AotCategory != null)
                {
                    CdfTrace.Category cdfTraceCategory = CdfTrace.Category.Category_Default;
                    // When parsing fails, Enum.TryParse overwrites the out value with the enum's
                    // zero value, so the Category_Default assignment above does not survive a
                    // failed parse. Parsing is case-sensitive and also accepts numeric strings.
                    Enum.TryParse(accountConfigTrace.AotCategory, out cdfTraceCategory);
                    // Only Error, Warning and Fatal have their own logs; any other parsed category
                    // goes to the Info log.
                    switch (cdfTraceCategory)
                    {
                        case CdfTrace.Category.Category_Error:
                            Tracer.AccountConfigJS.AOLogUserActivityError(Config.SupportabilityPrefix + accountConfigTrace.Message);
                            break;
                        case CdfTrace.Category.Category_Warning:
                            Tracer.AccountConfigJS.AOLogUserActivityWarning(Config.SupportabilityPrefix + accountConfigTrace.Message);
                            break;
                        case CdfTrace.Category.Category_Fatal:
                            Tracer.AccountConfigJS.AOLogUserActivityFatal(Config.SupportabilityPrefix + accountConfigTrace.Message);
                            break;
                        default:
                            Tracer.AccountConfigJS.AOLogUserActivityInfo(Config.SupportabilityPrefix + accountConfigTrace.Message);
                            break;
                    }
                }
                else
                {
                    TraceKind tracelevel = TraceKind.TraceVerbose;
                    // The same TryParse rule applies here: a null or unknown Tracelevel leaves the
                    // zero TraceKind value, not TraceVerbose.
                    Enum.TryParse(accountConfigTrace.Tracelevel, out tracelevel);
                    Tracer.AccountConfigJS.Trace(tracelevel, accountConfigTrace.Message);
                }
            }
            catch (Exception ex)
            {
                Tracer.AccountConfigJS.Trace("Error writing AccountConfig trace : " + ex.Message);
            }
        }

        public void getAccounts(string id)
        {
            parent.GetAccounts(id);
        }

        public void getEmailDiscoveredUrlUsingDNSandDHCP(string id, string jsonParams)
        {
            parent.GetEmailDiscoveredUrlUsingDNSandDHCP(id, jsonParams);
        }

        public void getAppConfigDiscoveryDocument(string id, string jsonParams)
        {
            parent.GetAppConfigDiscoveryDocument(id, jsonParams);
        }

        public void onWebUIReadyToLoad(string storeDetails)
        {
        }

        /// <summary>
        /// The cloud and on-prem store flows both pass null as the controller's third argument;
        /// only id and jsonParams come from the page.
        /// </summary>
        public void startCloudStoreFlow(string id, string jsonParams)
        {
            parent.StartCloudStoreFlow(id, jsonParams, null);
        }

        public void startOnPremStoreFlow(string id, string jsonParams)
        {
            parent.StartOnPremStoreFlow(id, jsonParams, null);
        }

        public void sendAction(string id)
        {
            parent.SendAction(id);
        }
        /// <summary>
        /// Unlike writeTrace, this has no try/catch, so malformed JSON, or a null object from
        /// "null", throws back to the caller. PerfTimeStamp is passed on as a string, without
        /// parsing.
        /// </summary>
        public void performanceMeasure(string jsonParams)
        {
            PerformanceMeasureModule performanceMeasure = JsonConvert.DeserializeObject<PerformanceMeasureModule>(jsonParams);
            parent.PerformanceMeasure(performanceMeasure.EventName, performanceMeasure.PerfTimeStamp);

        }
        public void showAccounts()
        {
            parent.ShowAccounts();
        }

        public void doTryAgain()
        {
            parent.DoTryAgain();
        }

        public void closeAddAccountView()
        {
            parent.CloseAddAccountView();
        }

        public void addSelectedAccount(string requestId, string jsonParams)
        {
            parent.AddSelectedAccount(requestId, jsonParams);
        }

        public void setAddressDiscoveredStoreUrls(string storeUrlWithAddress)
        {
            parent.SetAddressDiscoveredStoreUrls(storeUrlWithAddress);
        }

        public void setAddressDiscoveredStoreUrlsV2(string storeUrlWithAddress)
        {
            parent.SetAddressDiscoveredStoreUrlsV2(storeUrlWithAddress);
        }

        public void fetchGACSSettingsV2(string jsonParams)
        {
            parent.FetchGACSSettingsV2(jsonParams);
        }
        public void validateConfigSettings(string reqId, string jsonParams)
        {
            parent.ValidateConfigSettings(reqId, jsonParams);
        }
        public void validatePublicCertChain(string reqId, string jsonParams)
        {
            parent.ValidatePublicCertChain(reqId, jsonParams);
        }

        public void validateCertChainAndPayload(string reqId, string jsonParams)
        {
            parent.ValidateCertChainAndPayload(reqId, jsonParams);
        }

        public void onAddAccountWithoutUIComplete(string id, string response)
        {
            parent.OnAddAccountWithoutUIComplete(id, response);

        }

        public void onGetNetworkLocationComplete(string id, string response)
        {
            parent.OnGetNetworkLocationComplete(id, response);
        }
        public void startCustomPortalFlow(string id, string jsonParams)
        {
            parent.StartCustomPortalFlow(id, jsonParams);
        }
        /// <summary>
        /// Async void, so the whole body, including the awaited fetch, sits in the try block, and
        /// every failure ends as a trace entry rather than an exception. The null-conditional lets
        /// the entry trace run before the null check when the JSON is "null".
        /// </summary>
        public async void displayCertificate(string displayCertificateParamsJson)
        {
            try
            {
                DisplayCertificateParams displayCertificateParams = JsonConvert.DeserializeObject<DisplayCertificateParams>(displayCertificateParamsJson);
                Tracer.AccountConfig.Trace("Display Certificate() => URL: " + displayCertificateParams?.URL);

                if (displayCertificateParams != null)
                {
                    // using disposes the certificate once the viewer call returns, and it
                    // tolerates a null result. A null certificate is only traced, through
                    // UrlHandler.GetUrlForLogs.
                    using (X509Certificate2 certificate = await HttpCertFetch.GetCertificate(displayCertificateParams.URL, null))
                    {
                        if (certificate != null)
                        {
                            CertificateViewer.DisplayCertificate(certificate, hostIndexControls.SspHandle);
                        }
                        else
                        {
                            Tracer.AccountConfig.Trace("Failed to fetch certificate for " + UrlHandler.GetUrlForLogs(displayCertificateParams.URL));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.AccountConfig.Trace($"Failed to display certificate: {ex} ");
            }
        }
        public void switchNativeWebView(string switchNativeWebViewParamsJson)
        {
            parent.switchNativeWebView(switchNativeWebViewParamsJson);
        }
        public void getAllGACSHybridStoresInfo(string id)
        {
            parent.GetAllGACSHybridStoresInfo(id);
        }

        /// <summary>
        /// continueMigration maps to AddNewWSAccount and skipMigration to SkipWSMigration; both are
        /// traced under the AccountMigration category first.
        /// </summary>
        public void continueMigration()
        {
            Tracer.AccountMigration.Trace("continueMigration called");
            parent.AddNewWSAccount();
        }
        public void skipMigration()
        {
            Tracer.AccountMigration.Trace("skipMigration called");
            parent.SkipWSMigration();
        }
    }
    /// <summary>
    /// Shape of the JSON that writeTrace reads. Json.NET matches property names case-insensitively
    /// by default. A non-null AotCategory chooses the user-activity path, and Module is not read by
    /// writeTrace.
    /// </summary>
    public class AccountConfigTraceModule
    {
        public string Module { get; set; }

        public string Tracelevel { get; set; }

        public string AotCategory { get; set; }

        public string Message { get; set; }
    }
    /// <summary>
    /// Shape of performanceMeasure's JSON; both values reach the controller as strings.
    /// </summary>
    public class PerformanceMeasureModule
    {
        public string EventName { get; set; }

        public string PerfTimeStamp { get; set; }
    }
}

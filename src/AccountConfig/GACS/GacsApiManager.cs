/*
 * Connects account configuration requests to the GACS client service in two flows. A
 * discovery-document fetch turns its result into a JSON payload for the bridge. A public-document
 * fetch, on success, chains into a finalize step that swaps in a new client handle. Two
 * case-insensitive lookup tables are shared by all calls: one maps a service record id or config
 * URL to a handle string, the other maps that string to the handle object the service returned. A
 * lookup through GetGacsHandle succeeds only after SetGacsHandle has stored the string and the
 * discovery or finalize callback has stored the matching object.
 */
using AccountConfigLib;
using CtxGacs.CLI;
using Dazzle.Logger;
using LibGacsClientService.Net;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UtilityDotNet;

namespace AccountConfig.GACS
{
    /// <summary>
    /// The Windows-only mark matches the machine registry read in GetGacsEnvironment, which goes
    /// through Microsoft.Win32.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class GacsApiManager
    {
        /// <summary>
        /// Obtained once when the type initializes and never reassigned. Each method that calls
        /// into the service checks it for null first and then fails along its own path instead of
        /// calling through.
        /// </summary>
        private static readonly GacsClientService gacsClientService = GacsClientService.SharedService();

        /// <summary>
        /// First lookup level: the key is a service record id or a config URL, and the value is a
        /// handle string. In this class only SetGacsHandle writes it. Keys compare
        /// case-insensitively, so "SR-1" and "sr-1" share one entry.
        /// </summary>
        private static ConcurrentDictionary<string, string> GacsHandlesDict = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Second lookup level: a handle string maps to the handle object the service returned. It
        /// is written by the discovery callback and the finalize callback, and an entry is
        /// overwritten when the same string comes back again.
        /// </summary>
        private static ConcurrentDictionary<string, IGacsClientHandleCLI> GacsHandleStringToGacsHandleObjDict = new ConcurrentDictionary<string, IGacsClientHandleCLI>(StringComparer.OrdinalIgnoreCase);

        #region GACS Api calls

        /// <summary>
        /// Returns at once while the work runs on a thread-pool task. The bridge response for reqId
        /// comes either from this task, when the service is missing or the call throws, or later
        /// from the callback built below. The GETAPPCONFIGDISCOVERYDOCUMENT completion source is
        /// completed with a result or with the exception to match.
        /// </summary>
        public static void GetAppConfigDiscoveryDocument(string reqId, string address, IAccountConfigBridge accConfigBridge,
            IDictionary<AccountConfigController.TaskCompletionSourceKeys, TaskCompletionSource<string>> taskCompletionSources)
        {
            Task.Run(() =>
            {
                try
                {
                    // The field is readonly, so this check settles the null case for the whole
                    // flow. The null branch inside CallAsyncFetchDiscoveryDocument, which would
                    // leave the callback unrun, cannot be reached from here.
                    if (gacsClientService == null)
                    {
                        Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            "GACS AsyncFetchDiscoveryDocument failed: GACS client service not initialized");
                        var errorPayload = AccountConfigCallbackResponse.GenerateFailureCallbackPayload(
                            46, "GACS client service could not be initialized", string.Empty);
                        accConfigBridge.onGetAppConfigDiscoveryDocumentComplete(reqId, Newtonsoft.Json.JsonConvert.SerializeObject(errorPayload));
                        // A missing service completes the source with a result, not an exception,
                        // so awaiting code resumes normally and the failure shows only in the
                        // bridge payload.
                        taskCompletionSources?[AccountConfigController.TaskCompletionSourceKeys.GETAPPCONFIGDISCOVERYDOCUMENT]?.TrySetResult("GetAppConfigDiscoveryDocument");
                        return;
                    }

                    // Once the callback is handed to the service, the response is delivered by the
                    // callback and not by this task.
                    var callback = CreateGacsDiscoveryDocumentCallback(reqId, address, accConfigBridge, taskCompletionSources);
                    // A throw from the service call is rethrown by CallAsyncFetchDiscoveryDocument
                    // and lands in the catch below, which reports it with code 46.
                    CallAsyncFetchDiscoveryDocument(address, callback);

                    // Logged after the call returns, so the callback may already have run when
                    // this line is written.
                    Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        $"GetAppConfigDiscoveryDocument: GACS AsyncFetchDiscoveryDocument call initiated for reqId {reqId} and address: {address}");

                }
                catch (Exception ex)
                {
                    Tracer.AccountConfig.Error($"Exception while getting app config discovery document for reqId {reqId}: {ex}");
                    var errorPayload = AccountConfigCallbackResponse.GenerateFailureCallbackPayload(
                        46, "Failed to get app config discovery document", string.Empty);
                    accConfigBridge.onGetAppConfigDiscoveryDocumentComplete(reqId, Newtonsoft.Json.JsonConvert.SerializeObject(errorPayload));
                    // TrySetException does nothing if the source was already completed, so an
                    // earlier result stays in place.
                    taskCompletionSources?[AccountConfigController.TaskCompletionSourceKeys.GETAPPCONFIGDISCOVERYDOCUMENT]?.TrySetException(ex);
                }
            });
        }

        /// <summary>
        /// Adds a handle to the global GACS dictionary with a unique key.
        /// </summary>
        /// <param name="key">The unique key for the handle.</param>
        /// <param name="value">The value of the handle to store.</param>
        public static void SetGacsHandle(string key, string value)
        {
            // For a null, empty or whitespace-only key or value, nothing is stored and the method
            // returns after the info log.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
            {
                Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS, $"SetGacsHandle: Invalid key or value. Key: {key}, Value: {value}.");
                return;
            }

            // The last write for a key wins. The handle object for this string must still reach
            // the second table through a callback before GetGacsHandle can resolve it.
            GacsHandlesDict[key] = value; // Adds or updates the handle
            Tracer.GACS.AOLogCriticalInfo($"SetGacsHandle: Added/Updated GACS handle for key: {key}, value: {value}.");
        }

        /// <summary>
        /// Builds the callback the service invokes with the discovery result. It maps the result to
        /// the bridge payload, reports it under reqId and completes the same completion source that
        /// GetAppConfigDiscoveryDocument uses; address appears only in logs.
        /// </summary>
        public static GacsFetchDiscoveryDocumentCallbackCLI CreateGacsDiscoveryDocumentCallback(
            string reqId,
            string address,
            IAccountConfigBridge accConfigBridge,
            IDictionary<AccountConfigController.TaskCompletionSourceKeys, TaskCompletionSource<string>> taskCompletionSources)
        {
            return new GacsFetchDiscoveryDocumentCallbackCLI((GacsFetchDiscoveryDocumentResultCLI result) =>
            {
                try
                {
                    AccountConfigCallbackResponse responsePayload;

                    // Success needs both the flag and a document. IsSuccess with a null document
                    // falls to the failure branch and reports the error description or the
                    // fallback text.
                    if (result.IsSuccess && result.Document != null)
                    {
                        // A result without a handle is still a document; the payload below allows
                        // for a null handle.
                        if (result.ClientHandle != null)
                        {
                            // Registers the object by its string so GetGacsHandle can turn that
                            // string into this object. A record id or config URL lookup reaches it
                            // only if SetGacsHandle stored the same string.
                            GacsHandleStringToGacsHandleObjDict[result.ClientHandle.HandleString] = result.ClientHandle;
                        }

                        Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS, $"GetAppConfigDiscoveryDocument: GACS discovery document fetched for address ({address}): {result.ClientHandle?.HandleString}");

                        // isGACSConfiguredForWorkspace is true on every success, whether or not a
                        // handle came back; gacsClientHandle is null only when the result carried
                        // no handle.
                        var callbackPayload = new GetAppConfigDiscoveryDocumentCallbackPayload
                        {
                            status = true,
                            gacsClientHandle =
                                result.ClientHandle == null ? null :
                                new GacsClientHandle
                                {
                                    id = result.ClientHandle.HandleString,
                                    type = "gacs"
                                },
                            storeUrls = [], // Ensure no default workspace URLs yet
                            allowedWebStores = [], // Ensure no default workspace URLs yet
                            preferredUrl = null, // Clear any preferred URL
                            storeAdditionAllowType = result.Document.StoreAdditionAllowType ?? "multiple", // Default if not set in GACS document
                            isGACSConfiguredForWorkspace = true
                        };

                        // Add service URLs
                        if (result.Document.ServiceURLs != null)
                        {
                            // Entries keep document order and are all unselected. A null Url gives
                            // a null url field instead of skipping the entry; for example, two
                            // service URLs give two storeUrls entries, each with isSelected false.
                            foreach (var serviceUrl in result.Document.ServiceURLs)
                            {
                                callbackPayload.storeUrls.Add(new ServiceUrl
                                {
                                    url = serviceUrl.Url?.ToString(),
                                    type = serviceUrl.Match,
                                    isSelected = false,
                                    settingsAvailability = serviceUrl.SettingsAvailability,
                                    gacsStoreAllowType = serviceUrl.StoreAdditionAllowType
                                });
                            }
                        }

                        // Add allowed web store URLs
                        if (result.Document.AllowedWebStoreURLs != null)
                        {
                            // Each allowed web store keeps only its url and match type, and a null
                            // Url gives a null url.
                            foreach (var webStoreUrl in result.Document.AllowedWebStoreURLs)
                            {
                                callbackPayload.allowedWebStores.Add(new AllowedWebStoreUrl
                                {
                                    url = webStoreUrl.Url?.ToString(),
                                    type = webStoreUrl.Match
                                });
                            }
                        }

                        // Add preferred service URL if available
                        if (result.Document.PreferredServiceUrl != null)
                        {
                            // preferredUrl stays null unless the document names one, and its url
                            // can still be null when that entry's Url is null.
                            callbackPayload.preferredUrl = new PreferredURL
                            {
                                url = result.Document.PreferredServiceUrl.Url?.ToString(),
                                type = result.Document.PreferredServiceUrl.Match
                            };
                        }

                        responsePayload = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(callbackPayload);
                    }
                    else
                    {
                        // Example: an error whose Description is "timeout" yields "Failed to fetch
                        // discovery document: timeout". With no error object the message ends in
                        // "Unknown error occurred".
                        string errorDescription = result.Error != null ? result.Error.Description : "Unknown error occurred";
                        responsePayload = AccountConfigCallbackResponse.GenerateFailureCallbackPayload(
                            46,
                            $"Failed to fetch discovery document: {errorDescription}",
                            string.Empty
                        );
                    }

                    // Runs for both success and fetch failure. A fetch failure still completes the
                    // source with a result, so only exceptions thrown while building or sending
                    // the payload reach TrySetException.
                    accConfigBridge.onGetAppConfigDiscoveryDocumentComplete(reqId, Newtonsoft.Json.JsonConvert.SerializeObject(responsePayload));
                    taskCompletionSources?[AccountConfigController.TaskCompletionSourceKeys.GETAPPCONFIGDISCOVERYDOCUMENT]?.TrySetResult("GetAppConfigDiscoveryDocument");
                }
                catch (Exception ex)
                {
                    Tracer.AccountConfig.Error($"Error processing GACS discovery document callback: {ex}");
                    var errorPayload = AccountConfigCallbackResponse.GenerateFailureCallbackPayload(
                        46,
                        $"Error processing discovery document: {ex.Message}",
                        string.Empty
                    );
                    // Also reached when the bridge call in the try throws; the bridge is then
                    // called a second time with this failure payload for the same reqId.
                    accConfigBridge.onGetAppConfigDiscoveryDocumentComplete(reqId, Newtonsoft.Json.JsonConvert.SerializeObject(errorPayload));
                    // Completes the source with the exception only if it is still pending.
                    taskCompletionSources?[AccountConfigController.TaskCompletionSourceKeys.GETAPPCONFIGDISCOVERYDOCUMENT]?.TrySetException(ex);
                }
            });
        }

        /// <summary>
        /// A null service is only logged and the callback is then never run. An exception from the
        /// call is logged and thrown on, so the caller can report the failure.
        /// </summary>
        public static void CallAsyncFetchDiscoveryDocument(string address, GacsFetchDiscoveryDocumentCallbackCLI callback)
        {
            try
            {
                Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"Preparing to call GACS AsyncFetchDiscoveryDocument for address: {address}");
                // Validate GACS client service first
                if (gacsClientService == null)
                {
                    Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        "GACS AsyncFetchDiscoveryDocument failed: GACS client service not initialized");
                    return;
                }

                // The service is always given an empty parameter map here.
                var additionalParams = new Dictionary<string, string>();

                // The environment is read from the registry on every call, so a changed registry
                // value takes effect on the next fetch without a restart.
                gacsClientService.AsyncFetchDiscoveryDocument(address, GetGacsEnvironment(), additionalParams, callback);

                Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"GACS AsyncFetchDiscoveryDocument called successfully for address: {address}");
            }
            catch (Exception ex)
            {
                Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"Failed to call GACS AsyncFetchDiscoveryDocument for address: {address}", ex);
                // The bare throw keeps the original stack trace. GetAppConfigDiscoveryDocument's
                // catch then sends the failure payload and faults the completion source.
                throw;
            }
        }

        /// <summary>
        /// Returns production unless the machine-wide registry value exists and equals the integer
        /// 1. Any failure to read or cast the value is logged and keeps production.
        /// </summary>
        private static GacsEnvironmentCLI GetGacsEnvironment()
        {
            GacsEnvironmentCLI environment = GacsEnvironmentCLI.GacsEnvironmentProduction;
            // Check if the registry key exists and read the value
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Obrotro\GlobalAppConfig");

                if (key != null)
                {
                    object? value = key.GetValue("EnableAppConfigStagingEnv");

                    // The value is unboxed to int. A DWORD of 1 selects staging and any other
                    // number keeps production. A string value such as "1" makes the cast throw,
                    // and the catch keeps production.
                    if (value != null && (int)value == 1)
                    {
                        environment = GacsEnvironmentCLI.GacsEnvironmentStaging;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.GACS.AOLogCriticalError("Error occurred while reading registry to get gacs environment.", ex);
            }

            // Logged on every call with the environment that was chosen.
            Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS, $"GACS environment: {environment}");

            return environment;
        }

        /// <summary>
        /// The provider's handle is filled from the lookup tables when unset, and the provider is
        /// handed on to the callbacks. With waitForCompletion set, the calling thread blocks for up
        /// to 10 seconds for the callback.
        /// </summary>
        public static void TryFetchPublicDocumentWithGacsClient(string gacsClientHandleString, StoreInfo gacsStoreInfo, Dazzle.Model.IProvider provider, bool waitForCompletion = false)
        {
            // Allocated only when waitForCompletion is set; the callback treats a null event as
            // nothing to signal.
            ManualResetEventSlim completionEvent = null;
            // Runs before the service null check, so the provider can gain a handle even when this
            // method returns early. An existing non-null handle is never replaced here.
            provider.GacsClientHandle ??= GetGacsHandle(provider);

            if (gacsClientService == null)
            {
                Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    "GACS AsyncFetchPublicDocument failed: GACS client service not initialized");
                return;
            }

            try
            {
                if (waitForCompletion)
                {
                    completionEvent = new ManualResetEventSlim(false);
                }

                Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"Attempting to use GACS AsyncFetchPublicDocument with handle: {gacsClientHandleString} for service record: {gacsStoreInfo.serviceRecordId}");

                // The string only gates the call and appears in logs. The service is passed
                // provider.GacsClientHandle, which stays null when neither lookup found an object.
                if (string.IsNullOrWhiteSpace(gacsClientHandleString))
                {
                    Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        $"GACS AsyncFetchPublicDocument failed: no client handle available for service record: {gacsStoreInfo.serviceRecordId}");
                    return;
                }

                // A null store is checked only after the callback is created, so returning then
                // leaves that callback unused.
                var store = CreateGacsStore(gacsStoreInfo, provider);
                var additionalParameters = new Dictionary<string, string>(); // Optional parameters
                // userSid falls back to an empty string when the provider has no user info. The
                // finalize step later turns an empty or blank sid into "dummy-user".
                var userInfo = new Shared.LoginInfo()
                {
                    configUrl = gacsStoreInfo.configUrl,
                    authDomain = gacsStoreInfo.authDomain,
                    privateGacsEndPoint = gacsStoreInfo.PrivateGACSEndpoint,
                    userSid = provider.GetUserInfo(false)?.UserSID ?? string.Empty,
                    serviceRecordId = gacsStoreInfo.serviceRecordId
                };

                // Create callback BEFORE calling the service
                var callback = CreateFetchPublicDocumentCallback(
                    gacsStoreInfo.serviceRecordId,
                    gacsClientHandleString,
                    gacsStoreInfo,
                    userInfo,
                    provider,
                    completionEvent);

                // Every fetch from this method uses the stable channel.
                var channel = GacsChannelCLI.GacsChannelStable; // Default channel

                if (store == null)
                {
                    Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        "GACS AsyncFetchPublicDocument failed: store not initialized");
                    return;
                }


                // On a success result the callback continues into
                // TryFinalizeConfigurationWithGacsClient, so this one call can later replace
                // provider.GacsClientHandle.
                gacsClientService.AsyncFetchPublicDocument(
                    provider.GacsClientHandle,
                    store,
                    channel,
                    additionalParameters,
                    callback);

                Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"GACS AsyncFetchPublicDocument API called successfully for service record: {gacsStoreInfo.serviceRecordId}");

                // Wait for callback completion if requested
                if (waitForCompletion && completionEvent != null)
                {
                    Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        $"GACS AsyncFetchPublicDocument waiting for callback to complete for service record: {gacsStoreInfo.serviceRecordId}");
                    // Blocks this thread for up to 10 seconds. A timeout is only logged and the
                    // method returns normally either way, so the caller cannot tell completion
                    // from timeout.
                    if (completionEvent.Wait(TimeSpan.FromSeconds(10))) // 10 second timeout
                    {
                        Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GACS AsyncFetchPublicDocument callback completed for service record: {gacsStoreInfo.serviceRecordId}");
                    }
                    else
                    {
                        Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GACS AsyncFetchPublicDocument callback timed out for service record: {gacsStoreInfo.serviceRecordId}");
                    }
                }
            }
            catch (Exception ex)
            {
                Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"GACS AsyncFetchPublicDocument failed with exception for service record: {gacsStoreInfo.serviceRecordId}", ex);
            }
            finally
            {
                // Disposes the event on every exit from the try, including the early returns, once
                // the wait has ended or been skipped.
                completionEvent?.Dispose();
            }
        }

        /// <summary>
        /// The returned callback logs the public document result and, on success, chains into the
        /// finalize step with the captured store info, user info and provider. Its finally block
        /// sets completionEvent on every path, including the null-result return, which releases a
        /// waiting caller.
        /// </summary>
        private static GacsFetchPublicDocumentCallbackCLI CreateFetchPublicDocumentCallback(
            string serviceRecordId,
            string gacsClientHandleString,
            StoreInfo? gacsStoreInfo,
            Shared.LoginInfo? userInfo,
            Dazzle.Model.IProvider provider,
            ManualResetEventSlim? completionEvent = null)
        {
            return new GacsFetchPublicDocumentCallbackCLI((GacsFetchPublicDocumentResultCLI result) =>
            {
                try
                {
                    if (result == null)
                    {
                        Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GACS AsyncFetchPublicDocument callback received null result for service record: {serviceRecordId}");
                        return;
                    }

                    if (result.IsSuccess && result.Document != null)
                    {
                        var document = result.Document;
                        // The settings payload, type, auth flag and customer id are only logged,
                        // with "null" or "unknown" standing in for unset values. Nothing from the
                        // document is stored.
                        var settingsPayloadString = document.SettingsPayloadString ?? "null";
                        string settingType = document.SettingType ?? "unknown";
                        bool requiresAuth = document.RequiresClientAuthentication;
                        string customerId = document.ObrotroCloudCustomerId ?? "null";

                        Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GACS AsyncFetchPublicDocument success - ServiceRecord: {serviceRecordId}, " +
                            $"SettingType: {settingType}, RequiresAuth: {requiresAuth}, " +
                            $"CustomerId: {customerId}, Gacs settings: {settingsPayloadString}");

                        // Runs before the finally block, so a waiter is released only after the
                        // finalize request is issued. The finalize callback may not have run by
                        // then, so the provider can still hold the old handle.
                        TryFinalizeConfigurationWithGacsClient(serviceRecordId, gacsStoreInfo, userInfo, provider);
                    }
                    else if (result.Error != null)
                    {
                        // IsSuccess with a null document lands here when an error object exists;
                        // otherwise it reaches the unexpected-state branch.
                        var error = result.Error;
                        string errorMessage = error.Description ?? "Unknown error";
                        int errorCode = error.Code;

                        Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GACS AsyncFetchPublicDocument failed - ServiceRecord: {serviceRecordId}, " +
                            $"ErrorCode: {errorCode}, Message: {errorMessage}");
                    }
                    else
                    {
                        Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GACS AsyncFetchPublicDocument unexpected result state for service record: {serviceRecordId}");
                    }
                }
                catch (Exception ex)
                {
                    Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        $"Exception in GACS AsyncFetchPublicDocument callback for service record: {serviceRecordId}", ex);
                }
                finally
                {
                    // Signal completion regardless of success or failure so blocked threads can proceed.
                    completionEvent?.Set();
                }
            });
        }

        /// <summary>
        /// Finalizes using the provider's handle and replaces that handle on success. Every
        /// failure, null input included, is only logged.
        /// </summary>
        public static void TryFinalizeConfigurationWithGacsClient(string serviceRecordId, StoreInfo storeInfo, Shared.LoginInfo userInfo, Dazzle.Model.IProvider provider)
        {
            try
            {
                // The handle sent to finalize is the provider's current one; a null provider also
                // ends here through the null-conditional.
                var originalHandle = provider?.GacsClientHandle;

                if (originalHandle == null)
                {
                    Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        $"GACS AsyncFinalizeConfigurationAndGetHandle failed: original handle not found for service record: {serviceRecordId}");
                    return;
                }

                if (gacsClientService == null)
                {
                    Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        "GACS AsyncFinalizeConfigurationAndGetHandle failed: GACS client service not initialized");
                    return;
                }

                // Builds a second store object from the same store info the public fetch used.
                var store = CreateGacsStore(storeInfo, provider);

                if (store == null)
                {
                    Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        "GACS AsyncFinalizeConfigurationAndGetHandle failed: store not initialized");
                    return;
                }

                // Create the user object from userInfo
                IGacsUserCLI? user = null;

                if (userInfo != null)
                {
                    try
                    {
                        // An empty or whitespace sid becomes "dummy-user". For example, a provider
                        // without user info got userSid "" in
                        // TryFetchPublicDocumentWithGacsClient, so its user is created as
                        // "dummy-user".
                        user = GacsUserFactoryCLI.CreateUser(
                            !string.IsNullOrWhiteSpace(userInfo.userSid) ? userInfo.userSid : "dummy-user");
                        
                        if (user != null)
                        {
                            Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                                "Successfully created IGacsUserCLI object for finalize configuration");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A factory exception is logged and leaves user null, which the check
                        // below turns into a logged return.
                        Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"Failed to create IGacsUserCLI object: {ex.Message}", ex);
                    }
                }

                if (user == null)
                {
                    Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        "GACS AsyncFinalizeConfigurationAndGetHandle failed: user not initialized");
                    return;
                }

                // The finalize callback captures only the record id and the provider, so its
                // result updates that provider object directly.
                var callback = CreateFinalizeConfigurationCallback(serviceRecordId, provider);

                gacsClientService.AsyncFinalizeConfigurationAndGetHandle(
                    originalHandle,
                    store,
                    user,
                    callback);

                Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"GACS AsyncFinalizeConfigurationAndGetHandle API called successfully for service record: {serviceRecordId}");
            }
            catch (Exception ex)
            {
                Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"GACS AsyncFinalizeConfigurationAndGetHandle failed with exception for service record: {serviceRecordId}", ex);
            }
        }

        /// <summary>
        /// On success, registers the new handle and makes it the provider's handle, so later
        /// lookups by handle string return it.
        /// </summary>
        private static GacsConfigurationCallbackCLI CreateFinalizeConfigurationCallback(string serviceRecordId, Dazzle.Model.IProvider provider)
        {
            return new GacsConfigurationCallbackCLI((GacsGetHandleResultCLI result) =>
            {
                try
                {
                    if (result == null)
                    {
                        Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GACS AsyncFinalizeConfigurationAndGetHandle callback received null result for service record: {serviceRecordId}");
                        return;
                    }

                    // Success needs both the flag and a handle; any other result leaves the
                    // provider's handle as it was.
                    if (result.IsSuccess && result.Handle != null)
                    {
                        // GacsHandlesDict is not updated here, so a lookup by record id or config
                        // URL still goes through the string SetGacsHandle stored. It reaches this
                        // new object only if that string equals the new handle's string.
                        GacsHandleStringToGacsHandleObjDict[result.Handle.HandleString] = result.Handle;
                        // Later fetches for this provider use this handle, because the ??=
                        // assignments elsewhere leave a non-null handle alone.
                        provider.GacsClientHandle = result.Handle;

                        Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GACS AsyncFinalizeConfigurationAndGetHandle success - ServiceRecord: {serviceRecordId}, " +
                            $"Handle: {result.Handle.HandleString}");
                    }
                    else if (result.Error != null)
                    {
                        var error = result.Error;
                        string errorMessage = error.Description ?? "Unknown error";
                        int errorCode = error.Code;

                        Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GACS AsyncFinalizeConfigurationAndGetHandle failed - ServiceRecord: {serviceRecordId}, " +
                            $"ErrorCode: {errorCode}, Message: {errorMessage}");
                    }
                    else
                    {
                        Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GACS AsyncFinalizeConfigurationAndGetHandle unexpected result state for service record: {serviceRecordId}");
                    }
                }
                catch (Exception ex)
                {
                    Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        $"Exception in GACS AsyncFinalizeConfigurationAndGetHandle callback for service record: {serviceRecordId}", ex);
                }
            });
        }

        /// <summary>
        /// Returns null when storeInfo or its configUrl is null or when creation throws. The store
        /// type is chosen from the provider, not from storeInfo.
        /// </summary>
        private static IGacsStoreCLI? CreateGacsStore(StoreInfo? storeInfo, Dazzle.Model.IProvider provider)
        {
            IGacsStoreCLI? store = null;
            // When storeInfo or its configUrl is null, nothing is created and the log says which
            // of the two was missing.
            if (storeInfo != null && storeInfo.configUrl != null)
            {
                try
                {
                    // Determine GACS store type and create appropriate parameters
                    var gacsStoreType = GacsStoreTypeCLI.GacsStoreTypeWorkspace; // Default to workspace for Account Config
                    var configUrl = new CtxNetworking.CLI.UrlComponentsCLI(storeInfo.configUrl);
                    CtxNetworking.CLI.UrlComponentsCLI? gatewayUrl = null;

                    // Determine store type and set appropriate gateway URL if needed
                    if (AuthHelper.IsOnPremStore(provider))
                    {
                        // The on-prem check is tested before the custom portal type, so it takes
                        // precedence when both would hold.
                        gacsStoreType = GacsStoreTypeCLI.GacsStoreTypeGateway;
                        // The gateway URL is derived from provider.ConfigURL, not
                        // storeInfo.configUrl. A blank result leaves gatewayUrl null, and the
                        // store is still created.
                        string gw = GacsHandler.GetGatewayUrl(provider.ConfigURL);
                        if (!string.IsNullOrWhiteSpace(gw))
                        {
                            gatewayUrl = new CtxNetworking.CLI.UrlComponentsCLI(gw);
                        }
                    }
                    else if (provider is Dazzle.DeliveryServicesClient.CustomPortalProvider)
                    {
                        gacsStoreType = GacsStoreTypeCLI.GacsStoreTypeCloudCustomPortal;
                    }

                    // A null authDomain is passed to the factory as an empty string.
                    var authDomain = storeInfo.authDomain ?? string.Empty;

                    store = GacsStoreFactoryCLI.CreateStore(
                        gacsStoreType,
                        configUrl,
                        gatewayUrl,
                        authDomain
                    );

                    if (store != null)
                    {
                        Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"Successfully created IGacsStoreCLI object for store: {storeInfo.configUrl}, authDomain: {authDomain}");
                    }
                    else
                    {
                        Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                            $"GacsStoreFactoryCLI.CreateStore returned null for store: {storeInfo.configUrl}");
                    }
                }
                catch (Exception ex)
                {
                    Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                        $"Failed to create IGacsStoreCLI object: {ex.Message}", ex);
                    // An exception from URL parsing or from the factory yields null, which both
                    // callers turn into a logged early return.
                    store = null;
                }
            }
            else
            {
                Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    storeInfo == null
                        ? "GACS failed: storeInfo is null"
                        : "GACS failed: missing configUrl in store information");
            }
            return store;
        }

        #endregion

        /// <summary>
        /// Fills the provider's handle when unset, and returns an empty string, never null, when no
        /// handle is found.
        /// </summary>
        public static string GetGacsHandleString(Dazzle.Model.IProvider provider)
        {
            // Example: a provider with no handle whose ServiceRecordId "SR-1" maps to "h1", with
            // an object stored for "h1", gets that object assigned and this returns "h1".
            provider.GacsClientHandle ??= GetGacsHandle(provider);

            // A missing handle object and a handle with a null HandleString both yield the empty
            // string.
            string handle = provider.GacsClientHandle?.HandleString ?? string.Empty;
            if (string.IsNullOrWhiteSpace(handle))
            {
                Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"No GACS handle string found for ServiceRecordId {provider.ServiceRecordId}.");
            }
            else
            {
                Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"Retrieved GACS handle string for ServiceRecordId ({provider.ServiceRecordId}): {handle}.");
            }
            return handle;
        }

        /// <summary>
        /// Resolves in two steps: the record id, falling back to the config URL, gives a handle
        /// string, and that string gives the stored handle object. Returns null when either step
        /// finds nothing, and keys match case-insensitively.
        /// </summary>
        public static IGacsClientHandleCLI? GetGacsHandle(Dazzle.Model.IProvider provider)
        {
            Tracer.GACS.AOLogCriticalInfo($"GetGacsHandle called for ServiceRecordId: {provider.ServiceRecordId}, configUrl: {provider.ConfigURL}.");

            // A blank ServiceRecordId skips this lookup, so no blank key is probed.
            string providerGacsHandle = !string.IsNullOrWhiteSpace(provider.ServiceRecordId) && GacsHandlesDict.TryGetValue(provider.ServiceRecordId, out string? handleForServiceRecord) ? handleForServiceRecord : string.Empty;
            if (string.IsNullOrWhiteSpace(providerGacsHandle))
            {
                // The config URL is tried only when the record id gave nothing. For example, with
                // "SR-2" absent but the config URL stored with "h2", the string becomes "h2".
                providerGacsHandle = !string.IsNullOrWhiteSpace(provider.ConfigURL) && GacsHandlesDict.TryGetValue(provider.ConfigURL, out string? handleForConfigUrl) ? handleForConfigUrl : string.Empty;
            }

            if (string.IsNullOrWhiteSpace(providerGacsHandle))
            {
                Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    "No GACS handle string found.");
            }
            else
            {
                Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"Retrieved GACS handle string: {providerGacsHandle}.");
            }

            // The string must also be in the second table; a string stored by SetGacsHandle before
            // any callback registered its object still gives null.
            IGacsClientHandleCLI? providerGacsHandleObj = !string.IsNullOrWhiteSpace(providerGacsHandle) && GacsHandleStringToGacsHandleObjDict.TryGetValue(providerGacsHandle, out IGacsClientHandleCLI? handleObj) ? handleObj : null;
            if (providerGacsHandleObj == null)
            {
                Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    "No GACS handle object found.");
            }
            else
            {
                Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"Retrieved GACS handle object: {providerGacsHandleObj}.");
            }
            return providerGacsHandleObj;
        }

        /// <summary>
        /// The same two-step lookup, keyed by service record id only, with no config URL fallback
        /// and no change to any provider.
        /// </summary>
        public static IGacsClientHandleCLI? GetGacsHandle(string serviceRecordId)
        {
            Tracer.GACS.AOLogCriticalInfo($"GetGacsHandle called for ServiceRecordId: {serviceRecordId}.");

            string gacsHandle = !string.IsNullOrWhiteSpace(serviceRecordId) && GacsHandlesDict.TryGetValue(serviceRecordId, out string? handleForServiceRecord) ? handleForServiceRecord : string.Empty;

            IGacsClientHandleCLI? gacsHandleObj = !string.IsNullOrWhiteSpace(gacsHandle) && GacsHandleStringToGacsHandleObjDict.TryGetValue(gacsHandle, out IGacsClientHandleCLI? handleObj) ? handleObj : null;
            if (gacsHandleObj == null)
            {
                Dazzle.Log.LogErrorWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"No GACS handle object found for srID ({serviceRecordId}) with handle string: {gacsHandle}.");
            }
            else
            {
                Dazzle.Log.LogInfoWithAOT(Tracer.GACS, Dazzle.Config.SupportabilityGACS,
                    $"Retrieved GACS handle object for srID ({serviceRecordId}) with handle string: {gacsHandle}.");
                Tracer.GACS.AOLogCriticalInfo($"Gacs handle object for srID ({serviceRecordId}) is {gacsHandleObj}.");
            }
            return gacsHandleObj;
        }
    }
}

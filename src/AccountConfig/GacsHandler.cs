/*
 * Keeps each store's Global App Configuration Service discovery endpoints and settings current for
 * the provider collection handed to Register. Discovery runs per store against its config URL and,
 * for on-prem stores, through the current gateway when that gives nothing. Each signed response is
 * saved as a JSON file under LocalApplicationData\Obrotro\Receiver\Storage, named from the URL
 * host and store segment, and the endpoints found are set on the provider. Settings fetches later
 * reload those files, check their signature, and build a pre- or post-authentication request JSON
 * for ConfigUtils.FetchAppConfigV2Settings. Shared state is the provider collection, the discovery
 * files, and registry values for the configured store SRID and the last discovery and fetch times,
 * which gate non-forced runs; Register must run before the fetch and timer methods, since most
 * lookups go through the provider collection.
 */
using AccountConfig.GACS;
using AccountConfigLib;
using Dazzle;
using Dazzle.BaseClassLibrary.Shims;
using Dazzle.Logger;
using Dazzle.Resources;
using BrandingHelper;
using Newtonsoft.Json;
using Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using UtilityDotNet;
using EventManager = Shared.EventManager;

namespace AccountConfig
{
    /// <summary>
    /// New Global App Configuration Service handler API's.
    /// Use new GACS SDK to fetch, update config.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class GacsHandler
    {
        /// <summary>
        /// Shared helper instance. The code here uses it to look up stored StoreInfo by service
        /// record id, including the configured store, to read its GACS store info, and to get the
        /// Windows client device id sent in every request header.
        /// </summary>
        private static readonly CWAHelper galrizoHelper = new CWAHelper();
        /// <summary>
        /// Timer that forces ValidateAndFetchGacsSettings on each tick. StartSettingsTimer creates
        /// it, and KillSettingsTimer stops and disposes it on the Exit and ResetOrUninstall events.
        /// </summary>
        private static Timer? settingsTimer;
        /// <summary>
        /// Timer that forces discovery for every store on each tick. StartDiscoveryTimer leaves a
        /// running instance in place and only builds a new one when this field is null or disabled.
        /// </summary>
        public static Timer? discoveryTimer;
        /// <summary>
        /// Guards Register so that repeated calls do not bind the same event handlers twice.
        /// </summary>
        private static bool _isRegistered = false;
        /// <summary>
        /// The caller's provider collection, kept by reference, so stores added to or removed from
        /// it later are seen here. It stays null until Register gets past its checks, and lookups
        /// written with ?. then find nothing.
        /// </summary>
        private static ObservableCollection<Dazzle.Model.IProvider>? providers;
        /// <summary>
        /// Outcome of one discovery attempt. Both endpoints start as empty strings, so a failed
        /// attempt can still be passed to the provider setters to clear old values. HasEndpoints is
        /// set only by TryDiscoveryForProvider, true when either endpoint is non-blank.
        /// </summary>
        private class GacsDiscoveryResult
        {
            public string PublicEndpoint { get; set; } = string.Empty;
            public string PrivateEndpoint { get; set; } = string.Empty;
            public bool HasEndpoints { get; set; }
        }

        /// <summary>
        /// Determines whether a specific store addition is allowed based on the configured single store type store addition.
        /// </summary>
        /// <param name="storeAdditionAllowType">The allowed status of adding a store (multiple/single).</param>
        /// <param name="storeURL">The configuration URL of the store to be added.</param>
        /// <returns>True if the store addition is allowed; otherwise, false.</returns>
        public static bool IsSingleStoreTypeStoreAdditionAllowed(string storeAdditionAllowType, string storeURL)
        {
            // With no provider list yet, the addition is always allowed. Otherwise it is refused
            // only when the type is "single" in any case and some existing provider has a
            // different ConfigURL and a ServiceRecordId not containing "dummySRID". Example: one
            // store at URL A exists and URL B is added with "single", so the result is false;
            // re-adding URL A, or adding B with "multiple", gives true.
            if (providers != null)
            {
                if (string.Equals(storeAdditionAllowType, "single", StringComparison.OrdinalIgnoreCase) && providers.Where(provider => !string.Equals(provider.ConfigURL, storeURL, StringComparison.OrdinalIgnoreCase) && !provider.ServiceRecordId.Contains("dummySRID")).Count() > 0)
                {
                    return false;
                }

                return true;
            }

            return true;
        }

        /// <summary>
        /// Register for events that are to be handled related to GACS api's
        /// </summary>
        public static void Register(ObservableCollection<Dazzle.Model.IProvider> providerList)
        {
            try
            {
                // Handlers are bound only when authenticated GACS is enabled in config. Otherwise
                // the provider list is not kept either, and every later lookup through it finds
                // nothing.
                if (!Dazzle.Config.IsAuthenticatedGlobalAppConfigServiceEnabled)
                {
                    return;
                }

                if (_isRegistered)
                {
                    return;
                }

                // The flag is raised before any handler is bound. If a bind throws, the exception
                // is logged, and later calls still return at the check above without binding the
                // rest.
                _isRegistered = true;

                // Each handler only forwards the event args. The store addition, login and
                // deletion targets test for their concrete args type and do nothing for any other
                // type.
                EventManager.Register("AddAccountFlowFinished", (s, e) =>
                {
                    FetchSettingsAfterStoreAddition(e);
                });

                EventManager.Register("LoginFinished", (s, e) =>
                {
                    FetchSettingsAfterLogin(e);
                });

                // Both exit and reset or uninstall stop the settings timer only; the discovery
                // timer is not touched by these events.
                EventManager.Register(new List<string> { "Exit", "ResetOrUninstall" }, (s, e) =>
                {
                    KillSettingsTimer();
                });

                EventManager.Register("StoreDeletion", (s, e) =>
                {
                    DeleteConfigJsonFileAndLastUpdatedTime(e);
                });

                // Stored after all bindings. The handlers read this field when they fire, not when
                // they are bound.
                providers = providerList;

                Tracer.GACS.Trace("Gacs handler events bound successfully.");
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error occurred while registering Gacs handler events: {ex}.");
            }
        }

        /// <summary>
        /// Fetch GACS settings on GALRIZO start up
        /// Create and start fetch settings timer
        /// </summary>
        public static void FetchSettingsAndStartTimers(bool forceSync = false)
        {
            try
            {
                // Skipped when authenticated GACS is off or the common GACS library flow is on; no
                // timers are started in either case. A validating fetch runs first and the timers
                // start afterwards, so each timer's first tick comes a full interval after this
                // startup fetch.
                if (!Dazzle.Config.IsAuthenticatedGlobalAppConfigServiceEnabled || Dazzle.Config.IsCommonGacsLibraryFlowEnabled)
                {
                    return;
                }

                // forceSync only matters on the Success branch of ValidateAndFetchGacsSettings;
                // every other discovery status forces a fetch anyway.
                ValidateAndFetchGacsSettings(forceSync);
                StartSettingsTimer();
                StartDiscoveryTimer();
            }
            catch (Exception e)
            {
                Tracer.GACS.Error($"Error occurred while force syncing GACS V2 settings on GALRIZO start: {e}.");
            }
        }

        /// <summary>
        /// Create and start discovery timer
        /// </summary>
        public static void StartDiscoveryTimer()
        {
            try
            {
                // A running timer is kept as is, so calling this again does not stack a second
                // handler. A missing or stopped one is replaced by a new instance with a new
                // handler.
                if (discoveryTimer != null && discoveryTimer.Enabled)
                {
                    return;
                }

                // The interval is read from the registry only when a timer is built, so a changed
                // value takes effect with the next new timer. System.Timers.Timer rejects a zero,
                // negative or too-large interval with an exception, which the catch below logs,
                // and no new timer is started.
                var timerIntervalInMS = GacsRegistryUtility.GetGacsDiscoveryRefreshIntervalInMS();
                discoveryTimer = new Timer(timerIntervalInMS);
                // The timer keeps the interval, so a tick forces the refresh: each refresh stamps
                // its time after its tick, and checking that time would skip every other tick.
                discoveryTimer.Elapsed += (s, e) =>
                {
                    // Elapsed runs on a thread-pool thread, and AutoReset defaults to true, so
                    // this repeats every interval until the timer is stopped.
                    UpdateGACSSettingsEndpointsForAllStores(true);
                };

                discoveryTimer.Start();
                Tracer.GACS.Trace($"Discovery timer started with interval: {timerIntervalInMS} ms.");
            }
            catch (Exception e)
            {
                Tracer.GACS.Error($"Error occurred while creating discovery timer: {e}.");
            }
        }

        /// <summary>
        /// Refreshes one provider in this order: discovery, both endpoints written to the provider,
        /// a possible claim of the configured-store slot, then the discovery timestamp. A null
        /// provider does nothing, which covers null entries in the provider list.
        /// </summary>
        private static void UpdateGACSSettingsEndpoints(Dazzle.Model.IProvider provider)
        {
            if (provider is null)
            {
                return;
            }

            // One fresh GUID serves as both request id and transaction id for this provider. The
            // on-prem gateway retry gets its own request id but keeps this transaction id.
            var id = Guid.NewGuid().ToString();

            var discoveryResult = PerformGacsDiscoveryForProvider(provider, id, id);
            // `*Endpoints` will be null/empty if the discovery call fails
            // New values are set regardless to clear stale endpoints from previous discovery calls.
            Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, 
                $" Updating Global App Configuration Service Settings Endpoints for store with service record Id: {provider.ServiceRecordId}, " +
                $" publicEndpoint: {discoveryResult.PublicEndpoint}, privateEndpoint: {discoveryResult.PrivateEndpoint}");

            provider.SetPublicGACSSettingsEndpoint(discoveryResult.PublicEndpoint);
            provider.SetPrivateGACSSettingsEndpoint(discoveryResult.PrivateEndpoint);

            // if no GACSStoreFound is configured to fetch settings yet. set store SRID as fallback
            // this helps in cases like full logs allowed(non gacs config which was set manually)
            // NOTE doing this after discovery so RIR can continue even if discovery fails
            if (string.IsNullOrWhiteSpace(GacsRegistryUtility.GetGACSConfiguredStoreSRID()) && discoveryResult.HasEndpoints)
            {
                // The first store whose discovery returns an endpoint while the registry slot is
                // blank becomes the configured store. During
                // UpdateGACSSettingsEndpointsForAllStores that is the first such provider in
                // collection order, because later ones then see a non-blank slot.
                GacsRegistryUtility.SetGACSConfiguredStoreSRID(provider.ServiceRecordId);
                Tracer.GACS.Trace($"GACSConfiguredStore was empty, setting it to new store - {provider} with SRID - {provider.ServiceRecordId}");
            }

            // Stamped per provider as well as once after the all-stores loop. The stamp only holds
            // back callers that pass forceSync false; they skip discovery until the interval has
            // passed since the latest stamp.
            GacsRegistryUtility.SetCurrentTimeForGacs("LastGacsDiscoveryRefreshTime");
        }

        /// <summary>
        /// Tries the store's own config URL first and returns at once when that yields an endpoint.
        /// For an on-prem store, a miss is retried through the store's current gateway with a new
        /// request id. A miss includes the direct attempt having disabled the store by policy,
        /// since that also returns an empty result. A null provider or config URL gives an empty
        /// result, so the caller clears both endpoints.
        /// </summary>
        private static GacsDiscoveryResult PerformGacsDiscoveryForProvider(Dazzle.Model.IProvider provider, string id, string transactionId)
        {
            if (provider == null || provider.ConfigURL == null)
            {
                Tracer.GACS.Error("No discovery URL available for store with service record Id: " + provider?.ServiceRecordId + ".");
                return new GacsDiscoveryResult();
            }

            var result = TryDiscoveryForProvider(provider, id, transactionId, true);
            if (result.HasEndpoints)
            {
                return result;
            }

            if (AuthHelper.IsOnPremStore(provider))
            {
                var retryId = Guid.NewGuid().ToString();
                result = TryDiscoveryForProvider(provider, retryId, transactionId, false);
            }

            return result;
        }

        /// <summary>
        /// Attempt GACS discovery for a provider using direct URL or gateway URL
        /// </summary>
        private static GacsDiscoveryResult TryDiscoveryForProvider(Dazzle.Model.IProvider provider, string id, string transactionId, bool useDirectUrl)
        {
            // The result starts empty, and early exits return it untouched. HasEndpoints is
            // assigned only as the last step of the settings branch, so it is false on every
            // failure path, exceptions included.
            var result = new GacsDiscoveryResult();

            try
            {
                string discoveryUrl, configUrl;
                
                if (useDirectUrl)
                {
                    // Direct mode discovers against the store's config URL and also names the
                    // saved response file after that URL.
                    discoveryUrl = provider.ConfigURL;
                    configUrl = provider.ConfigURL;
                }
                else
                {
                    // The native call fills a 260-character buffer with the store's current
                    // gateway URL. An empty buffer means there is no gateway, and this attempt
                    // ends with an empty result.
                    var sb = new StringBuilder(260);
                    AppReceiver.GetCurrentGatewayforStore(provider.ConfigURL, sb);
                    
                    if (string.IsNullOrEmpty(sb?.ToString()))
                    {
                        Tracer.GACS.Error("Could not retrieve gateway URL for store with service record Id: " + provider.ServiceRecordId + ".");
                        return result;
                    }
                    
                    var gatewayUri = new Uri(sb.ToString());
                    discoveryUrl = $"{gatewayUri.Scheme}://{gatewayUri.Host}:{gatewayUri.Port}";
                    configUrl = sb.ToString();
                }

                if (string.IsNullOrWhiteSpace(discoveryUrl))
                {
                    Tracer.GACS.Error("Discovery URL is null or empty for store with service record Id: " + provider.ServiceRecordId + ".");
                    return result;
                }

                var performGacsDiscoveryResponse = AccountConfigController.GetInstance().PerformGACSDiscovery(id, discoveryUrl, transactionId);

                if (performGacsDiscoveryResponse is null)
                {
                    Tracer.GACS.Error("Gacs discovery response is null for store with service record Id: " + provider.ServiceRecordId + ".");
                    return result;
                }

                // Any non-null response is written to disk before its store entries are looked at;
                // WriteGacsDiscoveryResponse itself refuses to write when the address, signature
                // or raw response is blank. Later settings fetches rebuild endpoints from this
                // file, not from the values returned by this method.
                var gacsDiscoveryModel = new GacsDiscoveryModel
                {
                    Address = configUrl,
                    Signature = performGacsDiscoveryResponse.Signature,
                    RawDiscoveryResponse = performGacsDiscoveryResponse.RawDiscoveryResponse,
                };
                WriteGacsDiscoveryResponse(gacsDiscoveryModel, configUrl);

                // Only the first store entry flagged isSelected is used. With none flagged,
                // preferredStore is null, the allow type falls back to "multiple", and no
                // endpoints are returned.
                var preferredStore = performGacsDiscoveryResponse?.StoreUrls?.FirstOrDefault(store => store.isSelected);
                
                SetStoreAdditionAllowType(provider, preferredStore);

                // Endpoints are taken only when the selected store reports "settingsAvailable" in
                // any case. Any other value leaves the result empty even though the response file
                // was already written.
                if (string.Equals(preferredStore?.settingsAvailability, "settingsAvailable", StringComparison.OrdinalIgnoreCase))
                {
                    // A true return means the store was just disabled by policy. The empty result
                    // then clears this store's endpoints in the caller.
                    if (HandleStorePolicyEnforcement(preferredStore, provider, id))
                    {
                        return result; 
                    }

                    // Each URL goes through ConfigUtils.GetWorkspaceGacsSettingsEndPoint, and
                    // either one being non-blank is enough for HasEndpoints.
                    result.PublicEndpoint = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(performGacsDiscoveryResponse?.GacsSettingsEndpoints?.publicEndPoint?.url);
                    result.PrivateEndpoint = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(performGacsDiscoveryResponse?.GacsSettingsEndpoints?.privateEndPoint?.url);
                    result.HasEndpoints = !string.IsNullOrWhiteSpace(result.PublicEndpoint) || !string.IsNullOrWhiteSpace(result.PrivateEndpoint);
                }
            }
            catch (Exception e)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while performing GACS discovery for store with service record Id: {provider.ServiceRecordId}", e);
            }

            return result;
        }

        /// <summary>
        /// Set store addition allow type based on preferred store settings
        /// </summary>
        private static void SetStoreAdditionAllowType(Dazzle.Model.IProvider provider, AddressDiscoveredStore? preferredStore)
        {
            // Runs on every non-null response, whether or not settings are available, so each
            // discovery refreshes the provider's allow type. The value is passed on as sent,
            // without checking that it is "single" or "multiple".
            if (preferredStore != null)
            {
                provider.SetStoreAdditionAllowType(preferredStore?.gacsStoreAllowType);
            }
            else
            {
                provider.SetStoreAdditionAllowType("multiple");
            }
        }

        /// <summary>
        /// Handle store policy enforcement for single store type
        /// </summary>
        private static bool HandleStorePolicyEnforcement(AddressDiscoveredStore preferredStore, Dazzle.Model.IProvider provider, string id)
        {
            // Matches "single" and "multiple" case-sensitively. "single" with more than one
            // provider, this one included, disables this store and returns true. "single" with a
            // lone provider, or any other value, returns false.
            if (preferredStore?.gacsStoreAllowType == "single")
            {
                if (providers?.Count > 1)
                {
                    // MessageBox.Show blocks the calling thread until the box is closed, so the
                    // disable call after it waits for the user.
                    MessageBox.Show(CommonResource.StoreDisabledDueToGACS, BrandingHelper.BrandingHelper.BrandName, MessageBoxButton.OK, MessageBoxImage.Error);
                    AccountConfigController.GetInstance().DisableStoreByGACS(id, provider.ServiceRecordId, preferredStore?.gacsStoreAllowType);
                    Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"As per your system administrator configured policy, one or more of your stores have been disabled.");
                    Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Found a store with allow store addition configuration as single when multiple stores are present, disabling the store.");
                    return true;
                }
            }
            else if (preferredStore?.gacsStoreAllowType == "multiple" && provider.GetDisabledByGACS())
            {
                // A store that the policy disabled earlier is re-enabled once its selected store
                // reports "multiple". The method still returns false, so endpoints are read for
                // the store in the same pass.
                AccountConfigController.GetInstance().EnableStoreByGACS(id, provider.ServiceRecordId, preferredStore?.gacsStoreAllowType);
            }

            return false;
        }

        /// <summary>
        /// Update gacs endpoints based on discovery response for each store
        /// </summary>
        /// <param name="forceSync">If set to true, perform discovery irrespective of last refresh time.</param>
        public static void UpdateGACSSettingsEndpointsForAllStores(bool forceSync = false)
        {
            try
            {
                if (!Dazzle.Config.IsAuthenticatedGlobalAppConfigServiceEnabled)
                {
                    return;
                }

                var currentTime = DateTime.Now;
                var lastGacsDiscoveryRefreshTime = GacsRegistryUtility.GetLastUpdatedTime("LastGacsDiscoveryRefreshTime");
                var gacsDiscoveryRefreshInterval = GacsRegistryUtility.GetGacsDiscoveryRefreshIntervalInMS();

                // Example: with a one-hour interval of 3,600,000 ms and a last refresh 20 minutes
                // ago, elapsed is 1,200,000 ms, so a non-forced call returns below. A forced call,
                // as from the discovery timer, goes ahead.
                var elapsedTimeInMS = (currentTime - lastGacsDiscoveryRefreshTime).TotalMilliseconds;

                Tracer.GACS.Trace($"Force sync Gacs discovery endpoints: {forceSync}, current time: {currentTime}, last GACS discovery refresh time: {lastGacsDiscoveryRefreshTime}, elapsed time: {elapsedTimeInMS / 1000d} seconds.");
                if (!forceSync && elapsedTimeInMS < gacsDiscoveryRefreshInterval)
                {
                    Tracer.GACS.Trace("Avoid doing GACS discovery refresh now as elapsed time is less than periodic discovery refresh time.");
                    return;
                }

                // The SRID is read once, here. The loop below skips the store with this SRID even
                // if UpdateGACSSettingsEndpoints assigns a new configured store during this pass.
                var gacsStoreSRID = GacsRegistryUtility.GetGACSConfiguredStoreSRID();
                var configuredGACSStore = providers?.FirstOrDefault(p=> p.ServiceRecordId == gacsStoreSRID);

                Tracer.GACS.Trace("GACS Configured store srId: " + configuredGACSStore?.ServiceRecordId + " for fetching GACS discovery end points.");

                // update discovery endpoints for configured store first
                if (configuredGACSStore != null)
                {
                    UpdateGACSSettingsEndpoints(configuredGACSStore);
                }

                // update discovery endpoints for other stores
                foreach (var provider in providers)
                {
                    // When no store is configured, no provider matches the blank SRID, so every
                    // provider is refreshed here, and the first one with endpoints claims the
                    // configured slot. Null entries reach UpdateGACSSettingsEndpoints, which
                    // returns at once for them.
                    if (provider?.ServiceRecordId != gacsStoreSRID)
                    {
                        UpdateGACSSettingsEndpoints(provider);
                    }
                }

                GacsRegistryUtility.SetCurrentTimeForGacs("LastGacsDiscoveryRefreshTime");
            }
            catch (Exception e)
            {
                Tracer.GACS.Error($"Error occurred while fetching GACS settings endpoints for all stores: {e}.");
            }
        }

        /// <summary>
        /// Start new fetch gacs settings if the store added is already configured with gacs
        /// </summary>
        private static void FetchSettingsAfterStoreAddition(EventArgs e)
        {
            // If no usable configured store exists, the added store may become it. For an on-prem
            // store with no endpoints yet and the common library flow off, a gateway-only
            // discovery runs first and its endpoints are saved on the provider. The store is then
            // made the configured one if it has any endpoint or the event carries a client handle.
            // Settings are fetched only when the added store is the configured one after that.
            try
            {
                Tracer.GACS.Trace($"Store is added, fetch gacs settings now.");
                // One transaction id covers both the gateway discovery and the legacy fetch for
                // this event. The discovery call gets its own request id.
                var transactionId = Guid.NewGuid().ToString();
                
                if (e is AddAccountFlowFinishedEventArgs addAccountEvent)
                {
                    var gacsConfiguredSRID = GacsRegistryUtility.GetGACSConfiguredStoreSRID();
                    var gacsConfiguredProvider = providers?.FirstOrDefault(provider => provider.ServiceRecordId == gacsConfiguredSRID);

                    Tracer.GACS.Trace($"Value of gacsConfiguredSRID: {gacsConfiguredSRID} and gacsConfiguredProvider: {gacsConfiguredProvider}");
                    // Counts as unconfigured when the registry holds no SRID, or when no provider
                    // in the list has it, for example after the configured store is gone.
                    if (gacsConfiguredSRID == null || gacsConfiguredProvider == null)
                    {
                        var storeProvider = providers?.FirstOrDefault(p => p.ServiceRecordId == addAccountEvent.serviceRecordId);
                        if (storeProvider != null)
                        {
                            var publicEndpoint = storeProvider.GetPublicGACSSettingsEndpoint();
                            var privateEndpoint = storeProvider.GetPrivateGACSSettingsEndpoint();
                            Tracer.GACS.Trace($"Public GACS settings endpoint: {publicEndpoint}, private GACS settings endpoint: {privateEndpoint}");

                            // no GACS settings available for store, return.
                            if (string.IsNullOrWhiteSpace(publicEndpoint) && string.IsNullOrWhiteSpace(privateEndpoint) && AuthHelper.IsOnPremStore(storeProvider) && !Config.IsCommonGacsLibraryFlowEnabled)
                            {
                                // This path goes straight to the gateway by passing false for
                                // useDirectUrl, so the response file is named after the gateway
                                // URL. The endpoints found, or empty strings, then overwrite the
                                // provider's.
                                var discoveryResult = TryDiscoveryForProvider(storeProvider, Guid.NewGuid().ToString(), transactionId, false);
                                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS,
                                    $" Performing Global App Configuration Service Discovery for Gateway after adding store in Workspace App (service record Id: {addAccountEvent.serviceRecordId}), " + 
                                    $" publicEndpoint: {discoveryResult.PublicEndpoint}, privateEndpoint: {discoveryResult.PrivateEndpoint}");

                                storeProvider.SetPublicGACSSettingsEndpoint(discoveryResult.PublicEndpoint);
                                storeProvider.SetPrivateGACSSettingsEndpoint(discoveryResult.PrivateEndpoint);

                                publicEndpoint = discoveryResult.PublicEndpoint;
                                privateEndpoint = discoveryResult.PrivateEndpoint;
                            }

                            // A client handle alone is enough to claim the slot, even when
                            // discovery found no endpoints for the store.
                            if (!string.IsNullOrWhiteSpace(publicEndpoint) || !string.IsNullOrWhiteSpace(privateEndpoint) || !string.IsNullOrWhiteSpace(addAccountEvent.gacsClientHandle))
                            {
                                GacsRegistryUtility.SetGACSConfiguredStoreSRID(addAccountEvent.serviceRecordId);
                            }
                        }
                    }

                    // Read again from the registry because the branch above may have just written
                    // the SRID. When the lookup returns null, the comparison below is false and
                    // nothing is fetched.
                    var gacsConfiguredStore = galrizoHelper.GetStoreInfoForServiceRecordId(GacsRegistryUtility.GetGACSConfiguredStoreSRID());
                    Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Fetch GACS settings after adding store (service record Id: {addAccountEvent.serviceRecordId}), " + 
                        $"gacs store srId: {gacsConfiguredStore?.serviceRecordId}.");
                    // The match ignores case. Adding any store other than the configured one
                    // fetches nothing here.
                    if (addAccountEvent.serviceRecordId.Equals(gacsConfiguredStore?.serviceRecordId, StringComparison.OrdinalIgnoreCase))
                    {
                        // Use new GACS clientHandle-based API if enabled and available
                        if (Config.IsCommonGacsLibraryFlowEnabled && 
                            !string.IsNullOrWhiteSpace(addAccountEvent.gacsClientHandle))
                        {
                            Tracer.GACS.Trace($"Using new GACS AsyncFetchPublicDocument API with clientHandle: {addAccountEvent.gacsClientHandle}");
                            
                            var gacsProvider = providers?.FirstOrDefault(p => p.ServiceRecordId == addAccountEvent.serviceRecordId);

                            if (gacsProvider == null)
                            {
                                Tracer.GACS.Trace($"Store with srId ({addAccountEvent.serviceRecordId}) does not have GACS.");
                                return;
                            }

                            GacsApiManager.TryFetchPublicDocumentWithGacsClient(
                                addAccountEvent.gacsClientHandle,
                                gacsConfiguredStore, gacsProvider, waitForCompletion: true);
                        }
                        else
                        {
                            Tracer.GACS.Trace("Using legacy GACS settings fetch method.");
                            // The legacy path always builds a pre-authentication request, whatever
                            // the store's requiresClientAuthentication value, and stamps the fetch
                            // time afterwards.
                            FetchSettingsUsingLegacyMethod(gacsConfiguredStore, transactionId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while fetching Global App Configuration Service settings after store addition", ex);
            }
        }

        /// <summary>
        /// Fills the passed StoreInfo's endpoints from a saved discovery file and reports whether
        /// any endpoint was found. Paths from the config URL are tried before paths from the
        /// current gateway URL, and within each URL the name from ExtractFileNameFromUrl comes
        /// before the host-store name. The first file that passes the signature checks and yields
        /// an endpoint ends the search. A missing, unsigned or endpoint-less file moves the search
        /// on to the next candidate.
        /// </summary>
        private static bool ConsiderGacsEndpointsFromDiscoveryFile(StoreInfo gacsStoreInfo)
        {
            bool isGacsEndpointsConfigured = false;
            try
            {
                // The store must still be in the provider list, because the URLs and store name
                // used to find its files come from the provider, not from the StoreInfo.
                var provider = providers?.FirstOrDefault(p => p.ServiceRecordId == gacsStoreInfo.serviceRecordId);

                if (provider == null)
                {
                    Tracer.GACS.Trace($"Store with srId ({gacsStoreInfo.serviceRecordId}) does not exist or is not GACS configured.");
                    return false;
                }
                // GetGatewayUrl gives an empty string when there is no gateway and null when its
                // call throws. The blank check below skips both.
                var urlsToCheck = new[] { provider.ConfigURL, GetGatewayUrl(provider.ConfigURL) };

                foreach (var url in urlsToCheck)
                {
                    if (string.IsNullOrWhiteSpace(url))
                        continue;

                    var possiblePaths = GetAllPossibleDiscoveryFilePaths(url, provider.StoreName);

                    foreach (var discoveryFilePath in possiblePaths)
                    {
                        if (string.IsNullOrWhiteSpace(discoveryFilePath) || !File.Exists(discoveryFilePath))
                        {
                            Tracer.GACS.Trace($"Discovery json file not found at path: {discoveryFilePath}.");
                            continue;
                        }

                        Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Found discovery file at: {discoveryFilePath}");

                        // Process the discovery file
                        if (ProcessDiscoveryFile(discoveryFilePath, gacsStoreInfo))
                        {
                            isGacsEndpointsConfigured = true;
                            break;
                        }
                    }

                    if (isGacsEndpointsConfigured)
                        break;
                }
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error occurred while reading GACS endpoints from discovery json file: {ex}.");
            }

            return isGacsEndpointsConfigured;
        }

        private static List<string> GetAllPossibleDiscoveryFilePaths(string url, string? storeName)
        {
            var possiblePaths = new List<string>();
            
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                    return possiblePaths;

                // Priority 1: Try simple hostname-based file first
                string simplePath = GetGacsDiscoveryJsonFilePath(url, storeName);
                if (!string.IsNullOrWhiteSpace(simplePath))
                {
                    possiblePaths.Add(simplePath);
                }

                // Priority 2: Try hostname-storeName file (only for non-gateway URLs)
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(storeName))
                {
                    var hostname = uri.Host;
                    var absolutePath = uri.AbsolutePath;
                    var query = uri.Query;

                    // Gateway-style URLs already encode the store through the "/Obrotro/" path or
                    // the query. Adding the store name a second time would produce a name that no
                    // writer ever creates.
                    var isGatewayUrl = !string.IsNullOrWhiteSpace(absolutePath) && absolutePath.Contains("/Obrotro/", StringComparison.OrdinalIgnoreCase);
                    // Uri.Query is either empty or begins with "?", so any URL with a query string
                    // counts here and gets no host-store candidate.
                    var hasGatewayQuery = !string.IsNullOrWhiteSpace(query) && query.CustomStartsWith("?", StringComparison.Ordinal);

                    if (!isGatewayUrl && !hasGatewayQuery)
                    {
                        var hostnameStorePath = GetFullyQualifiedPath(hostname + "-" + storeName);
                        if (!string.IsNullOrWhiteSpace(hostnameStorePath) && 
                            !possiblePaths.Contains(hostnameStorePath))
                        {
                            possiblePaths.Add(hostnameStorePath);
                        }
                    }
                }

                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Generated {possiblePaths.Count} possible file paths for URL: {url}");
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error generating possible file paths for URL {url}: {ex}");
            }

            return possiblePaths;
        }

        /// <summary>
        /// Runs the same checks as GetGacsDiscoveryStatus, in the same order: valid JSON, non-blank
        /// signature and raw response, then a certificate-chain and payload check. On success it
        /// writes the endpoints into gacsStoreInfo. Unlike the status check, a private endpoint
        /// alone is enough here. Any exception, including an unreadable file, gives false.
        /// </summary>
        private static bool ProcessDiscoveryFile(string discoveryFilePath, StoreInfo gacsStoreInfo)
        {
            try
            {
                var discoveryJsonContents = File.ReadAllText(discoveryFilePath);
                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS,"Discovery file contents: " + discoveryJsonContents);
                var gacsDiscoveryModel = JsonConvert.DeserializeObject<GacsDiscoveryModel>(discoveryJsonContents);

                if (gacsDiscoveryModel == null)
                {
                    Tracer.GACS.Error($"Discovery file content is not a valid json: {discoveryJsonContents}.");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(gacsDiscoveryModel.Signature))
                {
                    Tracer.GACS.Error($"Signature not found in discovery json: {discoveryJsonContents}.");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(gacsDiscoveryModel.RawDiscoveryResponse))
                {
                    Tracer.GACS.Error($"Raw discovery response not found in discovery json: {discoveryJsonContents}.");
                    return false;
                }

                // The signature and raw response go to the validator as one JSON object, and only
                // payload.isValid is read from its reply. Endpoints are read only after this
                // passes, from the same raw string that was checked.
                var validateSignatureResponse = AccountConfigCommon.ValidateCertChainAndPayload(JsonConvert.SerializeObject(new ValidateCertChainAndPayloadParams { signature = gacsDiscoveryModel.Signature, payload = gacsDiscoveryModel.RawDiscoveryResponse }));
                if (!validateSignatureResponse.payload.isValid)
                {
                    Tracer.GACS.Error($"Signature validation failed for discovery json contents: {discoveryJsonContents}.");
                    return false;
                }

                var discoveryResponse = JsonConvert.DeserializeObject<DiscoveryResponseModel>(gacsDiscoveryModel.RawDiscoveryResponse);
                if (discoveryResponse == null)
                {
                    Tracer.GACS.Error($"Gacs setting endpoints content is not a valid json: {discoveryJsonContents}.");
                    return false;
                }

                // Each URL comes from the first list entry named "public" or "private" in any
                // case; entries with other names are ignored.
                var gacsStorePublicEndpoint = discoveryResponse.Workspace?.GacsSettingsEndpointsList?.FirstOrDefault(gsel=> "public".Equals(gsel?.Name, StringComparison.OrdinalIgnoreCase))?.Url;
                var gacsStorePrivateEndpoint = discoveryResponse.Workspace?.GacsSettingsEndpointsList?.FirstOrDefault(gsel=> "private".Equals(gsel?.Name, StringComparison.OrdinalIgnoreCase))?.Url;

                bool hasValidEndpoints = false;

                // Each endpoint is written only when present, so an endpoint missing from the file
                // leaves whatever value gacsStoreInfo already had. Example: a file with only a
                // private URL sets PrivateGACSEndpoint, keeps the old PublicGACSEndpoint and
                // returns true.
                if (!string.IsNullOrWhiteSpace(gacsStorePublicEndpoint))
                {
                    gacsStoreInfo.PublicGACSEndpoint = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(gacsStorePublicEndpoint);
                    Tracer.GACS.Trace($"Gacs public endpoint from discovery file: {gacsStoreInfo.PublicGACSEndpoint}.");
                    hasValidEndpoints = true;
                }

                if (!string.IsNullOrWhiteSpace(gacsStorePrivateEndpoint))
                {
                    gacsStoreInfo.PrivateGACSEndpoint = ConfigUtils.GetWorkspaceGacsSettingsEndPoint(gacsStorePrivateEndpoint);
                    Tracer.GACS.Trace($"Gacs private endpoint from discovery file: {gacsStoreInfo.PrivateGACSEndpoint}.");
                    hasValidEndpoints = true;
                }

                return hasValidEndpoints;
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error processing discovery file {discoveryFilePath}: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Start new fetch gacs settings if gacs configured store is logged in
        /// </summary>
        private static void FetchSettingsAfterLogin(EventArgs e)
        {
            // Acts only when the store that just logged in is the configured store and that store
            // requires client authentication, meaning "True" in any case. Other logins, and a
            // configured store that does not require authentication, fetch nothing here.
            try
            {
                Tracer.GACS.Trace("Login is successful, fetch gacs settings now.");

                if (e is LoginFinishedEventArgs loginEvent)
                {
                    var gacsConfiguredStore = galrizoHelper.GetStoreInfoForServiceRecordId(GacsRegistryUtility.GetGACSConfiguredStoreSRID());

                    // Without configured store info there is nothing to match the login against,
                    // so the event is logged as an error and ends.
                    if (gacsConfiguredStore == null)
                    {
                        Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Store with Global App Configuration Service settings is not found.");
                        return;
                    }

                    Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $" Fetch Global App Configuration Service settings after login to Store in Workspace (srId: {loginEvent.loginInfo.serviceRecordId}), " +
                        $"gacs store srId: {gacsConfiguredStore?.serviceRecordId}, requireClientAuth: {gacsConfiguredStore.requiresClientAuthentication}.");

                    // gacs configured store is logged in and requires client authentication
                    if (loginEvent.loginInfo.serviceRecordId.Equals(gacsConfiguredStore.serviceRecordId, StringComparison.OrdinalIgnoreCase) && 
                        bool.TrueString.Equals(gacsConfiguredStore.requiresClientAuthentication, StringComparison.OrdinalIgnoreCase))
                    {
                        // Forced, so a Success status fetches at once rather than waiting out the
                        // fetch interval. The fetch time is stamped again here after that call
                        // returns.
                        ValidateAndFetchGacsSettings(true);
                        GacsRegistryUtility.SetCurrentTimeForGacs("LastGacsSettingsFetchTime");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Error occurred while fetching Global App Configuration Service settings after login to Store", ex);
            }
        }

        /// <summary>
        /// Start fetch gacs settings corresponding to gacs configured store sr id
        /// </summary>
        /// <param name="forceSync">If set to true, perform discovery irrespective of last refresh time.</param>
        public static void FetchSettings(bool forceSync = false)
        {
            // Fetches settings for the configured store, choosing the pre- or post-authentication
            // request from its requiresClientAuthentication value. After the first fetch the store
            // info is read again. If that value changed, for example from "False" to "True", a
            // second fetch runs with the new info. The timestamp and the flag re-initialisation
            // happen only when the run gets that far.
            try
            {
                if (!Dazzle.Config.IsAuthenticatedGlobalAppConfigServiceEnabled)
                {
                    return;
                }

                // This one id is the transaction id for both fetches of the run.
                var id = Guid.NewGuid().ToString();
                var currentTime = DateTime.Now;
                var lastGacsSettingsFetchTime = GacsRegistryUtility.GetLastUpdatedTime("LastGacsSettingsFetchTime");
                var gacsSettingsFetchInterval = GacsRegistryUtility.GetGacsSettingsFetchIntervalInMS();
                // Example: with a fetch interval of 21,600,000 ms (six hours) and the last fetch
                // seven hours ago, elapsed is 25,200,000 ms, so even a non-forced call fetches. A
                // last fetch five hours ago makes a non-forced call return below.
                var elapsedTimeInMS = (currentTime - lastGacsSettingsFetchTime).TotalMilliseconds;

                Tracer.GACS.Trace($"Force sync Gacs settings: {forceSync}, current time: {currentTime}, last GACS settings fetch time: {lastGacsSettingsFetchTime}, elapsed time: {elapsedTimeInMS / 1000d} seconds.");
                // skip fetching for min settings fetch interval...
                if (!forceSync && elapsedTimeInMS < gacsSettingsFetchInterval)
                {
                    Tracer.GACS.Trace("Avoid fetching GACS settings now as elapsed time is less than periodic fetch time.");
                    return;
                }

                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $" Force syncing Global App Configuration Service settings: {forceSync}, current time: {currentTime}, last app config service settings fetch time: {lastGacsSettingsFetchTime}, elapsed time: {elapsedTimeInMS / 1000d} seconds.");

                var gacsStoreInfo = galrizoHelper.GetStoreInfoForServiceRecordId(GacsRegistryUtility.GetGACSConfiguredStoreSRID());

                if (gacsStoreInfo == null)
                {
                    Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "No Store with Global App Configuration Service settings found");
                    return;
                }

                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $" Fetching Global App Configuration Service settings for the store srId: {gacsStoreInfo.serviceRecordId}, configUrl: {gacsStoreInfo.configUrl} and login required: {gacsStoreInfo.requiresClientAuthentication}");
                // A store info without a service record id stops here with no fetch and no new
                // timestamp, so the next non-forced call is not held back by the interval.
                if (gacsStoreInfo.serviceRecordId is null)
                {
                    return;
                }

                // A null flag reads as an empty string on both sides, so null and "" count as
                // unchanged; the comparison also ignores case.
                var storeLoginReqInitially = gacsStoreInfo.requiresClientAuthentication ?? string.Empty;

                FetchSettingsBasedOnRequireAuthFlag(gacsStoreInfo, id);

                // get configured store info again as login type may have changed
                gacsStoreInfo = galrizoHelper.GetStoreInfoForServiceRecordId(GacsRegistryUtility.GetGACSConfiguredStoreSRID());

                if (gacsStoreInfo is null)
                {
                    Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Global App Configuration Service settings not configured for any store");
                    return;
                }

                var storeLoginReqAfterFetch = gacsStoreInfo.requiresClientAuthentication ?? string.Empty;

                if (!storeLoginReqInitially.Equals(storeLoginReqAfterFetch, StringComparison.OrdinalIgnoreCase))
                {
                    // if fetch settings is adding new settings for previously unauthenticated store, [force fetch] before starting timers
                    FetchSettingsBasedOnRequireAuthFlag(gacsStoreInfo, id);
                }

                // Stamped after both fetches. The fetch helpers catch their own errors, so a fetch
                // that failed inside them is stamped too.
                GacsRegistryUtility.SetCurrentTimeForGacs("LastGacsSettingsFetchTime");

                Dazzle.Config.ReInitAppConfigFlags();
            }
            catch (Exception e)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Error occurred while fetching Global App Configuration Service settings", e);
            }
        }

        /// <summary>
        /// After reading settings,gacs store info, make a galrizo api call to fech gacs settings
        /// </summary>
        private static void FetchSettingsBasedOnRequireAuthFlag(StoreInfo gacsStoreInfo, string transactionId)
        {
            try
            {
                // Only the string "True" in any case selects the authenticated request. "False",
                // null or any other value gives the pre-authentication request.
                if (bool.TrueString.Equals(gacsStoreInfo.requiresClientAuthentication, StringComparison.OrdinalIgnoreCase))
                {
                    FetchV2PostAuthSettings(gacsStoreInfo, transactionId);
                }
                else
                {
                    FetchV2PreAuthSettings(gacsStoreInfo, transactionId);
                }
            }
            catch (Exception e)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Error occured while fetching Global App Configuration Service settings based on Client Authentication", e);
            }
        }

        /// <summary>
        /// Returns the store's current gateway from the same native call that discovery uses. The
        /// result is an empty string when the buffer stays empty and null only when the call
        /// throws; it is logged either way.
        /// </summary>
        internal static string? GetGatewayUrl(string configUrl)
        {
            try
            {
                var sb = new StringBuilder(260);
                AppReceiver.GetCurrentGatewayforStore(configUrl, sb);
                var gatewayUrl = sb.ToString();
                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Gateway URL for configUrl {configUrl}: {gatewayUrl}");
                return gatewayUrl;
            }
            catch (Exception e)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while getting gateway URL for configUrl {configUrl}", e);
                return null;
            }
        }

        /// <summary>
        /// Call GALRIZO API to fetch request with secondary token
        /// </summary>
        private static void FetchV2PostAuthSettings(StoreInfo gacsStoreInfo, string transactionId)
        {
            try
            {
                // The provider, and from it the user SID, is found through the helper's GACS store
                // info, not through gacsStoreInfo. When no provider matches, the SID sent is an
                // empty string.
                var storeProvider = providers.FirstOrDefault(p => p.ServiceRecordId == galrizoHelper.GetGacsStoreInfo()?.serviceRecordId);
                var userSid = storeProvider?.GetUserInfo()?.UserSID ?? string.Empty;

                var loginInfo = new LoginInfo()
                {
                    configUrl = gacsStoreInfo.configUrl,
                    authDomain = gacsStoreInfo.authDomain,
                    privateGacsEndPoint = gacsStoreInfo.PrivateGACSEndpoint,                    
                    userSid = userSid,
                    serviceRecordId = gacsStoreInfo.serviceRecordId
                };

                // Get secondary token
                bool isCloud = bool.TrueString.Equals(gacsStoreInfo.cloudAccount, StringComparison.OrdinalIgnoreCase);
                // new Uri throws on a malformed config URL. That ends this method in its catch
                // before any token is requested.
                Tracer.GACS.Trace($"Is cloud store ({new Uri(gacsStoreInfo.configUrl).Host}): {isCloud}.");
                // Cloud stores, with "True" in cloudAccount in any case, and on-prem stores get
                // the secondary token through different AuthHelper calls, both given the whole
                // provider list.
                string secondaryToken = isCloud
                    ? AuthHelper.GetSecondaryTokenForCloud(providers, loginInfo, transactionId)
                    : AuthHelper.GetSecondaryTokenForOnPremUsingGacsEndpoint(providers, loginInfo, transactionId);
                
                // With no token, nothing is fetched and nothing is logged here, so a silent return
                // means the token request gave back a blank value.
                if (!string.IsNullOrWhiteSpace(secondaryToken))
                {
                    var storeInfoJson = GetStoreInfoJsonForPostAuthCall(secondaryToken, gacsStoreInfo, transactionId);
                    ConfigUtils.FetchAppConfigV2Settings(storeInfoJson);
                }
            }
            catch (Exception e)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Error occured while fetching Global App Configuration Service post authentication settings", e);
            }
        }

        /// <summary>
        /// Call GALRIZO API to fetch request without secondary token
        /// </summary>
        private static void FetchV2PreAuthSettings(StoreInfo gacsStoreInfo, string transactionId)
        {
            // There is no try block here; exceptions go to the catch in
            // FetchSettingsBasedOnRequireAuthFlag. An empty JSON string from the builder is passed
            // on to FetchAppConfigV2Settings as it is.
            var storeInfoJson = GetStoreInfoJsonForPreAuthCall(gacsStoreInfo, transactionId);
            ConfigUtils.FetchAppConfigV2Settings(storeInfoJson);
        }

        /// <summary>
        /// Fetch V2 store settings for the pre-authenticated on-premises urls.
        /// </summary>
        public static void FetchV2PreAuthSettingsForOnPremUrl(string address, string publicGACSEndpoint, bool isStoreFront)
        {
            // Fetches pre-authentication settings for an address before any store is configured.
            // Only the given public endpoint and an encoded client URL are sent; the private
            // endpoint, store id and config URL go as empty strings. It returns at once when the
            // registry names a configured store that the helper can find.
            if (!Dazzle.Config.IsAuthenticatedGlobalAppConfigServiceEnabled)
            {
                return;
            }

            var id = Guid.NewGuid().ToString();

            // Read configured gacs store info
            var gacsStoreSRID = galrizoHelper.GetStoreInfoForServiceRecordId(GacsRegistryUtility.GetGACSConfiguredStoreSRID())?.serviceRecordId;
            if (gacsStoreSRID != null)
            {
                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Skipping fetching Global App Configuration Service settings for gateway: ${address} as Global App Configuration Settings configured store information found in registry.");
                return;
            }

            ClientUrl clientUrl;
            // A gateway address is first passed through AuthHelper.GetConfigUrl(address, true) and
            // sent as gatewayURL. A StoreFront address is sent unchanged as storefrontURL.
            if (!isStoreFront)
            {
                clientUrl = new ClientUrl()
                {
                    gatewayURL = AuthHelper.GetConfigUrl(address, true)
                };
            }
            else
            {
                clientUrl = new ClientUrl()
                {
                    storefrontURL = address
                };
            }

            // Properties left at their default value are omitted when the client URL object is
            // serialised. The resulting JSON is UTF-8 encoded and Base64'd into the client URL
            // header.
            JsonSerializerSettings settings = new JsonSerializerSettings { DefaultValueHandling = DefaultValueHandling.Ignore };
            if (clientUrl == null)
            {
                SentryCrashReportingHelper.SentryCrashReporting.AddBreadCrumb("Error occurred while fetching pre auth GACS settings: ObrotroClientUrl is null", "SelfService", SentryCrashReportingHelper.SentryCrashReporting.BreadcrumbLevel.Info);
                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while fetching pre auth GACS settings: ObrotroClientUrl is null.");
                return;
            }
            var encodedClientUrlString = Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(clientUrl, settings)));
            var storeInfoJson = JsonConvert.SerializeObject(new StoreInformation
            {
                PublicGACSEndpoint = publicGACSEndpoint,
                PrivateGACSEndpoint = "",
                StoreId = "",
                ConfigUrl = "",
                AuthCall = false,
                GacsHeaders = new GacsHeaders
                {
                    ObrotroClientUrl = encodedClientUrlString,
                    ObrotroClientDeviceId = galrizoHelper.GetClientIdForWindows(),
                    ObrotroTransactionId = id
                }
            });

            ConfigUtils.FetchAppConfigV2Settings(storeInfoJson);
        }

        /// <summary>
        /// Get json string to be passed for pre auth GACS settings
        /// </summary>
        private static string GetStoreInfoJsonForPreAuthCall(StoreInfo gacsStoreInfo, string transactionId)
        {
            // Returns an empty string on every failure: no usable discovery file, no matching
            // provider, a blank encoded client URL, or any exception. The discovery file check
            // must come first, because it loads the endpoints into gacsStoreInfo that the JSON
            // then carries.
            string storeInfoJson = string.Empty;

            try
            {
                if (!ConsiderGacsEndpointsFromDiscoveryFile(gacsStoreInfo))
                {
                    return storeInfoJson;
                }

                var storeProvider = providers.FirstOrDefault(p => p.ServiceRecordId == gacsStoreInfo.serviceRecordId);

                // The config URL sent is the stored URL passed through AuthHelper.GetConfigUrl
                // with true, the same transform used to build the site key checked after a 404
                // discovery response.
                var configUrl = AuthHelper.GetConfigUrl(gacsStoreInfo.configUrl, true);
                Tracer.GACS.Trace($"Gacs store SRID from provider: {storeProvider.ServiceRecordId}, from registry: {gacsStoreInfo.serviceRecordId}");
                if (storeProvider == null)
                {
                    return storeInfoJson;
                }

                // The auth domain header is filled only for cloud accounts; on-prem stores send an
                // empty string.
                var authDomain = storeProvider.IsCloudAccount() is true ? gacsStoreInfo.authDomain : string.Empty;
                var storeInfo = new StoreInformation
                {
                    PublicGACSEndpoint = gacsStoreInfo.PublicGACSEndpoint,
                    PrivateGACSEndpoint = gacsStoreInfo.PrivateGACSEndpoint,
                    StoreId = gacsStoreInfo.StoreId,
                    ConfigUrl = configUrl,
                    AuthCall = false,
                    GacsHeaders = new GacsHeaders
                    {
                        ObrotroAuthdomain = authDomain,
                        ObrotroClientUrl = AuthHelper.GetEncodedClientUrl(storeProvider),
                        ObrotroClientDeviceId = galrizoHelper.GetClientIdForWindows(),
                        ObrotroTransactionId = transactionId
                    }
                };

                // A blank client URL stops the request here with a breadcrumb and an info log,
                // instead of sending headers without it.
                if (string.IsNullOrWhiteSpace(storeInfo.GacsHeaders.ObrotroClientUrl))
                {
                    SentryCrashReportingHelper.SentryCrashReporting.AddBreadCrumb("Error occurred while getting encoded Client Url for GACS settings: ObrotroClientUrl is null/empty", "SelfService", SentryCrashReportingHelper.SentryCrashReporting.BreadcrumbLevel.Info);
                    Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while getting encoded Client Url for GACS settings: ObrotroClientUrl is null/empty.");
                    return storeInfoJson;
                }

                storeInfoJson = JsonConvert.SerializeObject(storeInfo);
            }
            catch (Exception e)
            {
                Tracer.GACS.Error($"Error occurred while preparing store info json for pre auth GACS settings: {e}.");
            }

            // The pre-authentication JSON carries no token, so it is logged in full.
            Tracer.GACS.Trace("Store info json for pre auth GACS settings: " + storeInfoJson + ".");
            return storeInfoJson;
        }
        
        /// <summary>
        /// Get discovery json file path.
        /// No need to regenerate it, retrieves hostname-based filename.
        /// </summary>
        private static string GetGacsDiscoveryJsonFilePath(string url, string? storeName = null)
        {
            // Builds the single path that a discovery response for a URL is written to and read
            // from. storeName is only logged and does not change the name. Blank input, a blank
            // extracted name or an exception gives an empty string, which callers treat as no
            // file.
            string gacsDiscoveryJsonFilepath = string.Empty;
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    Tracer.GACS.Error("Store url is null or empty.");
                    return gacsDiscoveryJsonFilepath;
                }

                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Processing URL: {url}, StoreName: {storeName}");

                // Try hostname-based filename
                string? fileName = ExtractFileNameFromUrl(url);

                if (string.IsNullOrWhiteSpace(fileName))
                {
                    Tracer.GACS.Error("Failed to extract filename from URL: " + url);
                    return gacsDiscoveryJsonFilepath;
                }

                gacsDiscoveryJsonFilepath = GetFullyQualifiedPath(fileName);
            }
            catch (Exception e)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while getting discovery json file path for URL: {url}", e);
            }

            Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Discovery json file path for url ({url}): {gacsDiscoveryJsonFilepath}.");
            return gacsDiscoveryJsonFilepath;
        }

        /// <summary>
        /// Extract filename from URL. Handles different URL patterns:
        /// - Gateway with /Obrotro/: https://hostname/Obrotro/storename -> hostname-storename
        /// - Gateway with query: https://hostname/?param=value -> hostname (NO StoreName for gateways with query params)
        /// - Direct StoreFront: https://hostname -> hostname
        /// </summary>
        private static string ExtractFileNameFromUrl(string url)
        {
            // A string that is not an absolute URI becomes the name itself with each "@" turned
            // into "_at_", so "user@host" gives "user_at_host". A URI gives its host, plus "-" and
            // the first path segment after "/Obrotro/" in any case when there is one; with nothing
            // after "/Obrotro/", the host alone is used.
            try
            {
                // First, try to extract hostname for direct URLs
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    // If not a valid URI, it might be a simple hostname
                    return url.Replace("@", "_at_");
                }

                var hostname = uri.Host;
                var absolutePath = uri.AbsolutePath;

                // Check if this is a gateway URL
                if (!string.IsNullOrWhiteSpace(absolutePath) && absolutePath.Contains("/Obrotro/", StringComparison.OrdinalIgnoreCase))
                {
                    var obrotroIndex = absolutePath.IndexOf("/Obrotro/", StringComparison.OrdinalIgnoreCase);
                    if (obrotroIndex >= 0)
                    {
                        // Only the first segment after "/Obrotro/" is used. A path of
                        // "/Obrotro/Sales/Web" yields "Sales", so the file name is "host-Sales".
                        var afterObrotro = absolutePath.Substring(obrotroIndex + "/Obrotro/".Length);
                        // Empty segments are dropped, so "/Obrotro//Sales/" still gives "Sales".
                        var pathSegments = afterObrotro.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                        
                        if (pathSegments.Length > 0)
                        {
                            var storeName = pathSegments[0];
                            // Return hostname-storename format
                            return hostname + "-" + storeName;
                        }
                    }
                }

                // For gateway URLs with query parameters and direct StoreFront URLs, return just hostname
                return hostname;
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error extracting filename from URL {url}: {ex}");
                return string.Empty;
            }
        }

        /// <summary>
        /// Generate new file if url is present and gacs discovery returns valid signature and response
        /// else make it null for the url.
        /// </summary>
        /// <param name="gacsDiscoveryModel">gacs discovery model given by gacs</param>
        /// <param name="url">If provided, get gacs discovery json file path corresponding to url provided, else take url from the address property of gacs discovery model.</param>
        public static void WriteGacsDiscoveryResponse(GacsDiscoveryModel gacsDiscoveryModel, string url = "")
        {
            // Saves a signed discovery response as JSON in the storage folder. All three required
            // fields are checked and each blank one is logged before returning, so one call can
            // report several problems.
            try
            {
                if (gacsDiscoveryModel == null)
                {
                    Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "GACS discovery response is null or empty");
                    return;
                }

                var isValidData = true;
                if (string.IsNullOrWhiteSpace(gacsDiscoveryModel.Address))
                {
                    isValidData = false;
                    Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Gacs discovery response property (Address) is null or empty.");
                }
                if (string.IsNullOrWhiteSpace(gacsDiscoveryModel.Signature))
                {
                    isValidData = false;
                    Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Gacs discovery response property (Signature) is null or empty.");
                }

                if (string.IsNullOrWhiteSpace(gacsDiscoveryModel.RawDiscoveryResponse))
                {
                    isValidData = false;
                    Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Gacs discovery response property (RawDiscoveryResponse) is null or empty.");
                }

                if (!isValidData)
                {
                    return;
                }

                // The optional url wins over the model's Address for naming the file;
                // TryDiscoveryForProvider passes the same URL that it stored as Address.
                url = string.IsNullOrWhiteSpace(url) ? gacsDiscoveryModel.Address : url;
                var gacsDiscoveryJsonFilepath = GetGacsDiscoveryJsonFilePath(url);

                if (string.IsNullOrWhiteSpace(gacsDiscoveryJsonFilepath))
                {
                    Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Discovery json file path is null or empty.");
                    return;
                }

                DeleteDiscoveryFileNamedWithFqdn(url);

                // The storage folder is created on first use.
                var discoveryJsonDirectory = Path.GetDirectoryName(gacsDiscoveryJsonFilepath);
                if (!Directory.Exists(discoveryJsonDirectory))
                {
                    Directory.CreateDirectory(discoveryJsonDirectory);
                }

                // File.WriteAllText replaces any existing file at this path, so each discovery
                // keeps one file per name.
                File.WriteAllText(gacsDiscoveryJsonFilepath, JsonConvert.SerializeObject(gacsDiscoveryModel));

                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Gacs discovery response successfully written to {gacsDiscoveryJsonFilepath}.");

                // The 404 check runs only after a successful write; an exception while writing
                // skips it.
                CheckAndDeleteGacsSettingsFileIfNeeded(gacsDiscoveryModel, url);
            }
            catch (Exception ex)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Exception occurred while writing gacs discovery response", ex);
            }
        }

        /// <summary>
        /// Checks if gacs settings file needs to be deleted based on discovery response status code
        /// </summary>
        private static void CheckAndDeleteGacsSettingsFileIfNeeded(GacsDiscoveryModel gacsDiscoveryModel, string url)
        {
            try
            {
                // Only a 404 status acts. The shared settings file is deleted only if one of its
                // Company.Sites entries has a key equal to the Base64 of the UTF-8 bytes of
                // AuthHelper.GetConfigUrl(url, true), so settings saved for a different store are
                // left alone.
                if (gacsDiscoveryModel.StatusCode.HasValue && gacsDiscoveryModel.StatusCode == 404)
                {
                    var gacsFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Obrotro\Receiver\Storage");
                    var path = System.IO.Path.Combine(gacsFolder, "config_from_admin.json");

                    var isFilePresent = File.Exists(path);
                    Tracer.GACS.Trace($"Is gacs settings file ({path}) present: {isFilePresent}.");

                    if (isFilePresent)
                    {
                        var gacsSettingsJson = JsonConvert.DeserializeObject<GacsUrlMapping>(File.ReadAllText(path));
                        var encodedUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(AuthHelper.GetConfigUrl(url, true)));
                        Tracer.GACS.Trace($"Encoded store url: {encodedUrl}.");
                        
                        if (gacsSettingsJson != null && gacsSettingsJson.Company.Sites.Any(s => s.ContainsKey(encodedUrl)))
                        {
                            Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Gacs discovery status code is 404, so delete gacs settings file.");
                            ConfigUtils.DeleteSharedConfigFiles(false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Error occurred while deleting GACS settings file", ex);
            }
        }

        /// <summary>
        /// validate if config url has discovery json file. if file exists then read and check signature, public endpoint fqdn
        /// </summary>
        /// <param name="isForceSync">The value that forces GACS discovery to refresh</param>
        public static void ValidateAndFetchGacsSettings(bool isForceSync = false)
        {
            // Checks the configured store's saved discovery file and picks how to fetch. The file
            // for the config URL is checked first. Any result other than Success is retried
            // against the current gateway URL's file, and that second status replaces the first.
            // Success fetches with the caller's force flag; every other status clears shared
            // settings first.
            try
            {
                var configuredGACSStore = providers?.FirstOrDefault(p => p.ServiceRecordId == GacsRegistryUtility.GetGACSConfiguredStoreSRID());
                if (configuredGACSStore == null)
                {
                    Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, "No GACS configured store found in providers list.");
                    return;
                }

                var gacsDiscoveryStatus = GetGacsDiscoveryStatus(configuredGACSStore.ConfigURL, configuredGACSStore.StoreName);
                if (gacsDiscoveryStatus != GacsDiscoveryStatus.Success)
                {
                    var sb = new StringBuilder(260);
                    AppReceiver.GetCurrentGatewayforStore(configuredGACSStore.ConfigURL, sb);
                    if (!string.IsNullOrEmpty(sb?.ToString()))
                    {
                        gacsDiscoveryStatus = GetGacsDiscoveryStatus(sb.ToString(), configuredGACSStore.StoreName);
                    }
                }

                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"GACS discovery status for url ({configuredGACSStore.ConfigURL}): {gacsDiscoveryStatus}.");
                switch (gacsDiscoveryStatus)
                {
                    case GacsDiscoveryStatus.InvalidPublicEndpoint:
                        // This branch starts no new discovery or fetch. Settings come back only
                        // after a later discovery writes a file with a public endpoint and a later
                        // fetch runs.
                        ConfigUtils.DeleteSharedConfigFiles(false);
                        // not deleting discovery file as it will be overwritten with new data
                        break;
                    // Forced discovery runs before the forced fetch because the fetch reads its
                    // endpoints from the file that discovery writes.
                    case GacsDiscoveryStatus.DiscoveryFileNotFound:
                        ConfigUtils.DeleteSharedConfigFiles(false);
                        UpdateGACSSettingsEndpointsForAllStores(true);// re-fetch discovery for determining again if it is GACS store
                        FetchSettings(true);
                        break;
                    case GacsDiscoveryStatus.Success:
                        FetchSettings(isForceSync);
                        break;
                    // Covers the other statuses that GetGacsDiscoveryStatus returns:
                    // DiscoveryFileIncorrect, SignatureMissing, DiscoveryResponseMissing,
                    // InvalidSignature and GeneralError. The file deleted is the one named from
                    // the config URL.
                    default:
                        ConfigUtils.DeleteSharedConfigFiles(false);
                        DeleteGacsDiscoveryFile(GetGacsDiscoveryJsonFilePath(configuredGACSStore.ConfigURL, configuredGACSStore.StoreName));
                        UpdateGACSSettingsEndpointsForAllStores(true);// delete discovery file and re-fetch discovery for determining again if it is GACS store
                        FetchSettings(true);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while validating and fetching GACS settings", ex);
            }
        }

        /// <summary>
        /// Returns the first failed check, in this order: file missing, invalid JSON, blank
        /// signature, blank raw response, failed signature validation, no public endpoint. Example:
        /// a signed file whose raw response lists only a private endpoint gives
        /// InvalidPublicEndpoint. Any exception, such as an unreadable file, gives GeneralError.
        /// </summary>
        private static GacsDiscoveryStatus GetGacsDiscoveryStatus(string url, string? storeName)
        {
            try
            {
                var path = GetGacsDiscoveryJsonFilePath(url, storeName);
                
                // An empty path from a failed name build also reports DiscoveryFileNotFound, since
                // File.Exists is false for it.
                if (!File.Exists(path))
                {
                    Tracer.GACS.Error($"Discovery file not found at path: {path}.");
                    return GacsDiscoveryStatus.DiscoveryFileNotFound;
                }

                var discoveryContent = File.ReadAllText(path);
                var gacsDiscoveryModel = JsonConvert.DeserializeObject<GacsDiscoveryModel>(discoveryContent);

                if (gacsDiscoveryModel == null)
                {
                    Tracer.GACS.Error($"Discovery file content is not a valid json: {discoveryContent}.");
                    return GacsDiscoveryStatus.DiscoveryFileIncorrect;
                }

                if (string.IsNullOrWhiteSpace(gacsDiscoveryModel.Signature))
                {
                    Tracer.GACS.Error($"Signature not found in discovery json: {discoveryContent}.");
                    return GacsDiscoveryStatus.SignatureMissing;
                }

                if (string.IsNullOrWhiteSpace(gacsDiscoveryModel.RawDiscoveryResponse))
                {
                    Tracer.GACS.Error($"Raw discovery response not found in discovery json: {discoveryContent}.");
                    return GacsDiscoveryStatus.DiscoveryResponseMissing;
                }

                var validateSignatureResponse = AccountConfigCommon.ValidateCertChainAndPayload(JsonConvert.SerializeObject(new ValidateCertChainAndPayloadParams { signature = gacsDiscoveryModel.Signature, payload = gacsDiscoveryModel.RawDiscoveryResponse }));
                if (!validateSignatureResponse.payload.isValid)
                {
                    Tracer.GACS.Error($"Signature validation failed for discovery json contents: {discoveryContent}.");
                    return GacsDiscoveryStatus.InvalidSignature;
                }

                var settingsEndpoints = JsonConvert.DeserializeObject<DiscoveryResponseModel>(gacsDiscoveryModel.RawDiscoveryResponse)?.Workspace?.GacsSettingsEndpointsList;
                // Needs an entry named "public" in any case with a non-blank URL. A missing list
                // counts as no public endpoint through the ?? false.
                if (!(settingsEndpoints?.Any(gse => "public".Equals(gse.Name, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(gse.Url)) ?? false))
                {
                    Tracer.GACS.Trace($"GACS public endpoint not present in discovery json: {discoveryContent}.");
                    return GacsDiscoveryStatus.InvalidPublicEndpoint;
                }

                return GacsDiscoveryStatus.Success;
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error occurred while checking gacs discovery status: {ex}.");
                return GacsDiscoveryStatus.GeneralError;
            }
        }

        private static void DeleteDiscoveryFileNamedWithFqdn(string url)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Store url is null or empty.");
                    return;
                }

                DeleteGacsDiscoveryFile(GetFullyQualifiedPath(url.Split(new[] { "http://", "https://", "/Obrotro/" }, StringSplitOptions.RemoveEmptyEntries).First()));
            }
            catch (Exception e)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while deleting fqdn discovery file path for url ({url})", e);
            }
        }

        private static string GetFullyQualifiedPath(string fileName)
        {
            var gacsDiscoveryJsonFilepath = string.Empty;

            try
            {
                // Each "/?" pair or lone "/" becomes "-", and trailing dashes are trimmed before
                // ".json" is added. "gw.example/" becomes gw.example.json and "gw.example/Sales"
                // becomes gw.example-Sales.json. On an exception the path stays an empty string.
                var discoveryFileName = Regex.Replace(fileName, "/\\?|/", "-").TrimEnd('-') + ".json";
                gacsDiscoveryJsonFilepath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Obrotro\Receiver\Storage", discoveryFileName);
            }
            catch (Exception e)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while getting fully qualified discovery file path for file name ({fileName})", e);
            }

            Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Fully qualified discovery json file path: {gacsDiscoveryJsonFilepath}.");
            return gacsDiscoveryJsonFilepath;
        }

        private static void DeleteGacsDiscoveryFile(string discoveryJsonFilePath)
        {
            try
            {
                // A missing or empty path is skipped without error, since File.Exists is false for
                // it. Delete failures are logged and not rethrown.
                if (File.Exists(discoveryJsonFilePath))
                {
                    File.Delete(discoveryJsonFilePath);
                    Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Discovery json file ({discoveryJsonFilePath}) deleted successfully.");
                }
            }
            catch (Exception e)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, "Error occurred while deleting discovery json file", e);
            }
        }

        private static string GetStoreInfoJsonForPostAuthCall(string secondaryToken, StoreInfo gacsStoreInfo, string transactionId)
        {
            // Builds the same request as the pre-authentication builder, with AuthCall true and an
            // Authorization header of "ObrotroAuth " plus the secondary token. It also returns an
            // empty string on each failure, starting with no usable discovery file.
            string storeInfoJson = string.Empty;
            try
            {
                if (!ConsiderGacsEndpointsFromDiscoveryFile(gacsStoreInfo))
                {
                    return storeInfoJson;
                }

                var configUrl = AuthHelper.GetConfigUrl(gacsStoreInfo.configUrl, true);
                var storeProvider = providers.FirstOrDefault(p => p.ServiceRecordId == gacsStoreInfo.serviceRecordId);

                Tracer.GACS.Trace($"Gacs store SRID from provider: {storeProvider.ServiceRecordId}, from registry: {gacsStoreInfo.serviceRecordId}");
                if (storeProvider == null)
                {
                    return storeInfoJson;
                }

                var authDomain = storeProvider.IsCloudAccount() is true ? gacsStoreInfo.authDomain : string.Empty;

                var storeInfo = new StoreInformation
                {
                    PublicGACSEndpoint = gacsStoreInfo.PublicGACSEndpoint,
                    PrivateGACSEndpoint = gacsStoreInfo.PrivateGACSEndpoint,
                    StoreId = gacsStoreInfo.StoreId,
                    ConfigUrl = configUrl,
                    AuthCall = true,
                    GacsHeaders = new GacsHeaders()
                    {
                        ObrotroAuthdomain = authDomain,                        
                        ObrotroClientUrl = AuthHelper.GetEncodedClientUrl(storeProvider),
                        ObrotroClientDeviceId = galrizoHelper.GetClientIdForWindows(),
                        Authorization = "ObrotroAuth " + secondaryToken,
                        ObrotroTransactionId = transactionId
                    }
                };

                if (string.IsNullOrWhiteSpace(storeInfo.GacsHeaders.ObrotroClientUrl))
                {
                    SentryCrashReportingHelper.SentryCrashReporting.AddBreadCrumb("Error occurred while preparing store info json for pre auth GACS settings: ObrotroClientUrl is null", "SelfService", SentryCrashReportingHelper.SentryCrashReporting.BreadcrumbLevel.Info);
                    Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while preparing store info json for pre auth GACS settings: ObrotroClientUrl is null.");
                    return storeInfoJson;
                }

                // The JSON returned is serialised before the masking below, so it keeps the real
                // token; masking first would send the placeholder.
                storeInfoJson = JsonConvert.SerializeObject(storeInfo);
                storeInfo.GacsHeaders.Authorization = "<secondary-token>"; // hide actual secondary token
                var maskedStoreInfoJson = JsonConvert.SerializeObject(storeInfo);
                Tracer.GACS.Trace("Store info json for post auth GACS settings: " + maskedStoreInfoJson + ".");
            }
            catch (Exception e)
            {
                Tracer.GACS.Error($"Error occurred while preparing store info json for post auth GACS settings: {e}.");
            }
            return storeInfoJson;
        }

        private static void StartSettingsTimer()
        {
            try
            {
                // The same guard as the discovery timer: a running instance is kept, and only a
                // missing or stopped one is replaced.
                if (settingsTimer != null && settingsTimer.Enabled)
                {
                    return;
                }

                // The interval is the settings fetch interval from the registry. An invalid value
                // makes the Timer constructor throw, which is logged, and no new timer is started.
                var timerIntervalInMS = GacsRegistryUtility.GetGacsSettingsFetchIntervalInMS();
                settingsTimer = new Timer(timerIntervalInMS);
                // As with the discovery timer, the tick itself keeps the interval.
                settingsTimer.Elapsed += (s, e) =>
                {
                    // Each tick forces the call, so on a Success status a fetch runs every tick
                    // without checking the last fetch time. Ticks run on thread-pool threads.
                    ValidateAndFetchGacsSettings(true);
                };

                settingsTimer.Start();
                Tracer.GACS.Trace($"Settings timer started with interval: {timerIntervalInMS} ms.");
            }
            catch (Exception e)
            {
                Tracer.GACS.Error($"Error occurred while starting settings timer: {e}.");
            }
        }

        private static void KillSettingsTimer()
        {
            try
            {
                // Stop comes before Dispose, and the null-conditional calls make this a no-op when
                // no timer was started. The field keeps the disposed instance with Enabled false,
                // so StartSettingsTimer would build a new one.
                settingsTimer?.Stop();
                settingsTimer?.Dispose();
                Tracer.GACS.Trace("Settings timer killed successfully.");
            }
            catch (Exception e)
            {
                Tracer.GACS.Error($"Error occurred while killing settings timer: {e}.");
            }
        }

        /// <summary>
        /// Handles store deletion in three steps: it may re-enable stores that the policy disabled,
        /// it clears all configured-store GACS state when the deleted store was the configured one,
        /// and it removes the deleted store's discovery files.
        /// </summary>
        public static void DeleteConfigJsonFileAndLastUpdatedTime(EventArgs e)
        {
            try
            {
                if (e is StoreDeletionEventArgs storeDeletionEvent)
                {
                    // The SRID in the event is compared with the registry SRID without regard to
                    // case.
                    var isGacsConfiguredStore = string.Equals(storeDeletionEvent.serviceRecordId, GacsRegistryUtility.GetGACSConfiguredStoreSRID(), StringComparison.OrdinalIgnoreCase);
                    Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $" Store deleted ({storeDeletionEvent.storeUrl}), service record id {storeDeletionEvent.serviceRecordId}, is Global App Configuration Service configured store: {isGacsConfiguredStore}.");

                    // if only 1 store is available, enable all the stores disabled by gacs
                    if (providers.Where(provider => provider?.ServiceRecordId != storeDeletionEvent.serviceRecordId).Count() == 1)
                    {
                        // Runs when exactly one provider other than the deleted one remains,
                        // whether or not the deleted store is still in the list. Example: stores A
                        // and B plus the deleted C give a count of two, so nothing is re-enabled.
                        // With A plus the deleted C, A is re-enabled if the policy had disabled
                        // it.
                        foreach (var provider in providers)
                        {
                            if (provider?.ServiceRecordId != storeDeletionEvent.serviceRecordId && provider.GetDisabledByGACS())
                            {
                                // doing this used only to enable the store. storeType won't be used here
                                string id = Guid.NewGuid().ToString();
                                AccountConfigController.GetInstance().EnableStoreByGACS(id, provider.ServiceRecordId, provider.GetStoreAdditionAllowType());
                            }
                        }
                    }

                    // Only deleting the configured store clears shared state. Besides the settings
                    // reset, both timestamps and the configured SRID are removed, so the next
                    // store whose discovery returns endpoints can claim the slot.
                    if (isGacsConfiguredStore)
                    {
                        // set gacsConfig to empty to delete existing gacs settings from domain
                        ConfigUtils.CWAShareConfigSdkInit("");
                        ConfigUtils.DeleteSharedConfigFiles(false);

                        GacsRegistryUtility.DeleteLastUpdatedTimeForGacs("LastGacsDiscoveryRefreshTime");
                        GacsRegistryUtility.DeleteLastUpdatedTimeForGacs("LastGacsSettingsFetchTime");
                        GacsRegistryUtility.DeleteGACSConfiguredStoreSRID();
                        GACSHybridUtility.DeleteGACSHybridStoresFile();
                        Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"GACS settings json file and last updated settings and refresh time deleted");
                    }

                    // Discovery files are found from the provider's URLs and store name, so they
                    // are removed only while the deleted store is still in the provider list when
                    // this event arrives.
                    var deletedStoreProvider = providers?.FirstOrDefault(p => p.ServiceRecordId == storeDeletionEvent.serviceRecordId);
                    if (deletedStoreProvider != null)
                    {
                        DeleteAllDiscoveryFilesForProvider(deletedStoreProvider);
                        Tracer.GACS.Trace($"Discovery files deleted for store: {deletedStoreProvider.ConfigURL}, srId: {storeDeletionEvent.serviceRecordId}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log.LogErrorWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Error occurred while deleting configuration stored in json file", ex);
            }
        }
        
        /// <summary>
        /// Deletes all discovery files related to the provider
        /// </summary>
        private static void DeleteAllDiscoveryFilesForProvider(Dazzle.Model.IProvider? provider)
        {
            try
            {
                // Deletes every candidate file from the config URL and from the current gateway
                // URL; ConsiderGacsEndpointsFromDiscoveryFile reads the same candidates. The set
                // keeps a path produced for both URLs from being handled twice, and its size is
                // the count logged at the end, so paths that did not exist are not counted. Each
                // delete has its own catch, so one locked file does not stop the rest.
                if (provider == null) return;

                // Check all possible URL formats and get gateway URL
                var urlsToDelete = new[] { provider.ConfigURL, GetGatewayUrl(provider.ConfigURL) };
                var deletedFiles = new HashSet<string>();

                foreach (var url in urlsToDelete)
                {
                    if (string.IsNullOrWhiteSpace(url)) continue;

                    // Get all possible paths for this URL
                    var possiblePaths = GetAllPossibleDiscoveryFilePaths(url, provider.StoreName);
                    
                    foreach (var path in possiblePaths)
                    {
                        if (!string.IsNullOrWhiteSpace(path) && !deletedFiles.Contains(path))
                        {
                            try
                            {
                                if (File.Exists(path))
                                {
                                    File.Delete(path);
                                    deletedFiles.Add(path);
                                    Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Discovery json file deleted: {path}");
                                }
                            }
                            catch (Exception deleteEx)
                            {
                                Tracer.GACS.Error($"Error deleting discovery file {path}: {deleteEx}");
                            }
                        }
                    }
                }

                Log.LogInfoWithAOT(Tracer.GACS, Config.SupportabilityGACS, $"Total discovery files deleted for provider {provider.ServiceRecordId}: {deletedFiles.Count}");
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error in DeleteAllDiscoveryFilesForProvider for provider {provider?.ServiceRecordId}: {ex}");
            }
        }

        /// <summary>
        /// Use legacy GACS settings fetch method
        /// </summary>
        private static void FetchSettingsUsingLegacyMethod(StoreInfo? gacsStoreInfo, string transactionId)
        {
            try
            {
                // A null store info ends the call with an error log and no timestamp.
                if (gacsStoreInfo == null)
                {
                    Tracer.GACS.Error("gacsStoreInfo cannot be cast to StoreInfo for legacy method");
                    return;
                }

                // The fetch time is stamped after this call even when the request JSON comes back
                // empty, because failures inside the builder return an empty string instead of
                // throwing.
                ConfigUtils.FetchAppConfigV2Settings(GetStoreInfoJsonForPreAuthCall(gacsStoreInfo, transactionId));
                GacsRegistryUtility.SetCurrentTimeForGacs("LastGacsSettingsFetchTime");
                Tracer.GACS.Trace("Successfully used legacy GACS settings fetch method");
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error in FetchSettingsUsingLegacyMethod: {ex}");
            }
        }
    }
}

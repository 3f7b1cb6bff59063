/*
 * Obtains secondary tokens, cookies and session recording settings for cloud and on-premises
 * stores, and forwards authenticated GACS requests for both kinds of store. Each public token
 * method checks its LoginInfo, then builds a DSWebRequest carrying identifying headers: the
 * encoded client URL, transaction id, device id and a Unix timestamp. The request goes through one
 * of two stacks: AML delivery services over AuthmanLiteController, or an AuthManager connection
 * for legacy on-prem auth. Both on-prem token paths share GetSecondaryTokenForOnPrem, which also
 * hands back the matching provider for a later cookie lookup. Most failures are logged and become
 * empty strings, default result objects or null responses instead of exceptions.
 */
using Obrotro.DeliveryServices.Interop.ICA;
using Obrotro.JacarPrimaryObjects.ClientConfiguration;
using Dazzle;
using Dazzle.BaseClassLibrary;
using Dazzle.BaseClassLibrary.Net;
using Dazzle.BaseClassLibrary.Network;
using Dazzle.BaseClassLibrary.Shims;
using Dazzle.Model;
using Dazzle.Model.Authentication;
using Dazzle.Model.Authentication.Mode;
using Dazzle.Model.Configuration;
using Dazzle.Model.Ica.File;
using Dazzle.Model.Provider.Module;
using Dazzle.Net;
using CWA.Web;
using Dazzle.Common.Models;
using Dazzle.DeliveryServicesClient;
using Dazzle.DeliveryServicesClient.DeliveryServices;
using Dazzle.DeliveryServicesClient.DeliveryServices.Requests;
using Dazzle.DeliveryServicesClient.DeliveryServices.Responses;
using Dazzle.Logger;
using Dazzle.Logger.Utils;
using Dazzle.MP.ApplicationList;
using Dazzle.Shared;
using Dazzle.Shared.Logger;
using Dazzle.WorkerIpc;
using Newtonsoft.Json;
using SentryCrashReportingHelper.Classes.Common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Obrotro.SingleLogOnSvcLib;
using UpdaterServiceUtility.Models;
using Dazzle.Common.Browsers;
using Shared;
using AccountConfigLib;
using AuthmanLite;
using Microsoft.Win32;


#pragma warning disable SA1409 // RemoveUnnecessaryCode

namespace AccountConfig
{
#pragma warning restore SA1409 // RemoveUnnecessaryCode
    /// <summary>
    /// Holds no state besides cwaHelper, so every method builds a fresh request and service stack
    /// on each call and nothing is cached between calls.
    /// </summary>
    public static class AuthHelper
    {
        /// <summary>
        /// One shared instance supplies the Windows client id sent as Obrotro-Client-DeviceId and
        /// the store info used by both GACS forwarding methods.
        /// </summary>
        private static readonly UtilityDotNet.CWAHelper cwaHelper = new UtilityDotNet.CWAHelper();
        /// <summary>
        /// Sends a GET to the private GACS endpoint through the AML stack and returns the secondary
        /// token it yields, or an empty string on missing input or any failure.
        /// </summary>
        public static string GetSecondaryTokenForCloud(ObservableCollection<IProvider> providers, LoginInfo loginInfo, string transactionId)
        {
            string token = string.Empty;
            // All three fields are required: privateGacsEndPoint is the request target, configUrl
            // the reference URI and authDomain a header. If any is blank, the method returns the
            // empty token without a network call.
            if (loginInfo == null || string.IsNullOrWhiteSpace(loginInfo.privateGacsEndPoint)
                    || string.IsNullOrWhiteSpace(loginInfo.configUrl) || string.IsNullOrWhiteSpace(loginInfo.authDomain))
            {
                Tracer.Misc.Error($"Empty login data, privateGacsEndPoint: {loginInfo?.privateGacsEndPoint}, " +
                    $"configUrl: {loginInfo?.configUrl}, authDomain: {loginInfo?.authDomain}.");
                return token;
            }


            try
            {
                var webRequest = new DSWebRequest(new Uri(loginInfo.privateGacsEndPoint))
                {
                    Method = HttpMethod.GET,
                    ReferenceUri = new Uri(loginInfo.configUrl)
                };
                // Matching is by exact ServiceRecordId; when nothing matches or providers is null,
                // the Obrotro-Client-Url header is just left out.
                IProvider storeProvider = providers?.FirstOrDefault(p => p.ServiceRecordId == loginInfo?.serviceRecordId);

                if (storeProvider != null)
                {
                    webRequest.Headers.Add("Obrotro-Client-Url", GetEncodedClientUrl(storeProvider));
                }
                // The auth domain is added as one combined name:value string rather than as a
                // separate name and value.
                webRequest.Headers.Add(string.Format("Obrotro-AuthDomain:{0}", loginInfo.authDomain));
                webRequest.Headers.Add("Obrotro-TransactionId", transactionId);
                webRequest.Headers.Add("Obrotro-Client-DeviceId", cwaHelper.GetClientIdForWindows());
                webRequest.Headers.Add("Obrotro-Client-Timestamp", GetTimeStamp());

                DeliveryServicesSet deliveryServicesSet = new DeliveryServicesSet(new AuthenticatingAMLDeliveryWebService(new BasicAMLDeliveryWebService(AuthmanLiteController.Instance)));
                // The out argument writes straight into token, which is what the method returns;
                // the response object is not used.
                deliveryServicesSet.GetSecondaryToken(webRequest, false, out token);
                bool isSuccess = !string.IsNullOrWhiteSpace(token);
                Tracer.Misc.LogInfoWithAOT(Config.SupportabilityAuthentication, $"Is secondary token fetched successfully for cloud store: {isSuccess}");
            }
            catch(Exception ex)
            {
                // Bad endpoint or config URLs throw in the Uri constructors and land here, so the
                // caller gets an empty token rather than an exception.
                Tracer.Misc.LogErrorWithAOT(Config.SupportabilityAuthentication, "Error occured while fetching secondary token for cloud store", ex);
            }
            return token;
        }

        /// <summary>
        /// Collects what on-prem session recording needs: a secondary token requested from the
        /// session recording policy URL, the gateway URL, an NGS session cookie and the store's
        /// network reachability mode.
        /// </summary>
        public static AuthInfoOnPrem GetAuthInfoForOnPremUsingSraEndpoint(ObservableCollection<IProvider> providers, LoginInfo loginInfo, UtilityDotNet.StoreInfo storeInfo, string transactionId)
        {
            var result = new AuthInfoOnPrem();

            string secondaryToken = string.Empty;

            // Unlike the cloud paths, authDomain is not needed here; serviceRecordId is required
            // because it keys both the provider match and the registry gateway lookup.
            if (loginInfo == null || string.IsNullOrWhiteSpace(loginInfo.configUrl) || string.IsNullOrWhiteSpace(loginInfo.serviceRecordId))
            {
                Tracer.Misc.Error($"Empty login data, ConfigUrl: {loginInfo?.configUrl}, ServiceRecordId: {loginInfo?.serviceRecordId}.");
                return result;
            }

            try
            {
                string sessionRecordingPolicyUrl = storeInfo?.SessionRecordingPolicy;
                Tracer.Misc.LogInfoWithAOT(Config.SupportabilitySRA, $"Session recording policy url: {sessionRecordingPolicyUrl}.");

                Uri sessionRecordingPolicyUri = string.IsNullOrWhiteSpace(sessionRecordingPolicyUrl) ? null : new Uri(sessionRecordingPolicyUrl);
                // A store with no session recording policy URL gets the default result back before
                // any token request is made.
                if (sessionRecordingPolicyUri == null)
                {
                    return result;
                }

                // Requests translation and the cginfra transfer protocol. The returned provider
                // decides below whether the NGS cookie is fetched; it is null when no provider
                // matched or the token call threw.
                IProvider storeProvider = GetSecondaryTokenForOnPrem(providers, loginInfo, transactionId, ref secondaryToken, sessionRecordingPolicyUri, "cginfra", true);

                bool isSuccess = !string.IsNullOrWhiteSpace(secondaryToken);
                Tracer.Misc.LogInfoWithAOT(Config.SupportabilitySRA, $"Is secondary token fetched successfully for on prem store: {isSuccess}.");


                // Result fields are filled one after another, so an exception further down still
                // returns whatever was set before it, such as this token.
                result.SecondaryToken = secondaryToken;

                string ngsCookie = string.Empty;
                // The gateway read from the registry for this service record is used for the
                // cookie lookup and is also returned to the caller.
                string gatewayUrl = ConfigUtils.GetDefaultLogonPointBySrIdFromRegistry(loginInfo.serviceRecordId);
                // The cookie is fetched only when a provider matched and GetWebCookies(false)
                // returns true; otherwise NgsCookie stays empty.
                if (storeProvider != null && storeProvider.GetWebCookies(false))
                {
                    var authConnection = AuthManager.CreateConnection();
                    authConnection.GetSessionCookie(gatewayUrl, out ngsCookie);
                }
                result.NgsCookie = ngsCookie;
                result.GatewayUrl = gatewayUrl;
                // The reachability mode is derived from storeInfo's configUrl, not from
                // loginInfo's.
                result.NetworkType = NetworkLocationHandler.GetStoreReachabilityMode(storeInfo.configUrl);

                bool isCookieFetchedSuccessfully = !string.IsNullOrWhiteSpace(result.NgsCookie);
                Tracer.Misc.LogInfoWithAOT(Config.SupportabilitySRA, $"Is NGS cookie fetched successfully for on prem store: {isCookieFetchedSuccessfully}");
            }
            catch (Exception ex)
            {
                Tracer.Misc.LogErrorWithAOT(Config.SupportabilitySRA, "Error occured while fetching secondary token for on-prem store", ex);
            }
            return result;
        }

        /// <summary>
        /// Finds the CallHome endpoint in the session recording cloud endpoints document, gets a
        /// secondary token from it, then posts to it again to learn whether endpoint recording is
        /// enabled.
        /// </summary>
        public static AuthInfoCloud GetAuthInfoForCloudUsingSraEndpoint(ObservableCollection<IProvider> providers, LoginInfo loginInfo, UtilityDotNet.StoreInfo storeInfo, string transactionId)
        {
            var result = new AuthInfoCloud();
            string secondaryToken = string.Empty;

            if (loginInfo == null || string.IsNullOrWhiteSpace(loginInfo.serviceRecordId) || string.IsNullOrWhiteSpace(loginInfo.configUrl) || string.IsNullOrWhiteSpace(loginInfo.authDomain))
            {
                Tracer.Misc.Error($"Empty login data, serviceRecordId: {loginInfo?.serviceRecordId}, " +
                    $"configUrl: {loginInfo?.configUrl}, authDomain: {loginInfo?.authDomain}.");
                return result;
            }


            try
            {
                var sessionRecordingCloudEndpointsUrl = storeInfo?.SessionRecordingCloudEndpointsService;
                Tracer.Misc.LogInfoWithAOT(Config.SupportabilitySRA, $"Session recording cloud endpoint url: {sessionRecordingCloudEndpointsUrl}.");

                // An empty or whitespace reply means the endpoints could not be queried, so the
                // default result is returned.
                var json = HTTPFetch.SendSimpleRequest(sessionRecordingCloudEndpointsUrl);
                if (string.IsNullOrWhiteSpace(json))
                {
                    Tracer.Misc.LogInfoWithAOT(Config.SupportabilitySRA, "Failed to query Session recording cloud endpoints url");                    
                    return result;
                }

                SrCloudEndpointResponse cloudEndpoint;

                try
                {
                    // Only JSON parse errors are caught here and turned into the default result;
                    // any other exception falls through to the outer catch.
                    cloudEndpoint = JsonConvert.DeserializeObject<SrCloudEndpointResponse>(json);
                }
                catch (JsonException ex)
                {
                    Tracer.Misc.LogErrorWithAOT(Config.SupportabilitySRA, "Failed to parse SR cloud endpoints response.", ex);
                    return result;
                }

                // Ids are compared ignoring case. A null CustomerEndpoints list also yields null
                // here, which leads to the early return.
                var endpoint = cloudEndpoint.CustomerEndpoints?.FirstOrDefault(ep => string.Equals(ep.Id, "CallHome", StringComparison.OrdinalIgnoreCase));
                if (endpoint == null)
                {
                    Tracer.Misc.LogInfoWithAOT(Config.SupportabilitySRA, "CallHome endpoint not found in response.");
                    return result;
                }

                Tracer.Misc.LogInfoWithAOT(Config.SupportabilitySRA, $"Using CallHome endpoint url: {endpoint.Url}");

                var webRequest = new DSWebRequest(new Uri(endpoint.Url))
                {
                    Method = HttpMethod.POST,
                    ReferenceUri = new Uri(loginInfo.configUrl),
                };
                webRequest.Headers.Add("Obrotro-TransactionId", transactionId);
                // The same customer id goes out under two header names.
                webRequest.Headers.Add("X-XD-CustomerId", storeInfo?.customerId);
                webRequest.Headers.Add("Obrotro-CustomerId", storeInfo?.customerId);

                
                var deliveryServicesSet = new DeliveryServicesSet(new AuthenticatingAMLDeliveryWebService(new BasicAMLDeliveryWebService(AuthmanLiteController.Instance)));
                // Catching here keeps a failed token fetch from skipping the rest: the method
                // carries on with an empty token, and CustomerEndpoints is still filled in.
                try
                {
                    deliveryServicesSet.GetSecondaryToken(webRequest, false, out secondaryToken);
                }
                catch (Exception ex)
                {
                    Tracer.Misc.LogErrorWithAOT(Config.SupportabilitySRA, "Failed to fetch secondary token for cloud store.", ex);
                }

                bool isSuccess = !string.IsNullOrWhiteSpace(secondaryToken);
                Tracer.Misc.LogInfoWithAOT(Config.SupportabilitySRA, $"Is secondary token fetched successfully for cloud store: {isSuccess}");

                // The second CallHome request is made only when a token was obtained, so
                // ServiceEnabled stays false otherwise.
                if (!string.IsNullOrWhiteSpace(secondaryToken))
                {
                    // Built from the first request and then given an empty JSON object as its
                    // body.
                    var callhomeRequest = new DSWebRequest(webRequest)
                    {
                        Method = HttpMethod.POST,
                        ContentType = ContentType.Json,
                        Content = "{}"
                    };

                    // Content-Type is also set directly in the header collection, besides the
                    // ContentType property.
                    callhomeRequest.Headers[HttpRequestHeader.ContentType] = "application/json";

                    DSWebResponse callhomeResponse = null;

                    try
                    {
                        // The out argument replaces secondaryToken with the one from this
                        // exchange, so result.SecondaryToken reflects the CallHome call.
                        callhomeResponse = deliveryServicesSet.SendReceiveWithToken(callhomeRequest, false, out secondaryToken);
                        if (callhomeResponse.Status == HttpStatusCode.OK && callhomeResponse.Content != null)
                        {
                            var callHomeInfo = JsonConvert.DeserializeObject<SrCloudCallHomeResponse>(System.Text.Encoding.UTF8.GetString(callhomeResponse.Content));
                            // A missing body object, missing Properties or a missing flag all map
                            // to false; a non-OK status never changes it.
                            result.ServiceEnabled = callHomeInfo?.Properties?.EndpointRecordingEnabled ?? false;
                        }
                        else
                        {
                            Tracer.SessionRecording.Trace($"CallHome request failed. Status: {callhomeResponse.Status}");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Tracer.SessionRecording.Error("Failed to fetch or parse CallHome info.", ex);
                    }
                }

                result.SecondaryToken = secondaryToken;
                // CustomerEndpoints is never null; an absent list becomes an empty one.
                result.CustomerEndpoints = cloudEndpoint?.CustomerEndpoints ?? new List<SrCloudEndpoint>();
            }
            catch (Exception ex)
            {
                Tracer.Misc.LogErrorWithAOT(Config.SupportabilitySRA, "Unexpected error in GetAuthInfoForCloudUsingSraEndpoint.", ex);
            }
            return result;        
        }
        
        
        /// <summary>
        /// Fetches an on-prem secondary token from the private GACS endpoint, gated by a feature
        /// flag that is checked before the input.
        /// </summary>
        public static string GetSecondaryTokenForOnPremUsingGacsEndpoint(ObservableCollection<IProvider> providers, LoginInfo loginInfo, string transactionId)
        {
            string token = string.Empty;

            if (!Config.IsAuthenticatedGlobalAppConfigServiceEnabledForOnpremPostAuth)
            {
                Tracer.Misc.Trace("Secondary token fetch skipped for on-prem store for GACS PostAuth");
                return token;
            }
            
            // userSid is logged but not required; it goes into the session details header even if
            // it is null.
            if (loginInfo == null || string.IsNullOrWhiteSpace(loginInfo.privateGacsEndPoint)
                    || string.IsNullOrWhiteSpace(loginInfo.configUrl))
            {
                Tracer.Misc.Error($"Empty login data, privateGacsEndPoint: {loginInfo?.privateGacsEndPoint}, " +
                    $"configUrl: {loginInfo?.configUrl}, userSid: {loginInfo?.userSid}.");
                return token;
            }

            try
            {
                Uri privateGacsEp = new Uri(loginInfo.privateGacsEndPoint);
                // Passes no transfer protocol and no translation request, and ignores the returned
                // provider; the token comes back through the ref argument.
                GetSecondaryTokenForOnPrem(providers, loginInfo, transactionId, ref token, privateGacsEp, null, false);
                bool isSuccess = !string.IsNullOrWhiteSpace(token);
                Tracer.Misc.LogInfoWithAOT(Config.SupportabilityAuthentication, $"Is secondary token fetched successfully for on-prem store: {isSuccess}.");
            }
            catch (Exception ex)
            {
                Tracer.Misc.LogErrorWithAOT(Config.SupportabilityAuthentication, "Error occurred while fetching secondary token for on-prem store", ex);
            }
            return token;
        }

        /// <summary>
        /// Shared on-prem token request. It sends a GET with identity and session headers, returns
        /// the token through secondaryToken and returns the provider matched by service record id.
        /// </summary>
        private static IProvider GetSecondaryTokenForOnPrem(ObservableCollection<IProvider> providers, LoginInfo loginInfo, string transactionId, ref string secondaryToken, Uri requestUri, string transferProtocol, bool requireTranslate)
        {
            try
            {
                var webRequest = new DSWebRequest(requestUri)
                {
                    Method = HttpMethod.GET,
                    ReferenceUri = new Uri(loginInfo.configUrl)
                };

                // Reads loginInfo without a null check, so callers must pass a non-null loginInfo,
                // as both public callers ensure.
                IProvider provider = providers?.FirstOrDefault(p => p.ServiceRecordId == loginInfo.serviceRecordId);
                if (provider != null)
                {
                    webRequest.Headers.Add("Obrotro-Client-Url", GetEncodedClientUrl(provider));
                }

                // Carries the user SID plus host details as Base64-encoded JSON, or an empty value
                // if encoding failed.
                webRequest.Headers.Add("X-Obrotro-Session-Details", GetEncodedHeadersInfo(loginInfo.userSid));
                // Becomes "True" or "False" through bool.ToString().
                webRequest.Headers.Add("Require-Translate", requireTranslate.ToString());
                webRequest.Headers.Add("Obrotro-TransactionId", transactionId);                
                webRequest.Headers.Add("Obrotro-Client-DeviceId", cwaHelper.GetClientIdForWindows());
                webRequest.Headers.Add("Obrotro-Client-Timestamp", GetTimeStamp());
                // Transfer-Protocol is sent only when a non-blank value is passed; the GACS caller
                // passes null, so it is left out there.
                if (!string.IsNullOrWhiteSpace(transferProtocol))
                {
                    webRequest.Headers.Add("Transfer-Protocol", transferProtocol);
                }

                DSWebResponse dsWebResponse = null;
                // The flag chooses between the AML delivery stack over AuthmanLiteController and a
                // legacy AuthManager connection.
                if (Config.IsUnifiedAuthenticationEnabled)
                {
                    Tracer.Misc.Trace("Fetching secondary token for on-prem store using unified authentication.");
                    var delService = new AuthenticatingAMLDeliveryWebService(new BasicAMLDeliveryWebService(AuthmanLiteController.Instance));
                    var deliveryServicesSet = new DeliveryServicesSet(delService);
                    dsWebResponse = deliveryServicesSet.GetSecondaryToken(webRequest, false, out secondaryToken);
                }
                else
                {
                    Tracer.Misc.Trace("Fetching secondary token for on-prem store using legacy auth.");
                    var authConnection = AuthManager.CreateConnection();
                    IAuthenticatingDeliveryWebService authenticatingWebService = new AuthenticatingAuthManDeliveryWebService(authConnection, new BasicAuthManDeliveryWebService());
                    dsWebResponse = authenticatingWebService.SendAndReceiveWithToken(webRequest, true, out secondaryToken);
                    // In the legacy path, the token is taken from the response and replaces
                    // whatever the out argument held.
                    secondaryToken = dsWebResponse.Token;
                }
                // The provider is returned even when no token was obtained, so callers check the
                // token separately.
                return provider;
            }
            catch (Exception ex)
            {
                Tracer.Misc.LogErrorWithAOT(Config.SupportabilityAuthentication, "Error occurred while fetching secondary token for on-prem store", ex);
                // On failure no provider is returned, and secondaryToken keeps whatever value it
                // had before the throw.
                return null;
            }
        }

        /// <summary>
        /// Replays a GACS request described by an IPC message, using its URL and headers, through
        /// an AuthManager connection, and returns the raw response or null on failure.
        /// </summary>
        public static DSWebResponse GetGacsResponseForOnPrem(GacsIpcMessage gacsIpcMessage)
        {
            // Runs outside the try, so a failure while getting the store info reaches the caller.
            UtilityDotNet.StoreInfo storeInfo = cwaHelper.GetGacsStoreInfo();
            try
            {
                var webRequest = new DSWebRequest(new Uri(gacsIpcMessage.Url))
                {
                    ReferenceUri = storeInfo.configUrl != null ? new Uri(storeInfo.configUrl) : null
                };
                if (gacsIpcMessage.Headers != null)
                {
                    foreach (var element in gacsIpcMessage.Headers)
                    {
                        // Headers are copied exactly as given in the message.
                        webRequest.Headers.Add(element.Key, element.Value);
                    }
                }
                string secondaryToken = string.Empty;

                IAuthenticatingDeliveryWebService authenticatingWebService = new AuthenticatingAuthManDeliveryWebService(AuthManager.CreateConnection(), new BasicAuthManDeliveryWebService());
                // The token from the out argument is discarded; only the response is returned.
                return authenticatingWebService.SendAndReceiveWithToken(webRequest, false, out secondaryToken);
            }
            catch (Exception ex)
            {
                Tracer.Misc.LogErrorWithAOT(Config.SupportabilityAuthentication, "Error occurred while making authenticated GACS request", ex);
                return null;
            }
        }

        /// <summary>
        /// Cloud counterpart of GetGacsResponseForOnPrem; the request is built the same way but
        /// sent through the AML delivery stack over AuthmanLiteController.
        /// </summary>
        public static DSWebResponse GetGacsResponseForCloud(GacsIpcMessage gacsIpcMessage)
        {
            UtilityDotNet.StoreInfo storeInfo = cwaHelper.GetGacsStoreInfo();
            try
            {
                var webRequest = new DSWebRequest(new Uri(gacsIpcMessage.Url))
                {
                    ReferenceUri = storeInfo.configUrl != null ? new Uri(storeInfo.configUrl) : null
                };
                if (gacsIpcMessage.Headers != null)
                {
                    foreach (var element in gacsIpcMessage.Headers)
                    {
                        webRequest.Headers.Add(element.Key, element.Value);
                    }
                }
                string secondaryToken = string.Empty;

                var deliveryServicesSet = new DeliveryServicesSet(new AuthenticatingAMLDeliveryWebService(new BasicAMLDeliveryWebService(AuthmanLiteController.Instance)));
                // As with on-prem, the token is discarded and the response or null is what the
                // caller gets.
                return deliveryServicesSet.SendReceiveWithToken(webRequest, false, out secondaryToken);
            }
            catch (Exception ex)
            {
                Tracer.Misc.LogErrorWithAOT(Config.SupportabilityAuthentication, "Error occurred while making authenticated GACS request", ex);
                return null;
            }
        }
        
        /// <summary>
        /// Packs userId, deviceId (host name), deviceName and deviceIp into a JSON object, then
        /// Base64-encodes its UTF-8 bytes. Any failure yields an empty string.
        /// </summary>
        private static string GetEncodedHeadersInfo(string userSid)
        {
            string headerInfoEncoded = string.Empty;
            try
            {
                var headerData = new Dictionary<string, string>()
                {
                    { "userId", userSid },
                    { "deviceId", Dns.GetHostName()},
                    { "deviceName", GetDeviceName()},
                    { "deviceIp", HostIPAddr.GetClientIPAddress() },
                };

                string headerInfoSerialized = JsonConvert.SerializeObject(headerData);
                Tracer.Misc.Trace($"Serialized header info: {headerInfoSerialized}.");

                headerInfoEncoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(headerInfoSerialized));
            }
            catch (Exception ex) 
            {
                Tracer.Misc.Error($"Error occurred while encoding header info: {ex}.");
            }
            return headerInfoEncoded;
        }

        /// <summary>
        /// Reads SystemProductName from the local machine's SystemInformation registry key. A
        /// missing key leaves the result empty.
        /// </summary>
        private static string GetDeviceName()
        {
            string deviceName = string.Empty;
            try
            {
                const string rkSystem = @"SYSTEM\CurrentControlSet\Control\SystemInformation";
                using (RegistryKey regSystem = Registry.LocalMachine.OpenSubKey(rkSystem))
                {
                    if (regSystem != null)
                    {
                        // A missing value makes the result null. A value that is not a string
                        // throws InvalidCastException, which is caught and leaves the name empty.
                        deviceName = (string)regSystem.GetValue(@"SystemProductName");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Misc.Error($"Error occurred while fetching device name from registry: {ex}.");
            }

            Tracer.Misc.Trace($"Device name: {deviceName}.");

            return deviceName;
        }

        /// <summary>
        /// Describes the provider as JSON with one or two URL fields, then Base64-encodes it for
        /// the Obrotro-Client-Url header. Cloud accounts give workspaceURL, custom portals give
        /// webstoreURL, and other stores give storefrontURL plus gatewayURL when a gateway is
        /// known.
        /// </summary>
        public static string GetEncodedClientUrl(IProvider provider)
        {
            string clientUrl = string.Empty;
            // Read before the try, so a null provider throws to the caller instead of returning an
            // empty string.
            string providerUrl = provider.ConfigURL;
            try
            {
                ClientUrl clientInfoObj = null;

                // A null from IsCloudAccount counts as not cloud, so such a provider falls through
                // to the later checks.
                if (provider.IsCloudAccount() ?? false)
                {
                    clientInfoObj = new ClientUrl()
                    {
                        workspaceURL = providerUrl,
                    };
                }
                else if (provider is CustomPortalProvider)
                {
                    clientInfoObj = new ClientUrl()
                    {
                        webstoreURL = providerUrl,
                    };
                }
                else
                {
                    // A buffer with capacity 260 is handed over for GetCurrentGatewayforStore to
                    // fill with the store's current gateway.
                    StringBuilder gatewayurl = new StringBuilder(260);
                    AppReceiver.GetCurrentGatewayforStore(providerUrl, gatewayurl);
                    //Irrespective whether it is non-authenticated or authenticated store, clientURL should be populated in this way.
                    if (string.IsNullOrEmpty(gatewayurl?.ToString()))
                    {
                        clientInfoObj = new ClientUrl()
                        {
                            storefrontURL = providerUrl,
                        };
                    }
                    else
                    {
                        // The gateway is cut down to scheme, host and port by GetConfigUrl; for
                        // example, an https gateway with a path becomes scheme, host and ":443".
                        clientInfoObj = new ClientUrl()
                        {
                            storefrontURL = providerUrl,
                            gatewayURL = GetConfigUrl(gatewayurl.ToString()),

                        };
                    }
                }

                // Ignoring default values drops the null URL fields, so a cloud provider
                // serializes to just a workspaceURL property.
                var jsonSetting = new JsonSerializerSettings()
                {
                    DefaultValueHandling = DefaultValueHandling.Ignore
                };

                if (clientInfoObj == null)
                {
                    return clientUrl;
                }

                var clientInfoObjSerialized = JsonConvert.SerializeObject(clientInfoObj, jsonSetting);
                Tracer.Misc.Trace($"Serialized client url for {providerUrl}: {clientInfoObjSerialized}.");

                clientUrl = Convert.ToBase64String(Encoding.UTF8.GetBytes(clientInfoObjSerialized));
            }
            catch (Exception ex)
            {
                Tracer.Misc.Error($"Error occurred while getting client url: {ex}.");
            }

            return clientUrl;
        }

        public static string GetConfigUrl(string configUrl, bool includePort = true)
        {
            string baseUrl = string.Empty;
            try
            {
                Uri url = new Uri(configUrl);
                baseUrl = url.Scheme + "://" + url.Host;
                if (includePort)
                {
                    // Uri.Port gives the scheme's default port when none is written, so the port
                    // is always present when includePort is true.
                    baseUrl += $":{url.Port}";
                }
            }
            catch (Exception ex)
            {
                Tracer.Misc.Error($"Error occurred while preparing url (ConfigUrl:{configUrl}, IncludePort:{includePort}): {ex}.");
            }

            Tracer.Misc.Trace($"Config url for {configUrl} (IncludePort={includePort}): {baseUrl}.");

            return baseUrl;
        }

        /// <summary>
        /// Returns whole seconds since 1970-01-01 UTC as a string, or an empty string if that
        /// fails.
        /// </summary>
        public static string GetTimeStamp()
        {
            try
            {
                var utcTime = DateTime.UtcNow;  //Get current UTC Time
                var timeSpan = utcTime - new DateTime(1970, 1, 1);    //Get timespan since 1st Jan,1970
                // Floor drops the fraction: 86400.9 elapsed seconds become "86400".
                var seconds = Math.Floor(timeSpan.TotalSeconds);

                return seconds.ToString();
            }
            catch (Exception ex)
            {
                Tracer.Misc.Error($"Error occurred while generating timestamp: {ex}.");
            }

            return string.Empty;
        }

        /// <summary>
        /// True only for a non-null provider that reports IsCloudAccount as exactly false and is
        /// not a CustomPortalProvider. A null from IsCloudAccount fails the == false test, so such
        /// a provider is not treated as on-prem.
        /// </summary>
        public static bool IsOnPremStore(IProvider provider)
        {
            bool isOnPremStore = false;
            try
            {
                isOnPremStore = provider != null && provider.IsCloudAccount() == false && provider is not CustomPortalProvider;
            }
            catch(Exception ex)
            {
                Tracer.Misc.Error($"Error occurred while checking if provider is on-prem store: {ex}.");
            }

            Tracer.Misc.Trace($"Is on-prem store (ConfigUrl:{provider?.ConfigURL}): {isOnPremStore}.");

            return isOnPremStore;
        }
    }
}

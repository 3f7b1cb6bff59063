// Stand-in for the native GACS client service (LibGacsClientService.Net): a small working replacement
// that asks an app-configuration service over HTTP for JSON documents.
//
// Service address (no fixed address; with none set, every call answers an error):
//   GACS_SERVICE_URL          production base URL, e.g. https://gacs.example/api
//   GACS_STAGING_SERVICE_URL  staging base URL, used when the environment asked for is staging
// A handle remembers the base URL and the address of its discovery; the public-document and finalize
// calls go to that base URL.
//
// Requests (all answers are JSON; a non-2xx status is an error):
//   GET  {base}/discovery?address=<email, domain or URL>[&<additionalParams>...]
//        -> { "storeAdditionAllowType": "multiple" | "single",
//             "serviceUrls": [ { "url", "match", "settingsAvailability", "storeAdditionAllowType" } ],
//             "allowedWebStoreUrls": [ { "url", "match" } ],
//             "preferredServiceUrl": { "url", "match" } }
//        success carries a new client handle (a GUID made here) and the document.
//   GET  {base}/public?address=<discovery address>&storeType=<workspace|gateway|cloudCustomPortal>
//        &configUrl=<url>&gatewayUrl=<url or empty>&authDomain=<domain>&channel=stable[&<additionalParameters>...]
//        -> { "settingsPayload": <string or any JSON>, "settingType": "...",
//             "requiresClientAuthentication": true | false, "customerId": "..." }
//   POST {base}/finalize   body { "address", "storeType", "configUrl", "gatewayUrl", "authDomain", "userId" }
//        -> { "handle": "<new handle id>" }
//
// Error codes in GacsErrorCLI.Code: 1 no service address set, 2 missing argument (handle, store or
// user), 3 the request failed (no answer), 4 the answer is not the expected document; otherwise the
// HTTP status code the service answered.
// Each call runs on a thread-pool thread and invokes its callback exactly once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CtxGacs.CLI;
using CtxUtils.CLI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LibGacsClientService.Net
{
    public class GacsClientService
    {
        private const int ErrorServiceNotConfigured = 1;
        private const int ErrorMissingArgument = 2;
        private const int ErrorRequestFailed = 3;
        private const int ErrorInvalidDocument = 4;

        private static readonly GacsClientService sharedService = new GacsClientService();

        private static readonly System.Net.Http.HttpClient httpClient = new System.Net.Http.HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        private GacsClientService()
        {
        }

        public static GacsClientService SharedService()
        {
            return sharedService;
        }

        public void AsyncFetchDiscoveryDocument(string address, GacsEnvironmentCLI environment, Dictionary<string, string> additionalParams, GacsFetchDiscoveryDocumentCallbackCLI callback)
        {
            Run(() => FetchDiscoveryDocument(address, environment, additionalParams),
                error => new GacsFetchDiscoveryDocumentResultCLI { IsSuccess = false, Error = error },
                result => callback?.Invoke(result));
        }

        public void AsyncFetchPublicDocument(IGacsClientHandleCLI handle, IGacsStoreCLI store, GacsChannelCLI channel, Dictionary<string, string> additionalParameters, GacsFetchPublicDocumentCallbackCLI callback)
        {
            Run(() => FetchPublicDocument(handle, store, channel, additionalParameters),
                error => new GacsFetchPublicDocumentResultCLI { IsSuccess = false, Error = error },
                result => callback?.Invoke(result));
        }

        public void AsyncFinalizeConfigurationAndGetHandle(IGacsClientHandleCLI originalHandle, IGacsStoreCLI store, IGacsUserCLI user, GacsConfigurationCallbackCLI callback)
        {
            Run(() => FinalizeConfiguration(originalHandle, store, user),
                error => new GacsGetHandleResultCLI { IsSuccess = false, Error = error },
                result => callback?.Invoke(result));
        }

        /// <summary>
        /// Runs the work off the caller's thread and hands its result, or the error it failed with, to
        /// the callback once.
        /// </summary>
        private static void Run<T>(Func<T> work, Func<GacsErrorCLI, T> failure, Action<T> callback)
        {
            Task.Run(() =>
            {
                T result;
                try
                {
                    result = work();
                }
                catch (Exception ex)
                {
                    // Anything but a GacsException comes from reading fields of an unexpected answer.
                    int code = ex is GacsException gacsException ? gacsException.Code : ErrorInvalidDocument;
                    CtxUtilsLoggerCLI.LogError($"GACS request failed ({code}): {ex.Message}");
                    result = failure(new GacsErrorCLI { Code = code, Description = ex.Message });
                }

                try
                {
                    callback(result);
                }
                catch (Exception ex)
                {
                    CtxUtilsLoggerCLI.LogError($"GACS callback threw: {ex}");
                }
            });
        }

        private static GacsFetchDiscoveryDocumentResultCLI FetchDiscoveryDocument(string address, GacsEnvironmentCLI environment, Dictionary<string, string> additionalParams)
        {
            if (string.IsNullOrWhiteSpace(address))
            {
                throw new GacsException(ErrorMissingArgument, "No address to discover.");
            }

            bool staging = environment == GacsEnvironmentCLI.GacsEnvironmentStaging;
            string baseUrl = GetServiceBaseUrl(staging);
            var query = new Dictionary<string, string> { { "address", address } };
            AddParameters(query, additionalParams);

            string body = Send(System.Net.Http.HttpMethod.Get, baseUrl + "/discovery" + ToQuery(query), null);
            GacsDiscoveryDocumentCLI document;
            try
            {
                document = JsonConvert.DeserializeObject<GacsDiscoveryDocumentCLI>(body);
            }
            catch (JsonException ex)
            {
                throw new GacsException(ErrorInvalidDocument, "The discovery document is not valid JSON: " + ex.Message);
            }

            if (document == null)
            {
                throw new GacsException(ErrorInvalidDocument, "The discovery document is empty.");
            }

            var handle = new GacsClientHandleCLI(Guid.NewGuid().ToString("N"), baseUrl, address);
            CtxUtilsLoggerCLI.LogInfo($"Discovery document fetched for {address}, handle {handle.HandleString}.");
            return new GacsFetchDiscoveryDocumentResultCLI { IsSuccess = true, Document = document, ClientHandle = handle };
        }

        private static GacsFetchPublicDocumentResultCLI FetchPublicDocument(IGacsClientHandleCLI handle, IGacsStoreCLI store, GacsChannelCLI channel, Dictionary<string, string> additionalParameters)
        {
            GacsClientHandleCLI clientHandle = RequireHandle(handle);
            GacsStoreCLI gacsStore = RequireStore(store);
            var query = new Dictionary<string, string>
            {
                { "address", clientHandle.Address },
                { "storeType", ToStoreTypeName(gacsStore.StoreType) },
                { "configUrl", gacsStore.ConfigUrl },
                { "gatewayUrl", gacsStore.GatewayUrl ?? string.Empty },
                { "authDomain", gacsStore.AuthDomain },
                { "channel", channel == GacsChannelCLI.GacsChannelStable ? "stable" : channel.ToString() }
            };
            AddParameters(query, additionalParameters);

            JObject answer = ParseObject(Send(System.Net.Http.HttpMethod.Get, clientHandle.ServiceBaseUrl + "/public" + ToQuery(query), null));
            JToken payload = answer["settingsPayload"];
            var document = new GacsPublicDocumentCLI
            {
                SettingsPayloadString = payload == null || payload.Type == JTokenType.Null ? null
                    : payload.Type == JTokenType.String ? (string)payload : payload.ToString(Formatting.None),
                SettingType = (string)answer["settingType"],
                RequiresClientAuthentication = (bool?)answer["requiresClientAuthentication"] ?? false,
                ObrotroCloudCustomerId = (string)answer["customerId"]
            };
            CtxUtilsLoggerCLI.LogInfo($"Public document fetched for store {gacsStore.ConfigUrl}.");
            return new GacsFetchPublicDocumentResultCLI { IsSuccess = true, Document = document };
        }

        private static GacsGetHandleResultCLI FinalizeConfiguration(IGacsClientHandleCLI originalHandle, IGacsStoreCLI store, IGacsUserCLI user)
        {
            GacsClientHandleCLI clientHandle = RequireHandle(originalHandle);
            GacsStoreCLI gacsStore = RequireStore(store);
            if (!(user is GacsUserCLI gacsUser))
            {
                throw new GacsException(ErrorMissingArgument, "No user to finalize the configuration for.");
            }

            var request = new JObject
            {
                ["address"] = clientHandle.Address,
                ["storeType"] = ToStoreTypeName(gacsStore.StoreType),
                ["configUrl"] = gacsStore.ConfigUrl,
                ["gatewayUrl"] = gacsStore.GatewayUrl,
                ["authDomain"] = gacsStore.AuthDomain,
                ["userId"] = gacsUser.UserId
            };

            JObject answer = ParseObject(Send(System.Net.Http.HttpMethod.Post, clientHandle.ServiceBaseUrl + "/finalize", request.ToString(Formatting.None)));
            string handleString = (string)answer["handle"];
            if (string.IsNullOrWhiteSpace(handleString))
            {
                throw new GacsException(ErrorInvalidDocument, "The finalize answer carries no handle.");
            }

            CtxUtilsLoggerCLI.LogInfo($"Configuration finalized for store {gacsStore.ConfigUrl}, handle {handleString}.");
            return new GacsGetHandleResultCLI
            {
                IsSuccess = true,
                Handle = new GacsClientHandleCLI(handleString, clientHandle.ServiceBaseUrl, clientHandle.Address)
            };
        }

        private static string GetServiceBaseUrl(bool staging)
        {
            string variable = staging ? "GACS_STAGING_SERVICE_URL" : "GACS_SERVICE_URL";
            string baseUrl = Environment.GetEnvironmentVariable(variable);
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                throw new GacsException(ErrorServiceNotConfigured, $"No GACS service address: {variable} is not set.");
            }

            return baseUrl.Trim().TrimEnd('/');
        }

        private static GacsClientHandleCLI RequireHandle(IGacsClientHandleCLI handle)
        {
            if (handle is GacsClientHandleCLI clientHandle)
            {
                return clientHandle;
            }

            throw new GacsException(ErrorMissingArgument, "No client handle of this service.");
        }

        private static GacsStoreCLI RequireStore(IGacsStoreCLI store)
        {
            if (store is GacsStoreCLI gacsStore)
            {
                return gacsStore;
            }

            throw new GacsException(ErrorMissingArgument, "No store.");
        }

        private static string ToStoreTypeName(GacsStoreTypeCLI storeType)
        {
            switch (storeType)
            {
                case GacsStoreTypeCLI.GacsStoreTypeGateway:
                    return "gateway";
                case GacsStoreTypeCLI.GacsStoreTypeCloudCustomPortal:
                    return "cloudCustomPortal";
                default:
                    return "workspace";
            }
        }

        private static void AddParameters(Dictionary<string, string> query, Dictionary<string, string> parameters)
        {
            if (parameters == null)
            {
                return;
            }

            foreach (var parameter in parameters)
            {
                query[parameter.Key] = parameter.Value;
            }
        }

        private static string ToQuery(Dictionary<string, string> query)
        {
            return "?" + string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
        }

        private static JObject ParseObject(string body)
        {
            try
            {
                return JObject.Parse(body);
            }
            catch (JsonException ex)
            {
                throw new GacsException(ErrorInvalidDocument, "The answer is not a JSON object: " + ex.Message);
            }
        }

        /// <summary>
        /// Sends one request and answers the body of a 2xx response.
        /// </summary>
        private static string Send(System.Net.Http.HttpMethod method, string url, string jsonBody)
        {
            CtxUtilsLoggerCLI.LogInfo($"{method} {url}");
            try
            {
                using (var request = new System.Net.Http.HttpRequestMessage(method, url))
                {
                    if (jsonBody != null)
                    {
                        request.Content = new System.Net.Http.StringContent(jsonBody, Encoding.UTF8, "application/json");
                    }

                    using (var response = httpClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new GacsException((int)response.StatusCode, $"The service answered {(int)response.StatusCode} {response.ReasonPhrase}.");
                        }

                        return body;
                    }
                }
            }
            catch (GacsException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new GacsException(ErrorRequestFailed, $"The request to {url} failed: {ex.Message}");
            }
        }

        private class GacsException : Exception
        {
            public GacsException(int code, string message)
                : base(message)
            {
                Code = code;
            }

            public int Code { get; }
        }
    }
}

// Stand-in for the host's configuration helpers (Dazzle.ConfigUtils): branding, the store list's
// gateways, the account-migration settings, GACS endpoint normalisation, and the GACS v2 admin-settings
// fetch (a real HTTP GET whose answer is written as config_from_admin.json) and its removal.
using System;
using System.IO;
using System.Net.Http;
using CWAConfigManager;
using Dazzle.Logger;
using Dazzle.Model;
using Newtonsoft.Json.Linq;

namespace Dazzle
{
    public static class ConfigUtils
    {
        private const string AdminSettingsFileName = "config_from_admin.json";
        private static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// The storage folder GacsHandler reads the admin settings from (same path expression).
        /// </summary>
        private static string AdminSettingsPath
        {
            get
            {
                var gacsFolder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Obrotro\Receiver\Storage");
                return System.IO.Path.Combine(gacsFolder, AdminSettingsFileName);
            }
        }

        public static string GetBrandName()
        {
            return BrandingHelper.BrandingHelper.BrandName;
        }

        public static string GetBrandingType()
        {
            return BrandingHelper.BrandingHelper.BrandingType;
        }

        public static ICtxAccountMigrationSetting GetAccountMigrationSettingStub()
        {
            return new CtxAccountMigrationSetting();
        }

        /// <summary>
        /// The gateway of the store with this service record id in the host's store list; empty
        /// when the store or its gateway is unknown.
        /// </summary>
        public static string GetDefaultLogonPointBySrIdFromRegistry(string serviceRecordId)
        {
            return GlobalState.Instance.FindByServiceRecordId(serviceRecordId)?.GatewayUrl ?? string.Empty;
        }

        /// <summary>
        /// Trims a GACS settings endpoint from discovery; anything that is not an absolute http or
        /// https URL (including null) is no endpoint and gives an empty string.
        /// </summary>
        public static string GetWorkspaceGacsSettingsEndPoint(string url)
        {
            string endpoint = url?.Trim();
            if (string.IsNullOrEmpty(endpoint)
                || !Uri.TryCreate(endpoint, UriKind.Absolute, out Uri uri)
                || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            {
                return string.Empty;
            }

            return endpoint;
        }

        /// <summary>
        /// The shared-config library takes the admin settings from here; there is none in this
        /// host, so the request is only traced.
        /// </summary>
        public static void CWAShareConfigSdkInit(string gacsConfig)
        {
            Tracer.GACS.Trace("CWAShareConfigSdkInit(" + gacsConfig + ")");
        }

        /// <summary>
        /// Takes a StoreInformation JSON (PublicGACSEndpoint, PrivateGACSEndpoint, StoreId, ConfigUrl,
        /// AuthCall, GacsHeaders) and GETs the public endpoint, or the private one when AuthCall is
        /// true, with the non-empty GacsHeaders as HTTP headers. A successful answer's body replaces
        /// config_from_admin.json. Every failure is traced and leaves the file as it was.
        /// </summary>
        public static void FetchAppConfigV2Settings(string storeInformationJson)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(storeInformationJson))
                {
                    Tracer.GACS.Error("FetchAppConfigV2Settings: no store information, nothing fetched.");
                    return;
                }

                JObject storeInformation = JObject.Parse(storeInformationJson);
                bool authCall = storeInformation.Value<bool?>("AuthCall") ?? false;
                string endpoint = storeInformation.Value<string>(authCall ? "PrivateGACSEndpoint" : "PublicGACSEndpoint");
                if (string.IsNullOrWhiteSpace(endpoint))
                {
                    Tracer.GACS.Error("FetchAppConfigV2Settings: no " + (authCall ? "private" : "public") + " endpoint, nothing fetched.");
                    return;
                }

                using (var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Get, endpoint))
                {
                    JObject headers = storeInformation["GacsHeaders"] as JObject;
                    AddHeader(request, headers, "ObrotroClientUrl", "Obrotro-Client-Url");
                    AddHeader(request, headers, "ObrotroClientDeviceId", "Obrotro-Client-DeviceId");
                    AddHeader(request, headers, "ObrotroTransactionId", "Obrotro-TransactionId");
                    AddHeader(request, headers, "ObrotroAuthdomain", "Obrotro-AuthDomain");
                    AddHeader(request, headers, "Authorization", "Authorization");

                    Tracer.GACS.Trace("FetchAppConfigV2Settings: GET " + endpoint);
                    using (HttpResponseMessage response = httpClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            Tracer.GACS.Error("FetchAppConfigV2Settings: " + endpoint + " answered " + (int)response.StatusCode + ".");
                            return;
                        }

                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        string path = AdminSettingsPath;
                        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                        File.WriteAllText(path, body);
                        Tracer.GACS.Trace("FetchAppConfigV2Settings: settings written to " + path);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error("FetchAppConfigV2Settings failed.", ex);
            }
        }

        /// <summary>
        /// Removes config_from_admin.json.
        /// </summary>
        public static void DeleteSharedConfigFiles(bool allFiles)
        {
            try
            {
                string path = AdminSettingsPath;
                if (File.Exists(path))
                {
                    File.Delete(path);
                    Tracer.GACS.Trace("DeleteSharedConfigFiles: deleted " + path);
                }
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error("DeleteSharedConfigFiles failed.", ex);
            }
        }

        private static void AddHeader(HttpRequestMessage request, JObject headers, string key, string headerName)
        {
            string value = headers?.Value<string>(key);
            if (!string.IsNullOrEmpty(value))
            {
                request.Headers.TryAddWithoutValidation(headerName, value);
            }
        }
    }
}

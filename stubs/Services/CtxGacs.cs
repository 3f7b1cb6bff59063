// Stand-in for the native GACS client's object model (CtxGacs.CLI): handles, stores, users, the
// documents and results the replacement service (LibGacsClientService.Net) hands to its callbacks.
using System;
using System.Collections.Generic;
using CtxNetworking.CLI;

namespace CtxGacs.CLI
{
    public enum GacsEnvironmentCLI
    {
        GacsEnvironmentProduction,
        GacsEnvironmentStaging
    }

    public enum GacsChannelCLI
    {
        GacsChannelStable
    }

    public enum GacsStoreTypeCLI
    {
        GacsStoreTypeWorkspace,
        GacsStoreTypeGateway,
        GacsStoreTypeCloudCustomPortal
    }

    /// <summary>
    /// A client session with the configuration service; HandleString is its id.
    /// </summary>
    public interface IGacsClientHandleCLI
    {
        string HandleString { get; }
    }

    /// <summary>
    /// A store the settings are asked for (built by GacsStoreFactoryCLI).
    /// </summary>
    public interface IGacsStoreCLI
    {
    }

    /// <summary>
    /// The user a configuration is finalized for (built by GacsUserFactoryCLI).
    /// </summary>
    public interface IGacsUserCLI
    {
    }

    public static class GacsStoreFactoryCLI
    {
        /// <summary>
        /// gatewayUrl may be null; a null configUrl throws.
        /// </summary>
        public static IGacsStoreCLI CreateStore(GacsStoreTypeCLI storeType, UrlComponentsCLI configUrl, UrlComponentsCLI gatewayUrl, string authDomain)
        {
            if (configUrl == null)
            {
                throw new ArgumentNullException(nameof(configUrl));
            }

            return new GacsStoreCLI(storeType, configUrl.ToString(), gatewayUrl?.ToString(), authDomain ?? string.Empty);
        }
    }

    public static class GacsUserFactoryCLI
    {
        /// <summary>
        /// A blank user id throws.
        /// </summary>
        public static IGacsUserCLI CreateUser(string userId)
        {
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new ArgumentException("A user id is required.", nameof(userId));
            }

            return new GacsUserCLI(userId);
        }
    }

    public class GacsErrorCLI
    {
        public int Code { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// A URL of the discovery document and how it is matched ("match" in the service's JSON).
    /// </summary>
    public class GacsUrlCLI
    {
        public string Url { get; set; }

        public string Match { get; set; }
    }

    /// <summary>
    /// A store URL of the discovery document, with whether settings exist for it and how many stores may be added.
    /// </summary>
    public class GacsServiceUrlCLI : GacsUrlCLI
    {
        public string SettingsAvailability { get; set; }

        public string StoreAdditionAllowType { get; set; }
    }

    /// <summary>
    /// Deserialized from the service's discovery JSON (property names match its keys case-insensitively).
    /// </summary>
    public class GacsDiscoveryDocumentCLI
    {
        public string StoreAdditionAllowType { get; set; }

        public List<GacsServiceUrlCLI> ServiceURLs { get; set; }

        public List<GacsUrlCLI> AllowedWebStoreURLs { get; set; }

        public GacsUrlCLI PreferredServiceUrl { get; set; }
    }

    public class GacsPublicDocumentCLI
    {
        public string SettingsPayloadString { get; set; }

        public string SettingType { get; set; }

        public bool RequiresClientAuthentication { get; set; }

        public string ObrotroCloudCustomerId { get; set; }
    }

    public class GacsFetchDiscoveryDocumentResultCLI
    {
        public bool IsSuccess { get; set; }

        public GacsDiscoveryDocumentCLI Document { get; set; }

        public IGacsClientHandleCLI ClientHandle { get; set; }

        public GacsErrorCLI Error { get; set; }
    }

    public class GacsFetchPublicDocumentResultCLI
    {
        public bool IsSuccess { get; set; }

        public GacsPublicDocumentCLI Document { get; set; }

        public GacsErrorCLI Error { get; set; }
    }

    public class GacsGetHandleResultCLI
    {
        public bool IsSuccess { get; set; }

        public IGacsClientHandleCLI Handle { get; set; }

        public GacsErrorCLI Error { get; set; }
    }

    public delegate void GacsFetchDiscoveryDocumentCallbackCLI(GacsFetchDiscoveryDocumentResultCLI result);

    public delegate void GacsFetchPublicDocumentCallbackCLI(GacsFetchPublicDocumentResultCLI result);

    public delegate void GacsConfigurationCallbackCLI(GacsGetHandleResultCLI result);

    /// <summary>
    /// A handle of the replacement service: the service address it was made against and the
    /// discovery address it belongs to.
    /// </summary>
    internal class GacsClientHandleCLI : IGacsClientHandleCLI
    {
        internal GacsClientHandleCLI(string handleString, string serviceBaseUrl, string address)
        {
            HandleString = handleString;
            ServiceBaseUrl = serviceBaseUrl;
            Address = address;
        }

        public string HandleString { get; }

        internal string ServiceBaseUrl { get; }

        internal string Address { get; }

        public override string ToString()
        {
            return HandleString;
        }
    }

    internal class GacsStoreCLI : IGacsStoreCLI
    {
        internal GacsStoreCLI(GacsStoreTypeCLI storeType, string configUrl, string gatewayUrl, string authDomain)
        {
            StoreType = storeType;
            ConfigUrl = configUrl;
            GatewayUrl = gatewayUrl;
            AuthDomain = authDomain;
        }

        internal GacsStoreTypeCLI StoreType { get; }

        internal string ConfigUrl { get; }

        internal string GatewayUrl { get; }

        internal string AuthDomain { get; }
    }

    internal class GacsUserCLI : IGacsUserCLI
    {
        internal GacsUserCLI(string userId)
        {
            UserId = userId;
        }

        internal string UserId { get; }
    }
}

// Stand-in for the host's store model (Dazzle.Model): the provider (one configured store) and global
// state contracts, and the host's in-memory store list that the other stand-ins answer from.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CtxGacs.CLI;

namespace Dazzle.Model
{
    public enum ProviderType
    {
        OnPremise = 0,
        Cloud = 1
    }

    /// <summary>
    /// Workspace and CustomPortal exist so a store list entry can be something other than a
    /// StoreFront store; the module itself only tests for StoreFront.
    /// </summary>
    public enum StoreType
    {
        StoreFront,
        Workspace,
        CustomPortal
    }

    /// <summary>
    /// None is the initial state; a migrated store moves to Enabled and then may become
    /// OnboardingScreenPending.
    /// </summary>
    public enum WSMigrationState
    {
        None = 0,
        Enabled = 1,
        OnboardingScreenPending = 2
    }

    /// <summary>
    /// The accounts endpoints parsed from a store's discovery (name to value), as the page sends them.
    /// </summary>
    public class RoamingAccountsEndpoints : Dictionary<string, object>
    {
    }

    public class UserInfo
    {
        public string UserSID { get; set; }
    }

    public interface IProvider
    {
        string ServiceRecordId { get; }

        string ConfigURL { get; }

        string StoreName { get; }

        StoreType StoreType { get; }

        IGacsClientHandleCLI GacsClientHandle { get; set; }

        WSMigrationState WSMigrationStatus { get; set; }

        string WSMigrationUrl { get; set; }

        uint MigrationSkipCount { get; set; }

        bool? IsCloudAccount();

        bool GetWebCookies(bool refresh);

        UserInfo GetUserInfo(bool refresh = false);

        bool GetDisabledByGACS();

        string GetStoreAdditionAllowType();

        void SetStoreAdditionAllowType(string storeAdditionAllowType);

        string GetPublicGACSSettingsEndpoint();

        void SetPublicGACSSettingsEndpoint(string endpoint);

        string GetPrivateGACSSettingsEndpoint();

        void SetPrivateGACSSettingsEndpoint(string endpoint);
    }

    public interface IGlobalState
    {
        ObservableCollection<IProvider> Providers { get; }

        IProvider CurrentProvider { get; }
    }

    /// <summary>
    /// One store in the host's list. Besides what IProvider exposes, it carries the store data the
    /// other stand-ins read (gateway, first-time-use URL, customer id, session-recording URLs,
    /// account-migration settings). Every value is set by the host.
    /// </summary>
    public class StoreProvider : IProvider
    {
        private string publicGacsSettingsEndpoint;
        private string privateGacsSettingsEndpoint;
        private string storeAdditionAllowType;

        public string ServiceRecordId { get; set; }

        public string ConfigURL { get; set; }

        public string StoreName { get; set; }

        public StoreType StoreType { get; set; } = StoreType.StoreFront;

        public IGacsClientHandleCLI GacsClientHandle { get; set; }

        public WSMigrationState WSMigrationStatus { get; set; } = WSMigrationState.None;

        public string WSMigrationUrl { get; set; }

        public uint MigrationSkipCount { get; set; }

        /// <summary>
        /// True for a cloud store, false for an on-premises one, null while unknown.
        /// </summary>
        public bool? CloudAccount { get; set; }

        public bool UsesWebCookies { get; set; }

        public UserInfo UserInfo { get; set; }

        public bool DisabledByGACS { get; set; }

        public string GatewayUrl { get; set; }

        public string FtuUrl { get; set; }

        public string CustomerId { get; set; }

        public string AuthDomain { get; set; }

        public string StoreId { get; set; }

        /// <summary>
        /// Whether the store's app-configuration settings need a signed-in user; null while unknown.
        /// </summary>
        public bool? RequiresClientAuthentication { get; set; }

        public string SessionRecordingPolicy { get; set; }

        public string SessionRecordingCloudEndpointsService { get; set; }

        /// <summary>
        /// The Workspace URL an administrator set for migrating this store; null for none.
        /// </summary>
        public string MigrationSettingWorkspaceUrl { get; set; }

        /// <summary>
        /// The date after which an administrator retires this store; null for none.
        /// </summary>
        public DateTime? MigrationSettingValidToDate { get; set; }

        public bool? IsCloudAccount()
        {
            return CloudAccount;
        }

        public bool GetWebCookies(bool refresh)
        {
            return UsesWebCookies;
        }

        public UserInfo GetUserInfo(bool refresh = false)
        {
            return UserInfo;
        }

        public bool GetDisabledByGACS()
        {
            return DisabledByGACS;
        }

        public string GetStoreAdditionAllowType()
        {
            return storeAdditionAllowType;
        }

        public void SetStoreAdditionAllowType(string storeAdditionAllowType)
        {
            this.storeAdditionAllowType = storeAdditionAllowType;
        }

        public string GetPublicGACSSettingsEndpoint()
        {
            return publicGacsSettingsEndpoint;
        }

        public void SetPublicGACSSettingsEndpoint(string endpoint)
        {
            publicGacsSettingsEndpoint = endpoint;
        }

        public string GetPrivateGACSSettingsEndpoint()
        {
            return privateGacsSettingsEndpoint;
        }

        public void SetPrivateGACSSettingsEndpoint(string endpoint)
        {
            privateGacsSettingsEndpoint = endpoint;
        }

        public override string ToString()
        {
            return StoreName + " (" + ConfigURL + ")";
        }
    }

    /// <summary>
    /// The host's store list and current store. Instance is the list the stand-ins read from.
    /// </summary>
    public class GlobalState : IGlobalState
    {
        public static GlobalState Instance { get; } = new GlobalState();

        public ObservableCollection<IProvider> Providers { get; } = new ObservableCollection<IProvider>();

        public IProvider CurrentProvider { get; set; }

        /// <summary>
        /// The service record id of the store whose app-configuration settings are used, where the
        /// registry does not record one.
        /// </summary>
        public string GacsConfiguredServiceRecordId { get; set; }

        public void Add(IProvider provider)
        {
            Providers.Add(provider);
        }

        public StoreProvider FindByServiceRecordId(string serviceRecordId)
        {
            if (string.IsNullOrWhiteSpace(serviceRecordId))
            {
                return null;
            }

            return Providers.OfType<StoreProvider>().FirstOrDefault(p => string.Equals(p.ServiceRecordId, serviceRecordId, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Matches ignoring case and a trailing '/'.
        /// </summary>
        public StoreProvider FindByConfigUrl(string configUrl)
        {
            if (string.IsNullOrWhiteSpace(configUrl))
            {
                return null;
            }

            string wanted = configUrl.Trim().TrimEnd('/');
            return Providers.OfType<StoreProvider>().FirstOrDefault(p => string.Equals(p.ConfigURL?.Trim().TrimEnd('/'), wanted, StringComparison.OrdinalIgnoreCase));
        }
    }
}

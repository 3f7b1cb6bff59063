// Stand-in for the host's client helper (UtilityDotNet): store records, the first-time-use URL and the
// client id, all answered from the host's store list and settings.
using System;
using Dazzle;
using Dazzle.Model;
using Microsoft.Win32;

namespace UtilityDotNet
{
    /// <summary>
    /// A snapshot of one store's record. The "True"/"False" strings are null while unknown.
    /// </summary>
    public class StoreInfo
    {
        public string serviceRecordId { get; set; }

        public string configUrl { get; set; }

        public string authDomain { get; set; }

        public string cloudAccount { get; set; }

        public string requiresClientAuthentication { get; set; }

        public string customerId { get; set; }

        public string StoreId { get; set; }

        public string PublicGACSEndpoint { get; set; }

        public string PrivateGACSEndpoint { get; set; }

        public string SessionRecordingPolicy { get; set; }

        public string SessionRecordingCloudEndpointsService { get; set; }
    }

    public class CWAHelper
    {
        /// <summary>
        /// Where the module records the service record id of its app-configuration store.
        /// </summary>
        private const string DazzleRegistryPath = @"SOFTWARE\Obrotro\Dazzle";
        private const string GacsConfiguredStoreValue = "GACSConfiguredStoreSRID";

        /// <summary>
        /// Null when the store list has no store with this id.
        /// </summary>
        public StoreInfo GetStoreInfoForServiceRecordId(string serviceRecordId)
        {
            StoreProvider provider = GlobalState.Instance.FindByServiceRecordId(serviceRecordId);
            if (provider == null)
            {
                return null;
            }

            return new StoreInfo
            {
                serviceRecordId = provider.ServiceRecordId,
                configUrl = provider.ConfigURL,
                authDomain = provider.AuthDomain,
                cloudAccount = provider.CloudAccount?.ToString(),
                requiresClientAuthentication = provider.RequiresClientAuthentication?.ToString(),
                customerId = provider.CustomerId,
                StoreId = provider.StoreId,
                PublicGACSEndpoint = provider.GetPublicGACSSettingsEndpoint(),
                PrivateGACSEndpoint = provider.GetPrivateGACSSettingsEndpoint(),
                SessionRecordingPolicy = provider.SessionRecordingPolicy,
                SessionRecordingCloudEndpointsService = provider.SessionRecordingCloudEndpointsService
            };
        }

        /// <summary>
        /// The store whose id the module recorded in the registry, or, where there is none,
        /// GlobalState.GacsConfiguredServiceRecordId; null when neither names a listed store.
        /// </summary>
        public StoreInfo GetGacsStoreInfo()
        {
            string serviceRecordId = null;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DazzleRegistryPath))
                {
                    serviceRecordId = key?.GetValue(GacsConfiguredStoreValue) as string;
                }
            }
            catch (Exception)
            {
                // No registry on this system.
            }

            if (string.IsNullOrWhiteSpace(serviceRecordId))
            {
                serviceRecordId = GlobalState.Instance.GacsConfiguredServiceRecordId;
            }

            return GetStoreInfoForServiceRecordId(serviceRecordId);
        }

        public string GetClientIdForWindows()
        {
            return Config.ClientId;
        }

        /// <summary>
        /// Null when the store is not listed or has no first-time-use URL.
        /// </summary>
        public string GetFtuUrlForServiceRecordId(string serviceRecordId)
        {
            return GlobalState.Instance.FindByServiceRecordId(serviceRecordId)?.FtuUrl;
        }
    }
}

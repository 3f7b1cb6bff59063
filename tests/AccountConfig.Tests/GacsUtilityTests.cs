/*
 * Calls the GACS utilities the host uses directly and checks their results. These are the hybrid
 * store file round trip, registry values that fall back to their defaults, and an empty plugin
 * report.
 */
using System;
using AccountConfig;
using Xunit;

namespace AccountConfig.Tests
{
    /// <summary>
    /// The GACS utilities the host calls directly: the hybrid store file, the registry state (no
    /// registry here, so the defaults) and the installed-plugin report.
    /// </summary>
    [Collection("controller")]
    public class GacsUtilityTests
    {
        [Fact]
        public void HybridStoreFileIsWrittenReadMatchedAndDeleted()
        {
            try
            {
                GACSHybridUtility.WriteHybridGACSStoreInfo(new GACSMeta { StoreFrontURL = "https://sf37.g.test/Obrotro/Store", GatewayURL = "https://gw37.g.test" });

                Assert.True(GACSHybridUtility.IsHybridGACSStorePresent());
                Assert.Equal("https://gw37.g.test", GACSHybridUtility.GetGACSHybridStoresInfo()["https://sf37.g.test/Obrotro/Store"].GatewayURL);
                // Matching ignores the case of scheme and host and a trailing slash; text that is
                // not a URL never matches.
                Assert.True(GACSHybridUtility.IsHybridGACSStore("HTTPS://SF37.G.TEST/Obrotro/Store/"));
                Assert.False(GACSHybridUtility.IsHybridGACSStore("https://other37.g.test"));
                Assert.False(GACSHybridUtility.IsHybridGACSStore("not a url"));

                // The workspace URL wins, and each write replaces the file's one entry.
                GACSHybridUtility.WriteHybridGACSStoreInfo(new GACSMeta { WorkspaceURL = "https://ws37.g.test", StoreFrontURL = "https://sf37.g.test/Obrotro/Store" });
                // The second write keeps a single key, the workspace URL, even though a storefront
                // URL is also set.
                Assert.Equal(new[] { "https://ws37.g.test" }, GACSHybridUtility.GetGACSHybridStoresInfo().Keys);

                GACSHybridUtility.DeleteGACSHybridStoresFile();
                Assert.False(GACSHybridUtility.IsHybridGACSStorePresent());
                Assert.False(GACSHybridUtility.IsHybridGACSStore("https://ws37.g.test"));
            }
            finally
            {
                GACSHybridUtility.DeleteGACSHybridStoresFile();
            }
        }

        [Fact]
        public void GacsRegistryStateIsItsDefaults()
        {
            // Both writes are expected to be lost: the reads below give MinValue and an empty id.
            GacsRegistryUtility.SetCurrentTimeForGacs(GacsRegistryUtility.LastGacsSettingsFetchTime);
            GacsRegistryUtility.SetGACSConfiguredStoreSRID("g38-srid");

            // Defaults: 1800000 ms is 30 minutes between settings fetches, and 86400000 ms is 24
            // hours between discovery refreshes.
            Assert.Equal(1800000d, GacsRegistryUtility.GetGacsSettingsFetchIntervalInMS());
            Assert.Equal(86400000d, GacsRegistryUtility.GetGacsDiscoveryRefreshIntervalInMS());
            Assert.Equal(DateTime.MinValue, GacsRegistryUtility.GetLastUpdatedTime(GacsRegistryUtility.LastGacsSettingsFetchTime));
            Assert.Equal(string.Empty, GacsRegistryUtility.GetGACSConfiguredStoreSRID());
        }

        [Fact]
        public void PluginReportIsEmptyWithoutPluginSettings()
        {
            // Without plugin settings the report is the empty string, not null.
            Assert.Equal(string.Empty, InstalledGacsPluginInfo.GetInstalledGacsPluginInfo());
        }
    }
}

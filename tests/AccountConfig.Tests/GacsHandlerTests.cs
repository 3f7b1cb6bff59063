/*
 * Checks how GacsHandler reacts to host events (AddAccountFlowFinished, LoginFinished,
 * StoreDeletion and Exit). It also covers its two timers, the refresh of every store's settings
 * endpoints, and how discovery results are filed in the storage folder. Stores are put in place
 * with GacsState.Enable and taken out in finally with GacsState.Reset, which also restores the
 * GACS flag and deletes the named files. Any discovery the handler sends to the page is answered
 * inline by a DiscoveryPage, which records each address asked for and must be disposed so its
 * handler leaves the shared web view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using AccountConfig;
using AccountConfigLib;
using Dazzle.Model;
using Newtonsoft.Json.Linq;
using Shared;
using Xunit;

namespace AccountConfig.Tests
{
    /// <summary>
    /// GacsHandler's jobs. Without a registry no store is recorded as the GACS configured store, so
    /// the settings fetches that start from it end early here.
    /// </summary>
    [Collection("controller")]
    public class GacsHandlerTests
    {
        private readonly HostFixture host;

        public GacsHandlerTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void StoreAddedWithoutEndpointsIsDiscoveredThroughItsGateway()
        {
            var store = new StoreProvider { ServiceRecordId = "g33-onprem", ConfigURL = "https://sf33.g.test/Obrotro/S33", StoreName = "S33", CloudAccount = false, GatewayUrl = "https://gw33.g.test/gw", RequiresClientAuthentication = true };
            bool wasEnabled = GacsState.Enable(store);
            // Removes a file left by an earlier run, so the existence check below proves this run
            // wrote it.
            GacsState.Delete("gw33.g.test.json");
            var page = new DiscoveryPage(host, new Dictionary<string, string> { { "https://gw33.g.test:443", DiscoveryPage.Payload("single") } });
            try
            {
                // The assertions follow at once, so the event is expected to finish discovery
                // before SendEvent returns; DiscoveryPage answers within the script call itself.
                EventManager.SendEvent("AddAccountFlowFinished", this, new AddAccountFlowFinishedEventArgs { serviceRecordId = "g33-onprem" });

                Assert.Equal(new[] { "https://gw33.g.test:443" }, page.Addresses);
                Assert.True(File.Exists(Path.Combine(GacsState.Storage, "gw33.g.test.json")));
                // The served payload selects its store with single, which becomes the store's
                // allow type, and carries no endpoints, so the public endpoint stays empty.
                Assert.Equal("single", store.GetStoreAdditionAllowType());
                Assert.Equal(string.Empty, store.GetPublicGACSSettingsEndpoint());

                // No configured store is recorded, so a login fetches nothing.
                EventManager.SendEvent("LoginFinished", this, new LoginFinishedEventArgs { loginInfo = new LoginInfo { serviceRecordId = "g33-onprem" } });
                Assert.Single(page.Addresses);
            }
            finally
            {
                page.Dispose();
                GacsState.Reset(wasEnabled, "gw33.g.test.json");
            }
        }

        /// <summary>
        /// Deleting one store is expected to re-enable the remaining store that GACS disabled,
        /// handing its allow type to the host. It is also expected to remove both of the deleted
        /// store's discovery files: the one named by host alone and the one with the store name
        /// appended.
        /// </summary>
        [Fact]
        public void StoreDeletionEnablesTheLastStoreAndRemovesDiscoveryFiles()
        {
            var deleted = new StoreProvider { ServiceRecordId = "g33-deleted", ConfigURL = "https://del33.g.test", StoreName = "Del33", CloudAccount = true };
            var remaining = new StoreProvider { ServiceRecordId = "g33-remaining", ConfigURL = "https://rem33.g.test", CloudAccount = true, DisabledByGACS = true };
            remaining.SetStoreAdditionAllowType("single");
            string[] files = { "del33.g.test.json", "del33.g.test-Del33.json" };
            bool wasEnabled = GacsState.Enable(deleted, remaining);
            var enabled = new List<ToggleStoreByGACSArgs>();
            EventHandler onEnable = (s, e) => enabled.Add((ToggleStoreByGACSArgs)e);
            AccountConfigController.EnableStoreByGACSHandler += onEnable;
            try
            {
                Directory.CreateDirectory(GacsState.Storage);
                foreach (string file in files)
                {
                    File.WriteAllText(Path.Combine(GacsState.Storage, file), "{}");
                }

                EventManager.SendEvent("StoreDeletion", this, new StoreDeletionEventArgs { serviceRecordId = "g33-deleted", storeUrl = deleted.ConfigURL });

                ToggleStoreByGACSArgs args = Assert.Single(enabled);
                Assert.Equal("g33-remaining", args.ServiceRecordID);
                Assert.Equal("single", args.GACSStoreAllowType);
                Assert.All(files, file => Assert.False(File.Exists(Path.Combine(GacsState.Storage, file))));
            }
            finally
            {
                AccountConfigController.EnableStoreByGACSHandler -= onEnable;
                GacsState.Reset(wasEnabled, files);
            }
        }

        /// <summary>
        /// settingsTimer is private and static, so it is read by reflection; discoveryTimer is
        /// reachable directly.
        /// </summary>
        [Fact]
        public void TimersStartAndExitStopsOnlyTheSettingsTimer()
        {
            bool wasEnabled = GacsState.Enable();
            try
            {
                GacsHandler.FetchSettingsAndStartTimers();
                var settingsTimer = (System.Timers.Timer)typeof(GacsHandler).GetField("settingsTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                Assert.True(settingsTimer.Enabled);
                Assert.Equal(GacsRegistryUtility.GacsDiscoveryRefreshIntervalInMS, GacsHandler.discoveryTimer.Interval);

                // Exit is expected to stop the settings timer and leave the discovery timer
                // running.
                EventManager.SendEvent("Exit", this, EventArgs.Empty);

                Assert.False(settingsTimer.Enabled);
                Assert.True(GacsHandler.discoveryTimer.Enabled);
            }
            finally
            {
                // Stopping the discovery timer keeps it from firing during later tests in the same
                // process.
                GacsHandler.discoveryTimer?.Stop();
                GacsState.Reset(wasEnabled);
            }
        }

        /// <summary>
        /// Each store is discovered at its ConfigURL in store order, and the on-premises one also
        /// at its gateway host on port 443, so three addresses are expected.
        /// </summary>
        [Fact]
        public void EndpointUpdateDiscoversEachStoreAndOnPremGateways()
        {
            var onPrem = new StoreProvider { ServiceRecordId = "g34-onprem", ConfigURL = "https://sf34.g.test/Obrotro/S34", StoreName = "S34", CloudAccount = false, GatewayUrl = "https://gw34.g.test/gw" };
            onPrem.SetPublicGACSSettingsEndpoint("https://old34.g.test/settings");
            var cloud = new StoreProvider { ServiceRecordId = "g34-cloud", ConfigURL = "https://c34.g.test", CloudAccount = true };
            string[] files = { "sf34.g.test-S34.json", "gw34.g.test.json", "c34.g.test.json" };
            bool wasEnabled = GacsState.Enable(onPrem, cloud);
            GacsState.Delete(files);
            var page = new DiscoveryPage(host, new Dictionary<string, string>
            {
                { onPrem.ConfigURL, DiscoveryPage.Payload(null) },
                { "https://gw34.g.test:443", DiscoveryPage.Payload(null) },
                { cloud.ConfigURL, DiscoveryPage.Payload("single") }
            });
            try
            {
                GacsHandler.UpdateGACSSettingsEndpointsForAllStores();

                Assert.Equal(new[] { onPrem.ConfigURL, "https://gw34.g.test:443", cloud.ConfigURL }, page.Addresses);
                Assert.Equal(string.Empty, onPrem.GetPublicGACSSettingsEndpoint());
                // Neither on-premises payload selects a store, and the store is expected to end up
                // with multiple; the cloud payload selects single.
                Assert.Equal("multiple", onPrem.GetStoreAdditionAllowType());
                Assert.Equal("single", cloud.GetStoreAdditionAllowType());
                // One file per discovery: the on-premises URL's host with its second path segment,
                // the gateway host, and the cloud host.
                Assert.All(files, file => Assert.True(File.Exists(Path.Combine(GacsState.Storage, file))));
            }
            finally
            {
                page.Dispose();
                GacsState.Reset(wasEnabled, files);
            }
        }

        /// <summary>
        /// Worked names: the host plus the second path segment (Sales); the host alone when the
        /// path has none, with port and query dropped; and an e-mail address with @ written as
        /// _at_.
        /// </summary>
        [Theory]
        [InlineData("https://n35.g.test/Obrotro/Sales/Web", "n35.g.test-Sales.json")]
        [InlineData("https://n35.g.test:8443/?store=x", "n35.g.test.json")]
        [InlineData("user@n35.g.test", "user_at_n35.g.test.json")]
        public void DiscoveryIsFiledUnderTheNameItsUrlGives(string url, string file)
        {
            string path = Path.Combine(GacsState.Storage, file);
            try
            {
                GacsHandler.WriteGacsDiscoveryResponse(new GacsDiscoveryModel { Address = url, Signature = "sig35", RawDiscoveryResponse = "{}" });

                Assert.Equal("sig35", (string)JObject.Parse(File.ReadAllText(path))["signature"]);
            }
            finally
            {
                GacsState.Delete(file);
            }
        }

        /// <summary>
        /// A null signature or a raw response of only whitespace is expected to leave no file.
        /// </summary>
        [Theory]
        [InlineData(null, "{}")]
        [InlineData("sig35", " ")]
        public void DiscoveryWithoutSignatureOrResponseIsNotFiled(string signature, string rawResponse)
        {
            GacsState.Delete("m35.g.test.json");
            GacsHandler.WriteGacsDiscoveryResponse(new GacsDiscoveryModel { Address = "https://m35.g.test", Signature = signature, RawDiscoveryResponse = rawResponse });

            Assert.False(File.Exists(Path.Combine(GacsState.Storage, "m35.g.test.json")));
        }

        /// <summary>
        /// A 404 discovery is expected to delete the admin settings file only when its sites list
        /// holds this store's site, keyed by the Base64 of its scheme and host with port 443.
        /// </summary>
        [Theory]
        [InlineData("https://s35.g.test:443", false)]
        [InlineData("https://other35.g.test:443", true)]
        public void Discovery404RemovesSettingsHoldingThisStore(string siteUrl, bool kept)
        {
            string site = Convert.ToBase64String(Encoding.UTF8.GetBytes(siteUrl));
            Directory.CreateDirectory(GacsState.Storage);
            File.WriteAllText(GacsState.AdminSettingsFile, "{\"company\":{\"sites\":[{\"" + site + "\":{}}]}}");
            try
            {
                GacsHandler.WriteGacsDiscoveryResponse(new GacsDiscoveryModel { Address = "https://s35.g.test/Obrotro/S", Signature = "sig", RawDiscoveryResponse = "{}", StatusCode = 404 });

                Assert.Equal(kept, File.Exists(GacsState.AdminSettingsFile));
            }
            finally
            {
                GacsState.Delete("config_from_admin.json", "s35.g.test-S.json");
            }
        }

        /// <summary>
        /// With single, a URL other than the one real store is refused. The comparison ignores case
        /// in both allow type and URL, so ONE36 counts as the existing store, and the dummySRID-
        /// store does not block it. With multiple, any URL is allowed.
        /// </summary>
        [Theory]
        [InlineData("single", "https://new36.g.test", false)]
        [InlineData("SINGLE", "HTTPS://ONE36.G.TEST", true)]
        [InlineData("multiple", "https://new36.g.test", true)]
        public void SinglePolicyRefusesAnotherRealStore(string allowType, string url, bool allowed)
        {
            bool wasEnabled = GacsState.Enable(
                new StoreProvider { ServiceRecordId = "g36-one", ConfigURL = "https://one36.g.test" },
                new StoreProvider { ServiceRecordId = "dummySRID-36", ConfigURL = "https://dummy36.g.test" });
            try
            {
                Assert.Equal(allowed, GacsHandler.IsSingleStoreTypeStoreAdditionAllowed(allowType, url));
            }
            finally
            {
                GacsState.Reset(wasEnabled);
            }
        }
    }
}

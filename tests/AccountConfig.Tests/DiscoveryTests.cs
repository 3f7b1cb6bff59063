/*
 * Drives the controller's discovery paths through the one shared HostFixture, playing both sides:
 * the page, by calling bridge methods on host.Page, and the host, by calling host.Controller or
 * listening on its static handlers. A host call that waits for the page runs on Task.Run.
 * Meanwhile the test thread finds the forwarded request with host.WaitFor or host.Calls, keyed by
 * a fresh id, and answers it through the matching on...Complete method. Every static handler or
 * flag a test changes is restored in finally, because all tests in the collection see the same
 * statics.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AccountConfig;
using AccountConfigLib;
using Xunit;

namespace AccountConfig.Tests
{
    /// <summary>
    /// The collection shares one HostFixture and runs its tests one at a time, so the recorded page
    /// calls and static events are never used by two tests at once.
    /// </summary>
    [Collection("controller")]
    public class DiscoveryTests
    {
        private readonly HostFixture host;

        public DiscoveryTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void StoresFoundByDiscoveryBecomeDummyOrWebStoresAndTheFirstSelectedIsSwitchedToButMalformedListsAddNothing()
        {
            var seen = new List<string>();
            EventHandler onDummy = (s, e) => { var d = (CreateDummyProviderArgs)e; seen.Add($"dummy {d.storeUrl} {d.sourceAddress} {d.isEmail} {d.publicGACSEndpoint}|{d.privateGACSEndpoint} {d.gacsStoreAllowType}"); };
            EventHandler onPortal = (s, e) => { var p = (AddNewCustomPortalProviderEventArgs)e; seen.Add($"portal {p.Url} {p.FTUUrl} {p.isSelected} {p.gacsSettingsEndPoints == null}"); };
            EventHandler onSwitch = (s, e) => seen.Add("switch " + ((SwitchStoreArgs)e).switchUsingConfigUrl);
            // The handlers are static, so these lambdas must come off in finally or later tests
            // would keep writing into this test's list.
            AccountConfigCommon.CreateDummyProviderHandler += onDummy;
            AccountConfigController.AddNewCustomPortalProviderHandler += onPortal;
            AccountConfigCommon.SwitchProviderHandler += onSwitch;
            try
            {
                host.Page.setAddressDiscoveredStoreUrls("""{"address":"u@h13","isEmail":true,"storeUrls":["https://v1-h13"]}""");
                // Each V2 entry names its type. Only the settingsAvailable entry is expected to
                // carry the list's endpoints and allow type; sf2-h13, with empty availability,
                // gets none, and the web store's event gets no endpoints at all.
                host.Page.setAddressDiscoveredStoreUrlsV2("""
                    {"address":"h13","isEmail":false,"gacsSettingsEndpoints":{"publicEndPoint":{"url":"https://pub-h13"},"privateEndPoint":{"url":"https://priv-h13"}},
                     "storeUrls":[{"type":"serviceURL","storeUrl":"https://sf-h13","settingsAvailability":"settingsAvailable","gacsStoreAllowType":"single"},
                       {"type":"otherURL","storeUrl":"https://x-h13","settingsAvailability":""},
                       {"type":"allowedWebStoreURL","storeUrl":"https://web-h13","settingsAvailability":"","isSelected":true},
                       {"type":"SERVICEURL","storeUrl":"https://sf2-h13","settingsAvailability":"","isSelected":true}]}
                    """);
                // Malformed text and a list without stores are logged and add nothing.
                host.Page.setAddressDiscoveredStoreUrls("not json");
                // Valid JSON without storeUrls, sent to both versions, is expected to raise no
                // event.
                host.Page.setAddressDiscoveredStoreUrls("""{"address":"u@h13"}""");
                host.Page.setAddressDiscoveredStoreUrlsV2("""{"address":"u@h13"}""");

                Assert.Equal(new[]
                {
                    "dummy https://v1-h13 u@h13 True | ",
                    "dummy https://sf-h13 h13 False https://pub-h13|https://priv-h13 single",
                    "portal https://web-h13 h13 True True",
                    "dummy https://sf2-h13 h13 False | ",
                    "switch https://web-h13"
                }, seen);
            }
            finally
            {
                AccountConfigCommon.CreateDummyProviderHandler -= onDummy;
                AccountConfigController.AddNewCustomPortalProviderHandler -= onPortal;
                AccountConfigCommon.SwitchProviderHandler -= onSwitch;
            }
        }

        [Fact]
        public void DiscoveryRefreshAsksThePageAndGivesItsAnswerBackToTheHost()
        {
            // A fresh id for each run, so WaitFor cannot match a startRefreshFlow left in the
            // shared log by another test.
            string id = "h14-" + Guid.NewGuid();
            // StartDiscoveryRefresh blocks until the page answers, so it runs on another thread
            // while this one plays the page.
            Task<string> refresh = Task.Run(() => host.Controller.StartDiscoveryRefresh(this, new GetRefreshDiscoveryDocEventArgs { Id = id, DiscoveryUrl = "https://h14/discovery", AllowCredUi = false }));

            Assert.Equal(new[] { id, "https://h14/discovery", "False" }, host.WaitFor("startRefreshFlow", id));
            host.Page.onRefreshComplete(id, """{"status":0,"payload":"h14"}""");

            Assert.True(refresh.Wait(5000));
            Assert.Equal("""{"status":0,"payload":"h14"}""", refresh.Result);
        }

        [Fact]
        public void DiscoveryRefreshDuringShutdownAnswersAFailureAtOnceWithoutAskingThePage()
        {
            string id = "h14b-" + Guid.NewGuid();
            AccountConfigController.IsShuttingDown = true;
            try
            {
                // Called on the test thread: during shutdown the call is expected to return at
                // once, so nothing waits for the page.
                string answer = host.Controller.StartDiscoveryRefresh(this, new GetRefreshDiscoveryDocEventArgs { Id = id, DiscoveryUrl = "https://h14b" });

                // The failure has status 1, and its payload is itself a JSON string, escaped
                // inside the outer object, holding errorCode 3.
                Assert.Equal("""{"status":1,"payload":"{\"errorCode\":3,\"errorDescription\":\"Aborting refresh flow since cleanexit is called\"}"}""", answer);
                // Calls joins each call's arguments with a pipe, so a match on StartsWith(id)
                // means the id was the first argument.
                Assert.DoesNotContain(host.Calls("startRefreshFlow"), c => c.StartsWith(id));
            }
            finally
            {
                AccountConfigController.IsShuttingDown = false;
            }
        }

        [Fact]
        public void GacsDiscoveryAsksThePageAndGivesItsResultBackToTheHost()
        {
            string id = "h15-" + Guid.NewGuid();
            Task<PerformGACSDiscoveryResponse> discovery = Task.Run(() => host.Controller.PerformGACSDiscovery(id, "user@h15", "tx-h15"));

            Assert.Equal("""{"address":"user@h15","transactionId":"tx-h15"}""", host.WaitFor("performGACSDiscovery", id)[1]);
            host.Page.onPerformGACSDiscoveryComplete(id, """
                {"status":0,"payload":{"Signature":"sig-h15","StoreUrls":[{"type":"serviceURL","storeUrl":"https://sf-h15","isSelected":true}]}}
                """);

            Assert.True(discovery.Wait(5000));
            Assert.Equal("sig-h15", discovery.Result.Signature);
            Assert.Equal("https://sf-h15", Assert.Single(discovery.Result.StoreUrls).storeUrl);
        }

        [Theory]
        [InlineData("""{"status":1,"payload":{"ErrorCode":4,"ErrorDescription":"no discovery"}}""")]
        [InlineData("not json")]
        public void AFailedOrMalformedGacsDiscoveryAnswerGivesTheHostNull(string answer)
        {
            string id = "h15b-" + Guid.NewGuid();
            Task<PerformGACSDiscoveryResponse> discovery = Task.Run(() => host.Controller.PerformGACSDiscovery(id, "h15b"));

            // With no transaction id given, the request is expected to carry the call's own id as
            // transactionId.
            Assert.Equal("{\"address\":\"h15b\",\"transactionId\":\"" + id + "\"}", host.WaitFor("performGACSDiscovery", id)[1]);
            host.Page.onPerformGACSDiscoveryComplete(id, answer);

            Assert.True(discovery.Wait(5000));
            // Both a status 1 answer and text that is not JSON are expected to reach the host as
            // null rather than as an exception.
            Assert.Null(discovery.Result);
        }

        [Fact]
        public void NetworkLocationAsksThePageAndGivesItsAnswerBackToTheHost()
        {
            Task<GetNetworkLocationResponse> location = Task.Run(() => host.Controller.GetNetworkLocation("https://sf-h16"));

            string found = null;
            // GetNetworkLocation takes no id, so WaitFor cannot be used; the newest call naming
            // this URL is found instead, within 5 seconds.
            SpinWait.SpinUntil(() => (found = host.Calls("getNetworkLocation").LastOrDefault(c => c.Contains("sf-h16"))) != null, 5000);
            Assert.NotNull(found);
            // Calls joins arguments with a pipe, so splitting gives back the controller's own id
            // in args[0] and the request JSON in args[1].
            string[] args = found.Split('|');
            Assert.Equal("""{"url":"https://sf-h16"}""", args[1]);
            host.Page.onGetNetworkLocationComplete(args[0], """{"status":0,"payload":{"Location":"NetworkLocationLAN"}}""");

            Assert.True(location.Wait(5000));
            Assert.Equal("NetworkLocationLAN", location.Result.Location);
        }

        [Fact]
        public void GacsDisablingAndEnablingAStoreReachTheHostsHandlers()
        {
            var toggles = new List<string>();
            EventHandler onDisable = (s, e) => toggles.Add("off " + ((ToggleStoreByGACSArgs)e).ServiceRecordID + " " + ((ToggleStoreByGACSArgs)e).GACSStoreAllowType);
            EventHandler onEnable = (s, e) => toggles.Add("on " + ((ToggleStoreByGACSArgs)e).ServiceRecordID + " " + ((ToggleStoreByGACSArgs)e).GACSStoreAllowType);
            AccountConfigController.DisableStoreByGACSHandler += onDisable;
            AccountConfigController.EnableStoreByGACSHandler += onEnable;
            try
            {
                // Both toggles are asserted right after the calls with no wait, so the handlers
                // are expected to run before each call returns.
                host.Controller.DisableStoreByGACS("tx-h18", "sr-h18", "single");
                host.Controller.EnableStoreByGACS("tx-h18", "sr-h18", "multiple");
                Assert.Equal(new[] { "off sr-h18 single", "on sr-h18 multiple" }, toggles);
            }
            finally
            {
                AccountConfigController.DisableStoreByGACSHandler -= onDisable;
                AccountConfigController.EnableStoreByGACSHandler -= onEnable;
            }
        }

        /// <summary>
        /// The .invalid domain is reserved and never resolves, so that case yields status 1 with
        /// errorCode 4 and an empty nested payload, while localhost yields its https URL.
        /// </summary>
        [Theory]
        [InlineData("user@localhost", """{"status":0,"payload":{"discoveredUrl":"https://localhost"}}""")]
        [InlineData("user@h21.invalid", """{"status":1,"payload":{"errorCode":4,"errorDescription":"email discovery using DNS and DHCP failed","payload":""}}""")]
        public void EmailDiscoveryByDnsAnswersTheFoundUrlOrAFailure(string address, string expected)
        {
            string id = "h21-" + Guid.NewGuid();
            host.Page.getEmailDiscoveredUrlUsingDNSandDHCP(id, "{\"address\":\"" + address + "\"}");

            Assert.Equal(expected, host.WaitFor("onGetEmailDiscoveredUrlUsingDNSandDHCPComplete", id)[1]);
        }

        [Theory]
        [InlineData("""{"https://ws-h22":{"gwURL":"https://gw-h22","wsURL":"https://ws-h22","type":"single"}}""", """[{"StoreURL":"https://ws-h22","GatewayURL":"https://gw-h22","Type":"single"}]""")]
        [InlineData("{ not json", "[]")]
        public void HybridGacsStoresAreListedForThePageAndAMalformedFileListsNone(string file, string stores)
        {
            Directory.CreateDirectory(GacsState.Storage);
            // The file maps a workspace URL to its gateway, workspace URL and type; the page is
            // expected to receive each entry as StoreURL, GatewayURL and Type.
            File.WriteAllText(Path.Combine(GacsState.Storage, "cwa_hybrid_gacs.json"), file);
            try
            {
                string id = "h22-" + Guid.NewGuid();
                host.Page.getAllGACSHybridStoresInfo(id);

                // A malformed file still answers status 0, with an empty store list.
                Assert.Equal("{\"status\":0,\"payload\":{\"stores\":" + stores + "}}", host.WaitFor("onGetAllGACSHybridStoresInfoComplete", id)[1]);
            }
            finally
            {
                GACSHybridUtility.DeleteGACSHybridStoresFile();
            }
        }
    }
}

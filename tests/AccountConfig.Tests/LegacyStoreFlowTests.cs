/*
 * Tests of the legacy store flow, driven through the fixture's page and controller. Each test
 * starts a request or feeds a receiver answer through ProcessAccountInfoFromReceiver and then
 * HandleConfigCRResponse. It then checks two things: the callback the controller made to the page,
 * found by request id through host.WaitFor or host.Calls, and the receiver lines a TraceCapture
 * collected while it was in scope. Tests that change a static Config flag or controller field put
 * it back afterwards, because those values outlive the test. Ids are made unique with a Guid where
 * a wait could otherwise match a line left by another row or test.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AccountConfigLib;
using AccountConfig;
using Dazzle;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AccountConfig.Tests
{
    // The receiver is answered as the host answers it; what it is asked is read from its trace.
    [Collection("controller")]
    public class LegacyStoreFlowTests
    {
        /// <summary>
        /// Page, Controller, the record of page callbacks (Calls, WaitFor) and the window all come
        /// from this one fixture.
        /// </summary>
        private readonly HostFixture host;

        public LegacyStoreFlowTests(HostFixture host)
        {
            this.host = host;
        }

        /// <summary>
        /// Covers the whole path: the request reaches the receiver, the listed accounts reach the
        /// page, and the account the page then picks is the one trusted.
        /// </summary>
        [Fact]
        public void TheReceiverConfiguresTheStoreAndTheAccountThePagePicksIsTrusted()
        {
            using (TraceCapture trace = new TraceCapture())
            {
                host.Page.startLegacyStoreFlow("legacy-10", "{\"url\":\"https://legacy-10.example/Store\",\"type\":\"url\"}");
                // WaitFor returns the receiver line that contains the request id; the trailing
                // comma keeps "legacy-10" from matching a longer id such as "legacy-100".
                Assert.Contains("storeUrl: https://legacy-10.example/Store,", trace.WaitFor("requestId: legacy-10,"));

                // The selected id is empty, so nothing is chosen for the page and both accounts
                // are listed back to it in the order given.
                host.Controller.ProcessAccountInfoFromReceiver("{\"selectedAccountId\":\"\",\"accounts\":[{\"ctxAccountId\":\"a10\",\"storeURL\":\"https://legacy-10.example/a\"},{\"ctxAccountId\":\"b10\",\"storeURL\":\"https://legacy-10.example/b\"}]}");
                host.Controller.HandleConfigCRResponse(0, "legacy-10");
                // The recorded call is split into parts; part 1 is the JSON answer that was sent
                // to the page.
                JObject listed = JObject.Parse(host.WaitFor("onLegacyStoreComplete", "legacy-10")[1]);
                Assert.Equal(new[] { "a10", "b10" }, listed["payload"]["accounts"].Select(a => (string)a["ctxAccountId"]));
                // Answering the request takes its id out of PreservedRequestId, unlike the answer
                // without an id further down, which leaves the id there.
                Assert.DoesNotContain("legacy-10", host.Controller.PreservedRequestId);

                // Picking b10 is answered with status 0 and shows up in the trace as
                // TrustAccount(b10, True).
                host.Page.addSelectedAccount("pick-10", "{\"ctxAccountId\":\"b10\"}");
                Assert.Equal(0, (int)JObject.Parse(host.WaitFor("onAddSelectedAccountComplete", "pick-10")[1])["status"]);
                trace.WaitFor("TrustAccount(b10, True)");
            }
        }

        /// <summary>
        /// Each row gives the type and configuredByAdmin values the page sends, then the
        /// AddHiddenStoresConfiguredByAdmin flag, then the flags value and hidden value the
        /// receiver line must carry. Only the EMAIL row expects hidden True: its configuredByAdmin
        /// is "gpfx" and the flag is on. With "" or "false" the store stays visible even when the
        /// flag is on, and with "ADM" it stays visible because the flag is off.
        /// </summary>
        [Theory]
        [InlineData("url", "", true, 8193, false)]
        [InlineData("StoreURLWithoutCertValidation", "ADM", false, 8194, false)]
        [InlineData("EMAIL", "gpfx", true, 8196, true)]
        [InlineData("other", "false", true, 8192, false)]
        public void TheReceiverGetsTheTypesFlagAndHidesOnlyStoresTheAdminConfigured(string type, string configuredByAdmin, bool addHidden, int flags, bool hidden)
        {
            string id = "flags-" + Guid.NewGuid();
            // The flag is static, so its old value is kept here and restored in finally, even when
            // an assertion fails.
            bool before = Config.AddHiddenStoresConfiguredByAdmin;
            Config.AddHiddenStoresConfiguredByAdmin = addHidden;
            using (TraceCapture trace = new TraceCapture())
            {
                try
                {
                    // The anonymous object is serialized with its property names as written: url,
                    // type, configuredByAdmin.
                    host.Page.startLegacyStoreFlow(id, JsonConvert.SerializeObject(new { url = "https://" + id + ".example", type, configuredByAdmin }));
                    string line = trace.WaitFor("requestId: " + id + ",");
                    // The trailing "," and ")" fix where each value ends. A bool concatenated into
                    // a string gives "True" or "False", which is the form the trace uses.
                    Assert.Contains("flags: " + flags + ",", line);
                    Assert.Contains("hidden: " + hidden + ")", line);
                }
                finally
                {
                    Config.AddHiddenStoresConfiguredByAdmin = before;
                }
            }
        }

        /// <summary>
        /// The handle is stored under a normalized URL. A bare host such as "norm-a.example/" gets
        /// https and /Obrotro/Store/Discovery. A path ending at "acme" gets /Discovery appended. A
        /// URL already ending in /Discovery is kept as given. A "?acme" query becomes
        /// /Obrotro/acme/Discovery.
        /// </summary>
        [Theory]
        [InlineData("norm-a.example/", "https://norm-a.example/Obrotro/Store/Discovery")]
        [InlineData("http://norm-b.example/Obrotro/acme", "http://norm-b.example/Obrotro/acme/Discovery")]
        [InlineData("https://norm-c.example/Obrotro/acme/Discovery", "https://norm-c.example/Obrotro/acme/Discovery")]
        [InlineData("https://norm-d.example/?acme", "https://norm-d.example/Obrotro/acme/Discovery")]
        public void WithTheCommonGacsLibraryTheHandleIsKeptUnderTheNormalizedUrl(string url, string key)
        {
            // The handle value is both the request id and the gacsClientHandle id, so waiting on
            // "value: " plus the handle finds the key/value line for this row.
            string handle = "handle-" + Guid.NewGuid();
            bool before = Config.IsCommonGacsLibraryFlowEnabled;
            Config.IsCommonGacsLibraryFlowEnabled = true;
            using (TraceCapture trace = new TraceCapture())
            {
                try
                {
                    host.Page.startLegacyStoreFlow(handle, JsonConvert.SerializeObject(new { url, gacsClientHandle = new { id = handle } }));
                    // The closing "." marks the end of the value, so a handle that only starts
                    // with this one would not match.
                    Assert.Contains("key: " + key + ", value: " + handle + ".", trace.WaitFor("value: " + handle));
                }
                finally
                {
                    Config.IsCommonGacsLibraryFlowEnabled = before;
                }
            }
        }

        /// <summary>
        /// Each row gives the receiver's error status, the account info, the cert common name, and
        /// then the expected page status, error code and receiver call. For error status 0: an
        /// empty account list gives status 1 with error code 6, while a selected account gives
        /// status 0 with an empty list and a TrustAccount call. Error status 1 gives status 0 and a
        /// client notification. Error statuses 2 and 9 come back as error codes 2 and 9; in row 2
        /// the common name is also passed on as the payload.
        /// </summary>
        [Theory]
        [InlineData(0, "{\"accounts\":[]}", "", 1, 6, null)]
        [InlineData(0, "{\"selectedAccountId\":\"sel-10\",\"accounts\":[{\"ctxAccountId\":\"sel-10\"}]}", "", 0, 0, "TrustAccount(sel-10, True)")]
        [InlineData(1, "{}", "", 0, 0, "SendNotificationToClients()")]
        [InlineData(2, "{}", "cn-10.example", 1, 2, null)]
        [InlineData(9, "{}", "", 1, 9, null)]
        public void TheReceiversAnswerReachesThePage(int errorStatus, string accountInfo, string commonName, int status, int errorCode, string receiverCall)
        {
            string id = "cr-" + Guid.NewGuid();
            // certCommonName is a static field; the check at the end shows that every answer
            // leaves it as "".
            AccountConfigController.certCommonName = commonName;
            using (TraceCapture trace = new TraceCapture())
            {
                // The answer for the id is built from the account info processed just before it,
                // so the two calls must come in this order.
                host.Controller.ProcessAccountInfoFromReceiver(accountInfo);
                host.Controller.HandleConfigCRResponse(errorStatus, id);

                JObject answer = JObject.Parse(host.WaitFor("onLegacyStoreComplete", id)[1]);
                Assert.Equal(status, (int)answer["status"]);
                // A success carries an account list, which is empty in both success rows; a
                // failure carries errorCode and, in payload.payload, the common name given in the
                // row.
                if (status == 0)
                {
                    Assert.Empty(answer["payload"]["accounts"]);
                }
                else
                {
                    Assert.Equal(errorCode, (int)answer["payload"]["errorCode"]);
                    Assert.Equal(commonName, (string)answer["payload"]["payload"]);
                }
                // A null receiverCall means the row waits for no receiver line.
                if (receiverCall != null)
                {
                    trace.WaitFor(receiverCall);
                }
            }
            Assert.Equal("", AccountConfigController.certCommonName);
        }

        /// <summary>
        /// With the authenticated GACS flag on, answering the request for the selected account
        /// pick-b starts a GACS discovery of pick-b's store URL. The endpoints event is raised only
        /// after the page answers that discovery.
        /// </summary>
        [Fact]
        public void WithGacsTheSelectedAccountsDiscoveryGivesItsOwnEndpoints()
        {
            string id = "gacs-pick-" + Guid.NewGuid();
            AddEndpointsEventArgs endpoints = null;
            EventHandler onEndpoints = (s, e) => endpoints = (AddEndpointsEventArgs)e;
            bool before = Config.IsAuthenticatedGlobalAppConfigServiceEnabled;
            Config.IsAuthenticatedGlobalAppConfigServiceEnabled = true;
            // AddEndpointsHandler is static, so the handler is removed in finally; otherwise later
            // tests would still write into this local.
            AccountConfigController.AddEndpointsHandler += onEndpoints;
            try
            {
                host.Controller.ProcessAccountInfoFromReceiver("{\"selectedAccountId\":\"pick-b\",\"accounts\":[{\"ctxAccountId\":\"pick-a\",\"storeURL\":\"https://pick-a.example\",\"ftuURL\":\"https://pick-a.example/ftu\"},{\"ctxAccountId\":\"pick-b\",\"storeURL\":\"https://pick-b.example\",\"ftuURL\":\"https://pick-b.example/ftu\"}]}");
                // HandleConfigCRResponse runs on another task so that this thread can answer the
                // discovery it starts; the Wait(10000) below then checks that it finished.
                Task answered = Task.Run(() => host.Controller.HandleConfigCRResponse(0, id));

                // Part 0 of the matched discovery call is the id that the page's answer must
                // carry.
                string[] discovery = SpinUntilDiscoveryOf("https://pick-b.example");
                host.Page.onPerformGACSDiscoveryComplete(discovery[0], "{\"status\":0,\"payload\":{\"StoreUrls\":[{\"isSelected\":true,\"settingsAvailability\":\"settingsAvailable\",\"gacsStoreAllowType\":\"multiple\"}],\"GacsSettingsEndpoints\":{\"publicEndPoint\":{\"url\":\"https://pick-b.example/gacs\"}}}}");

                Assert.True(answered.Wait(10000));
                Assert.Equal(0, (int)JObject.Parse(host.WaitFor("onLegacyStoreComplete", id)[1])["status"]);
                // The event carries pick-b's id, store URL and ftu URL together with the public
                // endpoint from the discovery answer, and nothing from pick-a.
                Assert.Equal(new[] { "pick-b", "https://pick-b.example", "https://pick-b.example/ftu", "https://pick-b.example/gacs" }, new[] { endpoints.AccountId, endpoints.DiscoveryUrl, endpoints.FtuUrl, endpoints.PublicGACSEndpoint });
            }
            finally
            {
                AccountConfigController.AddEndpointsHandler -= onEndpoints;
                Config.IsAuthenticatedGlobalAppConfigServiceEnabled = before;
            }
        }

        /// <summary>
        /// Polls for up to 10 seconds for the latest performGACSDiscovery call whose part 1
        /// contains the address, and returns its '|'-split parts. The lambda assigns found on each
        /// poll, so a timeout leaves it null and the assertion fails.
        /// </summary>
        private string[] SpinUntilDiscoveryOf(string address)
        {
            string[] found = null;
            SpinWait.SpinUntil(() => (found = host.Calls("performGACSDiscovery").Select(c => c.Split('|')).LastOrDefault(c => c[1].Contains(address))) != null, 10000);
            Assert.NotNull(found);
            return found;
        }

        /// <summary>
        /// An answer whose id is blank is logged as having no preserved request id. The page gets
        /// no onLegacyStoreComplete, and the request that was already started stays preserved.
        /// </summary>
        [Fact]
        public void AnAnswerWithoutRequestIdEndsTheFlowWithoutTellingThePage()
        {
            using (TraceCapture trace = new TraceCapture())
            {
                host.Page.startLegacyStoreFlow("noid-10", "{\"url\":\"https://noid-10.example\"}");
                trace.WaitFor("requestId: noid-10,");
                // The number of answers so far is compared after the blank-id answer, to show that
                // no answer was added.
                int answered = host.Calls("onLegacyStoreComplete").Length;

                host.Controller.HandleConfigCRResponse(4, " ");

                trace.WaitFor("No preserved requestID found for status from Receiver : 4");
                Assert.Equal(answered, host.Calls("onLegacyStoreComplete").Length);
                Assert.Contains("noid-10", host.Controller.PreservedRequestId);
            }
        }

        /// <summary>
        /// An empty account id makes the receiver cancel its configuration instead of trusting an
        /// account; the page is still answered with status 0.
        /// </summary>
        [Fact]
        public void AnEmptyAccountIdClearsTheReceiversCredentialsInsteadOfTrusting()
        {
            using (TraceCapture trace = new TraceCapture())
            {
                host.Page.addSelectedAccount("clear-10", "{\"ctxAccountId\":\"\"}");

                Assert.Equal(0, (int)JObject.Parse(host.WaitFor("onAddSelectedAccountComplete", "clear-10")[1])["status"]);
                trace.WaitFor("CancelConfigureCR()");
                Assert.Empty(trace.Lines("TrustAccount("));
            }
        }

        /// <summary>
        /// Params that are not valid JSON are logged as an exception, and no callback starts with
        /// this request id.
        /// </summary>
        [Fact]
        public void MalformedSelectedAccountParamsAreCaughtAndNotAnswered()
        {
            using (TraceCapture trace = new TraceCapture())
            {
                host.Page.addSelectedAccount("bad-10", "{ctxAccountId:");

                trace.WaitFor("Exception occured in AddSelectedAccount");
                Assert.DoesNotContain(host.Calls("onAddSelectedAccountComplete"), c => c.StartsWith("bad-10|"));
            }
        }
    }
}

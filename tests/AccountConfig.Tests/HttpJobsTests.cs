/*
 * Runs the jobs that reach a network server against a LocalServer on the loopback address, which
 * each test starts and disposes. The page side is played through host.Page. Answers are read from
 * the completion call the page receives, found by id with host.WaitFor and parsed as JSON. A
 * server set up with AsGacsService serves the /gacs paths the GACS client requests. RequestsTo
 * then lets a test check what the client actually sent: query strings, headers and bodies.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AccountConfig.GACS;
using CtxUtils.CLI;
using Dazzle;
using Dazzle.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UtilityDotNet;
using Xunit;

namespace AccountConfig.Tests
{
    /// <summary>
    /// The jobs that reach a server, against the test's own server on 127.0.0.1.
    /// </summary>
    [Collection("controller")]
    public class HttpJobsTests
    {
        /// <summary>
        /// A document with one exact service URL marked single and settingsAvailable, one
        /// domain-matched web store, and that service URL again as preferred. Its fields are
        /// expected to reach the page under other names; for example, match becomes type and
        /// storeAdditionAllowType becomes gacsStoreAllowType.
        /// </summary>
        private const string DiscoveryDocument = "{\"storeAdditionAllowType\":\"single\","
            + "\"serviceUrls\":[{\"url\":\"https://s17.g.test\",\"match\":\"exact\",\"settingsAvailability\":\"settingsAvailable\",\"storeAdditionAllowType\":\"single\"}],"
            + "\"allowedWebStoreUrls\":[{\"url\":\"https://w17.g.test\",\"match\":\"domain\"}],"
            + "\"preferredServiceUrl\":{\"url\":\"https://s17.g.test\",\"match\":\"exact\"}}";

        private readonly HostFixture host;

        public HttpJobsTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void DiscoveryDocumentReachesThePageWithAClientHandle()
        {
            using (LocalServer server = new LocalServer().AsGacsService())
            {
                server.Answer("/gacs/discovery", 200, DiscoveryDocument);

                // The address in the request JSON is expected to reach the server as the address
                // query parameter.
                host.Page.getAppConfigDiscoveryDocument("g-17", "{\"address\":\"user@g17.test\"}");

                JObject answer = JObject.Parse(host.WaitFor("onGetAppConfigDiscoveryDocumentComplete", "g-17")[1]);
                JToken payload = answer["payload"];
                JToken storeUrl = payload["storeUrls"].Single();
                Assert.Equal(0, (int)answer["status"]);
                // The page is expected to get a client handle of type gacs with a non-empty id;
                // the public document test reuses such an id.
                Assert.Equal("gacs", (string)payload["gacsClientHandle"]["type"]);
                Assert.False(string.IsNullOrEmpty((string)payload["gacsClientHandle"]["id"]));
                // isSelected is False even though the same URL is also the preferred one.
                Assert.Equal("https://s17.g.test exact settingsAvailable single False", string.Join(" ", storeUrl["url"], storeUrl["type"], storeUrl["settingsAvailability"], storeUrl["gacsStoreAllowType"], storeUrl["isSelected"]));
                Assert.Equal("https://w17.g.test domain", string.Join(" ", payload["allowedWebStores"].Single()["url"], payload["allowedWebStores"].Single()["type"]));
                Assert.Equal("https://s17.g.test", (string)payload["preferredUrl"]["url"]);
                Assert.Equal("single", (string)payload["storeAdditionAllowType"]);
                Assert.Equal("user@g17.test", server.RequestsTo("/gacs/discovery").Single().Query["address"]);
            }
        }

        [Fact]
        public void DiscoveryDocumentAnswered404IsAFailure()
        {
            using (LocalServer server = new LocalServer().AsGacsService())
            {
                // No answer is registered for the discovery path, and the resulting 404 is
                // expected back as status 1 with errorCode 46 and the status code in the
                // description.
                host.Page.getAppConfigDiscoveryDocument("g-17-404", "{\"address\":\"nobody@g17.test\"}");

                JObject answer = JObject.Parse(host.WaitFor("onGetAppConfigDiscoveryDocumentComplete", "g-17-404")[1]);
                Assert.Equal(1, (int)answer["status"]);
                Assert.Equal(46, (int)answer["payload"]["errorCode"]);
                Assert.Contains("404", (string)answer["payload"]["errorDescription"]);
            }
        }

        [Fact]
        public void PreAuthSettingsAreStoredAsServed()
        {
            bool wasEnabled = GacsState.Enable();
            using (var server = new LocalServer())
            {
                server.Answer("/settings", 200, "{\"company\":{\"sites\":[]}}");
                try
                {
                    // The file is read right after the call, so the fetch is expected to finish
                    // before fetchGACSSettingsV2 returns.
                    host.Page.fetchGACSSettingsV2(SettingsParams(server, false));

                    NameValueCollection headers = server.RequestsTo("/settings").Single().Headers;
                    Assert.Equal("{\"company\":{\"sites\":[]}}", File.ReadAllText(GacsState.AdminSettingsFile));
                    Assert.Equal("{\"gatewayURL\":\"https://gw19.g.test:443\"}", LocalServer.Decode(headers["Obrotro-Client-Url"]));
                    Assert.Equal(Config.ClientId, headers["Obrotro-Client-DeviceId"]);
                }
                finally
                {
                    GacsState.Reset(wasEnabled, "config_from_admin.json");
                }
            }
        }

        /// <summary>
        /// A public fetch answered 404 makes one request and stores nothing; a private one makes no
        /// request at all, though the server would answer 200.
        /// </summary>
        [Theory]
        [InlineData(false, 404, 1)]
        [InlineData(true, 200, 0)]
        public void PreAuthSettingsAreNotStoredFor404OrPrivate(bool isPrivate, int status, int requests)
        {
            bool wasEnabled = GacsState.Enable();
            GacsState.Delete("config_from_admin.json");
            using (var server = new LocalServer())
            {
                server.Answer("/settings", status, "{}");
                try
                {
                    host.Page.fetchGACSSettingsV2(SettingsParams(server, isPrivate));

                    Assert.Equal(requests, server.Requests.Length);
                    Assert.False(File.Exists(GacsState.AdminSettingsFile));
                }
                finally
                {
                    GacsState.Reset(wasEnabled, "config_from_admin.json");
                }
            }
        }

        [Fact]
        public void FetchAnswersWhatTheServerServed()
        {
            using (var server = new LocalServer())
            {
                server.Answer("/echo", 201, "served-29");

                // The method is given in lowercase and is expected to go out as POST, together
                // with the page's headers and body.
                host.Page.fetch("g-29", "{\"url\":\"" + server.Url + "echo\",\"method\":\"post\",\"headers\":{\"X-Page\":\"p29\",\"Content-Type\":\"text/plain\"},\"body\":\"body-29\"}");

                JObject answer = JObject.Parse(host.WaitFor("onFetchComplete", "g-29")[1]);
                LocalServer.Request request = server.Requests.Single();
                Assert.Equal(0, (int)answer["status"]);
                // The outer status 0 means the request ran; the server's own status, 201, and its
                // body are in the payload.
                Assert.Equal(201, (int)answer["payload"]["status"]);
                Assert.Equal("served-29", (string)answer["payload"]["body"]);
                Assert.Equal("POST p29 text/plain body-29", string.Join(" ", request.Method, request.Headers["X-Page"], request.Headers["Content-Type"], request.Body));
            }
        }

        [Fact]
        public void FetchWithoutUrlIsAnError()
        {
            // An empty URL is expected to give status 2 with an error code, and JSON that does not
            // parse status 1 with Invalid input, so the two failures stay distinct.
            host.Page.fetch("g-29-empty", "{\"url\":\"\"}");

            JObject answer = JObject.Parse(host.WaitFor("onFetchComplete", "g-29-empty")[1]);
            Assert.Equal(2, (int)answer["status"]);
            Assert.NotNull(answer["payload"]["errorCode"]);

            host.Page.fetch("g-29-malformed", "{\"url\"");

            JObject malformed = JObject.Parse(host.WaitFor("onFetchComplete", "g-29-malformed")[1]);
            Assert.Equal(1, (int)malformed["status"]);
            Assert.Equal("Invalid input", (string)malformed["payload"]["errorDescription"]);
        }

        [Fact]
        public void DisplayCertificateShowsTheServersCertificate()
        {
            // Self-signed and valid from a day ago to a day ahead, so small clock differences
            // cannot make it invalid.
            using (RSA key = RSA.Create(2048))
            using (X509Certificate2 made = new CertificateRequest("CN=cert31.g.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
            using (X509Certificate2 certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null))
            using (var trace = new TraceCapture())
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                // A one-shot TLS server, not awaited: it accepts one connection, completes the
                // handshake, reads one request and answers an empty 200 before closing.
                Task.Run(async () =>
                {
                    using (TcpClient client = await listener.AcceptTcpClientAsync())
                    using (var tls = new SslStream(client.GetStream()))
                    {
                        await tls.AuthenticateAsServerAsync(certificate);
                        await tls.ReadAsync(new byte[4096], 0, 4096);
                        await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                    }
                });
                try
                {
                    host.Page.displayCertificate("{\"URL\":\"https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/\"}");

                    // The certificate shown is found in the trace; its subject and issuer are the
                    // same name because it signs itself.
                    Assert.True(SpinWait.SpinUntil(() => trace.Text.Contains("DisplayCertificate"), 10000), "no certificate was shown");
                    string shown = trace.Text.Split('\n').First(line => line.Contains("DisplayCertificate"));
                    Assert.Contains("subject CN=cert31.g.test, issuer CN=cert31.g.test, thumbprint " + certificate.Thumbprint, shown);
                }
                finally
                {
                    listener.Stop();
                }
            }
        }

        [Fact]
        public void PublicDocumentIsFetchedWithTheStoresHandleAndFinalized()
        {
            using (LocalServer server = new LocalServer().AsGacsService())
            {
                server.Answer("/gacs/discovery", 200, DiscoveryDocument);
                server.Answer("/gacs/public", 200, "{\"settingsPayload\":{\"a\":1},\"settingType\":\"app\",\"requiresClientAuthentication\":false,\"customerId\":\"cust40\"}");
                // The finalize answer echoes the request's storeType, so storeType workspace gives
                // final-workspace, and each store's final handle shows which type it was finalized
                // with.
                server.Answer("/gacs/finalize", request => (200, "{\"handle\":\"final-" + JObject.Parse(request.Body)["storeType"] + "\"}"));
                host.Page.getAppConfigDiscoveryDocument("g-40", "{\"address\":\"user@g40.test\"}");
                string handle = (string)JObject.Parse(host.WaitFor("onGetAppConfigDiscoveryDocumentComplete", "g-40")[1])["payload"]["gacsClientHandle"]["id"];
                var store = new StoreProvider { ServiceRecordId = "g40-srid", ConfigURL = "https://c40.g.test", CloudAccount = true };
                var onPremStore = new StoreProvider { ServiceRecordId = "g40-onprem", ConfigURL = "https://sf40.g.test/Store", CloudAccount = false };

                // A whitespace handle is expected not to count: the lookup for the store still
                // finds none.
                GacsApiManager.SetGacsHandle("g40-srid", " ");
                Assert.Null(GacsApiManager.GetGacsHandle(store));
                GacsApiManager.SetGacsHandle("https://C40.g.test", handle);
                GacsApiManager.SetGacsHandle("g40-onprem", handle);
                Assert.Equal(handle, GacsApiManager.GetGacsHandle(store).HandleString);

                // The two fetch and finalize sequences overlap; each finalizes its own store.
                GacsApiManager.TryFetchPublicDocumentWithGacsClient(handle, new StoreInfo { serviceRecordId = "g40-srid", configUrl = store.ConfigURL, authDomain = "dom40" }, store);
                // The last argument marks the on-premises store, which is expected to be finalized
                // as gateway; the cloud store is finalized as workspace.
                GacsApiManager.TryFetchPublicDocumentWithGacsClient(handle, new StoreInfo { serviceRecordId = "g40-onprem", configUrl = onPremStore.ConfigURL }, onPremStore, true);

                // The fetches run in the background, so the test spins up to 5 seconds waiting for
                // both final handles.
                Assert.True(SpinWait.SpinUntil(() => store.GacsClientHandle?.HandleString == "final-workspace" && onPremStore.GacsClientHandle?.HandleString == "final-gateway", 5000), "each store was not finalized with its own store type");
                NameValueCollection query = server.RequestsTo("/gacs/public").Single(r => r.Query["configUrl"] == store.ConfigURL).Query;
                Assert.Equal("user@g40.test workspace https://c40.g.test dom40", string.Join(" ", query["address"], query["storeType"], query["configUrl"], query["authDomain"]));
                Assert.Equal("dummy-user", (string)JObject.Parse(server.RequestsTo("/gacs/finalize").First().Body)["userId"]);
            }
        }

        [Fact]
        public void NativeLogLinesReachTheTrace()
        {
            // Routes the native logger's lines into the trace; the null registration in finally
            // removes it again for later tests.
            CtxUtilsLoggerCLI.RegisterLoggerDelegate(new SimpleLoggerDelegate());
            using (var trace = new TraceCapture())
            {
                try
                {
                    // A blank address makes the native request fail, logging one line with its
                    // source file tag and error code 2.
                    host.Page.getAppConfigDiscoveryDocument("g-43", "{\"address\":\" \"}");

                    Assert.Equal(1, (int)JObject.Parse(host.WaitFor("onGetAppConfigDiscoveryDocumentComplete", "g-43")[1])["status"]);
                    Assert.Contains("[GACS] Error: [GACS] [GacsClientService.cs:", trace.Text);
                    Assert.Contains("] Run: GACS request failed (2): No address to discover.", trace.Text);
                }
                finally
                {
                    CtxUtilsLoggerCLI.RegisterLoggerDelegate(null);
                }
            }
        }

        /// <summary>
        /// Settings request JSON with only a public endpoint, pointing at the local server, plus
        /// the store URL whose host is expected in the client URL header.
        /// </summary>
        private static string SettingsParams(LocalServer server, bool isPrivate)
        {
            return JsonConvert.SerializeObject(new
            {
                storeUrl = "https://gw19.g.test/gw",
                gacsSettingsEndpoints = new { publicEndPoint = new { url = server.Url + "settings" } },
                isStorefront = false,
                isPrivate
            });
        }
    }
}

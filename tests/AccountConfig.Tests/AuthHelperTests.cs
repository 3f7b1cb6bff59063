using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using AccountConfig.GACS;
using Dazzle;
using Dazzle.DeliveryServicesClient;
using Dazzle.Model;
using Newtonsoft.Json.Linq;
using Shared;
using UpdaterServiceUtility.Models;
using UtilityDotNet;
using Xunit;

namespace AccountConfig.Tests
{
    /// <summary>
    /// AuthHelper's secondary tokens and header values, and the post-auth proxy.
    /// </summary>
    [Collection("controller")]
    public class AuthHelperTests
    {
        [Fact]
        public void CloudTokenIsWhatTheServerServed()
        {
            using (var server = new LocalServer())
            {
                server.Answer("/token", 200, "token-41\n");
                var store = new StoreProvider { ServiceRecordId = "g41-cloud", ConfigURL = "https://c41.g.test", CloudAccount = true };
                var stores = new ObservableCollection<IProvider> { store };
                var login = new LoginInfo { privateGacsEndPoint = server.Url + "token", configUrl = store.ConfigURL, authDomain = "dom41", serviceRecordId = "g41-cloud" };

                Assert.Equal("token-41", AuthHelper.GetSecondaryTokenForCloud(stores, login, "tx-41"));

                NameValueCollection headers = server.Requests.Single().Headers;
                Assert.Equal("dom41 tx-41", headers["Obrotro-AuthDomain"] + " " + headers["Obrotro-TransactionId"]);
                Assert.Equal("{\"workspaceURL\":\"https://c41.g.test\"}", LocalServer.Decode(headers["Obrotro-Client-Url"]));

                login.privateGacsEndPoint = " ";
                Assert.Equal(string.Empty, AuthHelper.GetSecondaryTokenForCloud(stores, login, "tx-41-empty"));
                Assert.Single(server.Requests);
            }
        }

        [Theory]
        [InlineData(true, "token-41")]
        [InlineData(false, "")]
        public void OnPremTokenIsAskedOnlyWithPostAuthOn(bool postAuth, string token)
        {
            bool wasPostAuth = Config.IsAuthenticatedGlobalAppConfigServiceEnabledForOnpremPostAuth;
            Config.IsAuthenticatedGlobalAppConfigServiceEnabledForOnpremPostAuth = postAuth;
            using (var server = new LocalServer())
            {
                server.Answer("/token", 200, "token-41");
                var login = new LoginInfo { privateGacsEndPoint = server.Url + "token", configUrl = "https://sf41.g.test/Obrotro/S", userSid = "S-1-41", serviceRecordId = "g41-onprem" };
                try
                {
                    Assert.Equal(token, AuthHelper.GetSecondaryTokenForOnPremUsingGacsEndpoint(new ObservableCollection<IProvider>(), login, "tx-41"));

                    Assert.Equal(postAuth ? "S-1-41" : null, server.Requests.Select(r => (string)JObject.Parse(LocalServer.Decode(r.Headers["X-Obrotro-Session-Details"]))["userId"]).SingleOrDefault());
                }
                finally
                {
                    Config.IsAuthenticatedGlobalAppConfigServiceEnabledForOnpremPostAuth = wasPostAuth;
                }
            }
        }

        [Theory]
        [InlineData("cloud", "{\"workspaceURL\":\"https://e41.g.test\"}")]
        [InlineData("portal", "{\"webstoreURL\":\"https://e41.g.test\"}")]
        [InlineData("gateway", "{\"storefrontURL\":\"https://e41.g.test\",\"gatewayURL\":\"https://gw41.g.test:443\"}")]
        [InlineData("storefront", "{\"storefrontURL\":\"https://e41.g.test\"}")]
        public void ClientUrlNamesTheStoreByItsKind(string kind, string clientUrl)
        {
            StoreProvider store = kind == "portal" ? new CustomPortalProvider() : new StoreProvider();
            store.ServiceRecordId = "g41-" + kind;
            store.ConfigURL = "https://e41.g.test";
            store.CloudAccount = kind == "cloud";
            store.GatewayUrl = kind == "gateway" ? "https://gw41.g.test/gw" : null;
            GlobalState.Instance.Add(store);
            try
            {
                Assert.Equal(clientUrl, LocalServer.Decode(AuthHelper.GetEncodedClientUrl(store)));
            }
            finally
            {
                GlobalState.Instance.Providers.Remove(store);
            }
        }

        [Theory]
        [InlineData("https://h41.g.test/a/b", true, "https://h41.g.test:443")]
        [InlineData("http://h41.g.test:8080/a", false, "http://h41.g.test")]
        [InlineData("h41.g.test", true, "")]
        public void ConfigUrlKeepsSchemeHostAndPort(string url, bool includePort, string configUrl)
        {
            Assert.Equal(configUrl, AuthHelper.GetConfigUrl(url, includePort));
        }

        [Theory]
        [InlineData(true, "https://s42.g.test", "{\"settings\":42}")]
        [InlineData(false, "https://s42.g.test", "{\"settings\":42}")]
        [InlineData(true, "s42.g.test", "")]
        public void PostAuthCallAnswersTheProxiedResponse(bool cloud, string configUrl, string response)
        {
            var store = new StoreProvider { ServiceRecordId = "g42-" + cloud + configUrl, ConfigURL = configUrl, CloudAccount = cloud };
            string savedSrid = GlobalState.Instance.GacsConfiguredServiceRecordId;
            GlobalState.Instance.Add(store);
            GlobalState.Instance.GacsConfiguredServiceRecordId = store.ServiceRecordId;
            using (var server = new LocalServer())
            {
                server.Answer("/private", 200, "{\"settings\":42}");
                try
                {
                    Assert.Equal(response, new PostAuthCallImpl(new CWAHelper()).makePostAuthCall(new GacsIpcMessage
                    {
                        Url = server.Url + "private",
                        Headers = new Dictionary<string, string> { { "X-Ipc", "ipc42" } }
                    }));
                    Assert.Equal(response == "" ? null : "ipc42", server.Requests.SingleOrDefault()?.Headers["X-Ipc"]);
                }
                finally
                {
                    GlobalState.Instance.GacsConfiguredServiceRecordId = savedSrid;
                    GlobalState.Instance.Providers.Remove(store);
                }
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using AccountConfig;
using AccountConfigLib;
using AuthmanLite;
using Dazzle;
using Dazzle.BaseClassLibrary;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared;
using Xunit;

namespace AccountConfig.Tests
{
    [Collection("controller")]
    public class PageRequestTests
    {
        private static readonly List<string> marks = new List<string>();
        private readonly HostFixture host;

        static PageRequestTests()
        {
            // The bus has no unregister: the handlers stay for the whole run and only record.
            EventManager.Register("AddAccountWindowDisplayed", (s, e) => marks.Add("displayed " + ((AddAccountWindowDisplayedEventArgs)e).Timestamp.ToUniversalTime().ToString("o")));
            EventManager.Register("AddAccountFlowStarted", (s, e) => marks.Add("started " + ((AddAccountFlowStartedEventArgs)e).Timestamp.ToUniversalTime().ToString("o")));
        }

        public PageRequestTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void TheAuthUiMayNotSwitchViewWhileTheWindowIsHidden()
        {
            WindowVisibilityState before = host.Window.WindowVisibilityState;
            host.Window.WindowVisibilityState = new WindowVisibilityState { IsOnScreen = false };
            try
            {
                host.Page.isSwitchViewAllowedOnAuthUI("h23");

                Assert.Equal("""{"status":0,"payload":{"status":false}}""", host.WaitFor("onIsSwitchViewAllowedonAuthUIComplete", "h23")[1]);
            }
            finally
            {
                host.Window.WindowVisibilityState = before;
            }
        }

        [Fact]
        public void TheNativeAuthWebViewSavesTheViewAndWindowRestoreGivesThemBackAndAnUnknownViewChangesNothing()
        {
            WindowVisibilityState saved = new WindowVisibilityState { IsOnScreen = true, ShouldActivate = false };
            host.Window.WindowVisibilityState = saved;
            host.Window.CurrentView = View.AccountConfig;

            host.Page.switchNativeWebView("""{"WebView":"wmauthview","referenceUri":"https://idp-h24/login"}""");
            Assert.Equal(View.AuthmanNativeWebView, host.Window.CurrentView);
            Assert.True(host.Window.WindowVisibilityState.ShouldActivate);
            Assert.True(AuthmanLiteController.IsAMLWindowOpen);
            Assert.Equal("https://idp-h24/login", AuthmanLiteController.GetInstance().referenceUri);

            host.Page.switchNativeWebView("""{"WebView":" Restore "}""");
            Assert.Equal(View.AccountConfig, host.Window.CurrentView);
            Assert.Same(saved, host.Window.WindowVisibilityState);
            Assert.False(AuthmanLiteController.IsAMLWindowOpen);
            Assert.Equal(string.Empty, AuthmanLiteController.GetInstance().referenceUri);

            host.Page.switchNativeWebView("""{"WebView":"SomeOtherView"}""");
            Assert.Equal(View.AccountConfig, host.Window.CurrentView);
            Assert.Same(saved, host.Window.WindowVisibilityState);
            Assert.False(AuthmanLiteController.IsAMLWindowOpen);
        }

        [Fact]
        public void KnownPerformanceMarksBecomeHostEventsWithTheirTime()
        {
            marks.Clear();
            host.Page.performanceMeasure("""{"EventName":"AddAccountForm_Rendered","PerfTimeStamp":"1700000000000"}""");
            host.Page.performanceMeasure("""{"EventName":"AddAccountFlow_Started","PerfTimeStamp":"1700000001500"}""");
            host.Page.performanceMeasure("""{"EventName":"SomethingElse_Happened","PerfTimeStamp":"1700000002000"}""");

            Assert.Equal(new[] { "displayed 2023-11-14T22:13:20.0000000Z", "started 2023-11-14T22:13:21.5000000Z" }, marks);
        }

        [Fact]
        public void ShowAccountsAndTryAgainReachTheHostsHandlers()
        {
            var seen = new List<string>();
            Action onAccounts = () => seen.Add("accounts");
            Action onTryAgain = () => seen.Add("try again");
            AccountConfigController.AccountsProviderHandler += onAccounts;
            AccountConfigController.TryAgainProviderHandler += onTryAgain;
            try
            {
                host.Page.showAccounts();
                host.Page.doTryAgain();

                Assert.Equal(new[] { "accounts", "try again" }, seen);
            }
            finally
            {
                AccountConfigController.AccountsProviderHandler -= onAccounts;
                AccountConfigController.TryAgainProviderHandler -= onTryAgain;
            }
        }

        [Theory]
        [InlineData("""{"AotCategory":"Category_Warning","Message":"h30-warn"}""", "[AccountConfigJS] UserActivityWarning: {0}h30-warn")]
        [InlineData("""{"AotCategory":"NoSuchCategory","Message":"h30-unknown"}""", "[AccountConfigJS] UserActivityInfo: {0}h30-unknown")]
        [InlineData("""{"Tracelevel":"TraceVerbose","Message":"h30-plain"}""", "[AccountConfigJS] TraceVerbose: h30-plain")]
        [InlineData("{ not json", "[AccountConfigJS] Trace: Error writing AccountConfig trace")]
        public void PageTracesGoToTheUserActivityLogByCategoryOrToTheTrace(string traceInfo, string expected)
        {
            using (TraceCapture trace = new TraceCapture())
            {
                host.Page.writeTrace(traceInfo);

                Assert.Contains(string.Format(expected, Config.SupportabilityPrefix), trace.Text);
            }
        }

        [Fact]
        public void SignaturesAndCertificatesAreValidOnlyWhileTheirCaIsTrustedAndThePayloadUnchanged()
        {
            const string payload = "{\"settings\":\"h20\"}";
            ECDsa caKey = ECDsa.Create();
            CertificateRequest caRequest = new CertificateRequest("CN=h20 CA", caKey, HashAlgorithmName.SHA256);
            caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            X509Certificate2 ca = caRequest.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            ECDsa key = ECDsa.Create();
            X509Certificate2 leaf = new CertificateRequest("CN=h20", key, HashAlgorithmName.SHA256).Create(ca, DateTimeOffset.Now.AddHours(-1), DateTimeOffset.Now.AddHours(1), new byte[] { 1, 2 }).CopyWithPrivateKey(key);
            SignedCms cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(payload)), true);
            CmsSigner signer = new CmsSigner(leaf);
            signer.Certificates.Add(ca);
            cms.ComputeSignature(signer);
            string signature = Convert.ToBase64String(cms.Encode());
            string signed = JsonConvert.SerializeObject(new { signature, payload });
            string tampered = JsonConvert.SerializeObject(new { signature, payload = payload.Replace("h20", "h2O") });
            const string valid = """{"status":0,"payload":{"isValid":true}}""";
            const string notValid = """{"status":0,"payload":{"isValid":false}}""";

            host.Page.validateCertChainAndPayload("h20-untrusted", signed);
            Assert.Equal(notValid, host.WaitFor("onValidateCertChainAndPayloadComplete", "h20-untrusted")[1]);

            using (X509Store roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
            {
                roots.Open(OpenFlags.ReadWrite);
                roots.Add(ca);
                try
                {
                    host.Page.validateConfigSettings("h20-settings", signed);
                    host.Page.validatePublicCertChain("h20-cert", Convert.ToBase64String(leaf.RawData));
                    host.Page.validateCertChainAndPayload("h20-chain", signed);
                    host.Page.validateCertChainAndPayload("h20-tampered", tampered);

                    Assert.Equal(valid, host.WaitFor("onValidateConfigSettingsComplete", "h20-settings")[1]);
                    Assert.Equal(valid, host.WaitFor("onValidatePublicCertChainComplete", "h20-cert")[1]);
                    Assert.Equal(valid, host.WaitFor("onValidateCertChainAndPayloadComplete", "h20-chain")[1]);
                    Assert.Equal(notValid, host.WaitFor("onValidateCertChainAndPayloadComplete", "h20-tampered")[1]);
                }
                finally
                {
                    roots.Remove(ca);
                }
            }
        }

        [Theory]
        [InlineData("validatePublicCertChain", "not a certificate", ErrorStatus.CertificateWarning)]
        [InlineData("validateConfigSettings", """{"payload":"h20b"}""", ErrorStatus.DefaultAppConfigError)]
        [InlineData("validateCertChainAndPayload", "not json", ErrorStatus.DefaultAppConfigError)]
        public void MalformedValidationInputIsAnsweredWithAFailure(string call, string input, ErrorStatus code)
        {
            string id = "h20b-" + Guid.NewGuid();
            typeof(AccountConfigBridge).GetMethod(call).Invoke(host.Page, new object[] { id, input });

            JObject response = JObject.Parse(host.WaitFor("onV" + call.Substring(1) + "Complete", id)[1]);
            Assert.Equal((int)ResponseStatusEnum.Failure, (int)response["status"]);
            Assert.Equal((int)code, (int)response["payload"]["errorCode"]);
        }
    }
}

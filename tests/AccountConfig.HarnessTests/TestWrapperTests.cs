using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AccountConfig;
using AccountConfigLib;
using Dazzle.BaseClassLibrary;
using Dazzle.BaseClassLibrary.Shims;
using Dazzle.BaseClassLibrary.Win32;
using Dazzle.Browsers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AccountConfig.HarnessTests
{
    /// <summary>
    /// The functional-test harness replaces the controller's statics with its own (SetTestPremise),
    /// so it runs in a test process of its own.
    /// </summary>
    public class TestWrapperTests
    {
        [Fact]
        public void TheWrapperDrivesTheControllerWithItsCannedStoreHandlers()
        {
            var window = new HostWindow(TextWriter.Null);
            var webView = new HostWebView(TextWriter.Null);
            var calls = new List<(string Name, string[] Args)>();
            webView.ScriptCalled += (name, args) => { lock (calls) { calls.Add((name, args)); } };
            AccountConfigControllerTestWrapper.SetTestPremise(new CTXBrowserFactory(), CurrentDispatcherWrapper.Instance, new AccountConfigBridge(null, webView, new AccountDetails(), window),
                new ConcurrentDictionary<string, IAccountConfigRequestContext>(), new AppReceiverWrapper(), new NativeMethodsWrapper(), null, null, null);
            var wrapper = new AccountConfigControllerTestWrapper(window, webView, webView);
            wrapper.AccountConfigReady();
            AccountConfigControllerTestWrapper.SetTaskCompletionSource(AccountConfigController.TaskCompletionSourceKeys.GETACCOUNTS, new TaskCompletionSource<string>());
            AccountConfigControllerTestWrapper.SetTaskCompletionSource(AccountConfigController.TaskCompletionSourceKeys.CLOUDFLOW, new TaskCompletionSource<string>());

            wrapper.GetAccounts("h-45");
            wrapper.StartCloudStoreFlow("h-45-cloud", "{\"UserInput\":\"https://c45.g.test\"}");

            Assert.True(AccountConfigControllerTestWrapper.getAllProvidersCalled);
            Assert.Equal("all", (string)JObject.Parse(calls.Single(c => c.Name == "onGetAccountsComplete" && c.Args[0] == "h-45").Args[1])["payload"][0]["storeID"]);
            Assert.Equal("https://c45.g.test", AccountConfigControllerTestWrapper.argsToAddCloudProvider.FTUUrl);
            Assert.Equal(0, (int)JObject.Parse(calls.Single(c => c.Name == "onCloudStoreComplete" && c.Args[0] == "h-45-cloud").Args[1])["status"]);

            // A discovered web store reaches the custom portal handler, which completes its source.
            AccountConfigControllerTestWrapper.SetTaskCompletionSource(AccountConfigController.TaskCompletionSourceKeys.CUSTOMPORTAL, new TaskCompletionSource<string>());
            wrapper.SetAddressDiscoveredStoreUrlsV2("{\"address\":\"user@h45.test\",\"storeUrls\":[{\"type\":\"allowedWebStoreURL\",\"storeUrl\":\"https://w45.g.test\",\"settingsAvailability\":\"\"}]}");

            Assert.Equal("https://w45.g.test", AccountConfigControllerTestWrapper.argsToAddCustomPortalProvider.Url);
            Assert.True(AccountConfigControllerTestWrapper.taskCompletionSources[AccountConfigController.TaskCompletionSourceKeys.CUSTOMPORTAL].Task.IsCompletedSuccessfully);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using AccountConfig;
using AccountConfigLib;
using AccountMigration;
using Dazzle;
using Dazzle.BaseClassLibrary;
using Dazzle.Model;
using Newtonsoft.Json.Linq;
using WebToNativeMigration;
using Xunit;

namespace AccountConfig.Tests
{
    [Collection("controller")]
    public class AccountFlowTests
    {
        private readonly HostFixture host;

        public AccountFlowTests(HostFixture host)
        {
            this.host = host;
        }

        [Fact]
        public void InitDataHandsTheHostsSettingsToThePage()
        {
            Dictionary<string, string> data = host.Controller.GetAccountConfigInitData();

            Assert.Equal(Config.Locale, data["locale"]);
            Assert.Equal(Config.Version, data["clientVersion"]);
            Assert.Equal(Config.ClientId, data["clientId"]);
            Assert.Equal(Config.CustomPortalEnabled.ToString(), data["allowCustomPortalConfig"]);
            Assert.Equal(Config.IsCommonGacsLibraryFlowEnabled.ToString(), data["appconfigGetDiscoveryDocumentEnabled"]);
        }

        [Fact]
        public void AnAccountAddedWithoutUiGoesToThePageAndTheAccountViewShows()
        {
            host.Window.CurrentView = View.WebUi;

            string id = host.Controller.AddAccountWithoutUI("https://nui-3.example", "true", "sr-3");

            JObject sent = JObject.Parse(host.WaitFor("addAccountWithoutUI", id)[1]);
            Assert.Equal("https://nui-3.example", (string)sent["storeUrl"]);
            Assert.Equal("sr-3", (string)sent["storeID"]);
            Assert.Equal(View.AccountConfig, host.Window.CurrentView);
        }

        [Fact]
        public void ASilentAddFromTheHostLeavesTheViewAlone()
        {
            host.Window.CurrentView = View.WebUi;

            AccountConfigController.ConfigureNewAccountWithoutUI("https://silent-3.example", allowCredUi: false);

            Assert.Contains(host.Calls("addAccountWithoutUI"), c => c.Contains("https://silent-3.example") && c.Contains("\"allowCredUi\":false"));
            Assert.Equal(View.WebUi, host.Window.CurrentView);
        }

        [Theory]
        [InlineData(true, true, View.AccountConfig)]
        [InlineData(true, false, View.WebUi)]
        [InlineData(false, true, View.ConfigError)]
        public void TheAddOutcomeSetsTheViewRaisesTheErrorAndTellsBothMigrations(bool success, bool selected, View view)
        {
            string id = Guid.NewGuid().ToString();
            string payload = success
                ? new JObject { ["isSelected"] = selected }.ToString()
                : new JObject { ["errorCode"] = 8, ["errorDescription"] = "refused", ["payload"] = new JObject { ["storeURL"] = "https://failed-3.example" }.ToString() }.ToString();
            List<string> told = new List<string>();
            string failedUrl = null;
            EventHandler migration = (s, e) => told.Add(((AddAccountStatus)e).requestId + "|" + ((AddAccountStatus)e).isSuccess);
            EventHandler webToNative = (s, e) => told.Add(((WebToNativeAddAccountStatus)e).requestId + "|" + ((WebToNativeAddAccountStatus)e).isSuccess);
            EventHandler<AddAccountWithoutUIErrorEventArgs> error = (s, e) => failedUrl = e.StoreUrl;
            AccountMigrationController.onAddAccountWithoutUiComplete += migration;
            WebToNativeAccountMigrationController.onAddAccountWithoutUiComplete += webToNative;
            AccountConfigController.OnAddAccountWithoutUIError += error;
            Config.AccountMigrationEnabled = true;
            Config.IsGoNativeForCloudEnabled = true;
            host.Window.CurrentView = View.WebUi;
            try
            {
                host.Page.onAddAccountWithoutUIComplete(id, new JObject { ["status"] = success ? "0" : "1", ["payload"] = payload }.ToString());
            }
            finally
            {
                Config.AccountMigrationEnabled = false;
                Config.IsGoNativeForCloudEnabled = false;
                AccountMigrationController.onAddAccountWithoutUiComplete -= migration;
                WebToNativeAccountMigrationController.onAddAccountWithoutUiComplete -= webToNative;
                AccountConfigController.OnAddAccountWithoutUIError -= error;
            }

            Assert.Equal(view, host.Window.CurrentView);
            Assert.Equal(new[] { id + "|" + success, id + "|" + success }, told);
            Assert.Equal(success ? null : "https://failed-3.example", failedUrl);
        }

        [Fact]
        public void TheAddAccountViewOpensAndClosesAndViewsSwitchOnThePageOrForWebUiOnTheHost()
        {
            host.Window.CurrentView = View.AccountConfig;
            int started = host.Calls("startAddAccountFlow").Length;

            host.Controller.StartAddAccountFlow();
            Assert.Equal(View.AddAccount, host.Window.CurrentView);
            Assert.Equal(started + 1, host.Calls("startAddAccountFlow").Length);

            host.Page.closeAddAccountView();
            Assert.Equal(View.AccountConfig, host.Window.CurrentView);

            host.Controller.SwitchView("storeList-4");
            Assert.Contains("storeList-4", host.Calls("switchView"));

            host.Controller.SwitchView("webui");
            Assert.Equal(View.WebUi, host.Window.CurrentView);
            Assert.DoesNotContain("webui", host.Calls("switchView"));
        }

        [Fact]
        public void ThePageGetsTheHostsAccountList()
        {
            string list = "[{\"storeURL\":\"https://list-5.example\",\"enabled\":true}]";
            EventHandler handler = (s, e) =>
            {
                GetAccountsEventArgs args = (GetAccountsEventArgs)e;
                args.Callback(args.Id, list);
            };
            AccountConfigCommon.GetAccountsHandler += handler;
            try
            {
                host.Page.getAccounts("accounts-5");
                Assert.Equal(list, host.WaitFor("onGetAccountsComplete", "accounts-5")[1]);
            }
            finally
            {
                AccountConfigCommon.GetAccountsHandler -= handler;
            }
        }

        [Fact]
        public void ACloudStoreIsAddedByTheHostAndThePageGetsItsAnswer()
        {
            AddNewCloudProviderEventArgs asked = null;
            EventHandler handler = (s, e) =>
            {
                asked = (AddNewCloudProviderEventArgs)e;
                asked.Callback(asked.Id, "cloud-added");
            };
            AccountConfigController.AddNewCloudProviderHandler += handler;
            try
            {
                host.Page.startCloudStoreFlow("cloud-6", "{\"UserInput\":\"me@cloud-6.example\",\"AllowCredUi\":false}");
                Assert.Equal("cloud-added", host.WaitFor("onCloudStoreComplete", "cloud-6")[1]);
            }
            finally
            {
                AccountConfigController.AddNewCloudProviderHandler -= handler;
            }
            Assert.Equal("me@cloud-6.example", asked.FTUUrl);
            Assert.False(asked.AllowCredUi);
        }

        [Fact]
        public void AnOnPremStoreIsAddedByTheHostAndThePageGetsItsAnswer()
        {
            AddNewOnPremProviderEventArgs asked = null;
            EventHandler handler = (s, e) =>
            {
                asked = (AddNewOnPremProviderEventArgs)e;
                asked.Callback(asked.Id, "onprem-added");
            };
            AccountConfigController.AddNewOnPremProviderHandler += handler;
            try
            {
                host.Page.startOnPremStoreFlow("onprem-7", "{\"userInputUrl\":\"https://onprem-7.example/Store\"}");
                Assert.Equal("onprem-added", host.WaitFor("onOnPremStoreComplete", "onprem-7")[1]);
            }
            finally
            {
                AccountConfigController.AddNewOnPremProviderHandler -= handler;
            }
            Assert.Equal("https://onprem-7.example/Store", asked.FtuUrl);
            Assert.True(asked.AllowCredUi);
        }

        [Fact]
        public void AnAddStoreEventFromCebReopensTheAccountViewAndAnswersTheCaller()
        {
            string answer = null;
            EventHandler handler = (s, e) =>
            {
                AddNewCloudProviderEventArgs args = (AddNewCloudProviderEventArgs)e;
                args.Callback(args.Id, "added");
            };
            host.Window.CurrentView = View.WebUi;
            host.Window.WindowVisibilityState = new WindowVisibilityState { IsOnScreen = false };
            AccountConfigController.AddNewCloudProviderHandler += handler;
            try
            {
                Shared.EventManager.SendEvent("AddStore", this, new AddStoreArgs { source = "CEB", storeType = (int)ProviderType.Cloud, requestId = "addstore-8", storeInfo = "{}", callback = (id, r) => answer = id + "|" + r });
                SpinWait.SpinUntil(() => answer != null, 10000);
            }
            finally
            {
                AccountConfigController.AddNewCloudProviderHandler -= handler;
            }
            Assert.Equal("addstore-8|added", answer);
            Assert.Equal(View.AccountConfig, host.Window.CurrentView);
            Assert.True(host.Window.WindowVisibilityState.IsOnScreen);
            Assert.DoesNotContain(host.Calls("onCloudStoreComplete"), c => c.StartsWith("addstore-8|"));
        }

        [Fact]
        public void AnAddStoreEventFromElsewhereStartsTheOnPremFlowAndKeepsTheView()
        {
            string asked = null;
            EventHandler handler = (s, e) => asked = ((AddNewOnPremProviderEventArgs)e).Id;
            host.Window.CurrentView = View.WebUi;
            host.Window.WindowVisibilityState = new WindowVisibilityState { IsOnScreen = false };
            AccountConfigController.AddNewOnPremProviderHandler += handler;
            try
            {
                Shared.EventManager.SendEvent("AddStore", this, new AddStoreArgs { source = "SDK", storeType = (int)ProviderType.OnPremise, requestId = "addstore-8b", storeInfo = "{}" });
                SpinWait.SpinUntil(() => asked != null, 10000);
            }
            finally
            {
                AccountConfigController.AddNewOnPremProviderHandler -= handler;
            }
            Assert.Equal("addstore-8b", asked);
            Assert.Equal(View.WebUi, host.Window.CurrentView);
        }

        [Fact]
        public void ACustomPortalIsAddedByTheHostAndTheSignInViewShows()
        {
            AddNewCustomPortalProviderEventArgs asked = null;
            EventHandler handler = (s, e) =>
            {
                asked = (AddNewCustomPortalProviderEventArgs)e;
                asked.CallbackResponse = AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(null);
                host.Controller.StartCustomPortalFlowCallback(s, asked);
            };
            host.Window.CurrentView = View.AddAccount;
            AccountConfigController.AddNewCustomPortalProviderHandler += handler;
            try
            {
                host.Page.startCustomPortalFlow("portal-9", "{\"storeUrl\":\"https://portal-9.example/web\",\"userInput\":\"portal-9.example\"}");
                Assert.Equal(0, (int)JObject.Parse(host.WaitFor("onCustomPortalComplete", "portal-9")[1])["status"]);
            }
            finally
            {
                AccountConfigController.AddNewCustomPortalProviderHandler -= handler;
            }
            Assert.Equal("https://portal-9.example/web", asked.Url);
            Assert.Equal(View.AuthmanView, host.Window.CurrentView);
        }

        [Theory]
        [InlineData(ResponseStatusEnum.Failure, false, true, View.AddAccount)]
        [InlineData(ResponseStatusEnum.Success, true, false, View.AddAccount)]
        [InlineData(ResponseStatusEnum.Success, true, true, View.AuthmanView)]
        public void TheSignInViewShowsOnlyForASuccessfulPortalThatIsSelectedWhenSettingsAreAuthenticated(ResponseStatusEnum status, bool authenticatedSettings, bool selected, View view)
        {
            string id = Guid.NewGuid().ToString();
            host.Window.CurrentView = View.AddAccount;
            Config.IsAuthenticatedGlobalAppConfigServiceEnabled = authenticatedSettings;
            try
            {
                host.Controller.StartCustomPortalFlowCallback(null, new AddNewCustomPortalProviderEventArgs { Id = id, isSelected = selected, CallbackResponse = new AccountConfigCallbackResponse { status = status } });
            }
            finally
            {
                Config.IsAuthenticatedGlobalAppConfigServiceEnabled = false;
            }
            Assert.Equal(view, host.Window.CurrentView);
            Assert.Equal((int)status, (int)JObject.Parse(host.WaitFor("onCustomPortalComplete", id)[1])["status"]);
        }

        [Fact]
        public void ThePageIsToldThatAnAccountMayBeAdded()
        {
            host.Page.shouldAddAccountProceed("proceed-11", "{\"storeUrl\":\"https://proceed-11.example\"}");

            JObject answer = JObject.Parse(host.WaitFor("onShouldAddAccountProceedComplete", "proceed-11")[1]);
            Assert.Equal(0, (int)answer["status"]);
            Assert.True((bool)answer["payload"]["status"]);
        }

        [Fact]
        public void SendActionAsksTheHostToSwitchToThatStore()
        {
            List<string> asked = new List<string>();
            EventHandler handler = (s, e) => asked.Add(((SwitchStoreArgs)e).switchUsingStoreId);
            AccountConfigCommon.SwitchProviderHandler += handler;
            try
            {
                host.Page.sendAction("sr-12");
            }
            finally
            {
                AccountConfigCommon.SwitchProviderHandler -= handler;
            }
            Assert.Equal(new[] { "sr-12" }, asked);
        }
    }
}

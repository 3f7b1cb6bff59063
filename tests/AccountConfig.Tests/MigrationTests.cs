/*
 * Tests of the account migration controller, which comes from the host controller, and of the
 * web-to-native account switch. Each test adds StoreProvider records to the GlobalState singleton
 * and removes them in finally, so other tests do not see them in the shared provider list. Offers
 * to the page are counted from the number of startAccountMigrationFlow calls before and after,
 * because that record keeps earlier tests' calls. Static event handlers are removed in finally.
 * Config flags are restored in finally, either to their saved value or to false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AccountConfigLib;
using AccountMigration;
using Dazzle;
using Dazzle.BaseClassLibrary;
using Dazzle.Model;
using WebToNativeMigration;
using Xunit;

namespace AccountConfig.Tests
{
    [Collection("controller")]
    public class MigrationTests
    {
        private readonly HostFixture host;
        private readonly IAccountMigrationController migration;

        public MigrationTests(HostFixture host)
        {
            this.host = host;
            migration = host.Controller.GetAccountMigrationInstance();
        }

        /// <summary>
        /// Builds a store with a unique ServiceRecordId. A non-null migratedTo marks it as already
        /// migrated (Enabled, with that URL). The store is also added to GlobalState.
        /// </summary>
        private static StoreProvider Store(string url, bool cloud, string workspaceUrl = null, string migratedTo = null)
        {
            StoreProvider store = new StoreProvider { ServiceRecordId = "sr-" + Guid.NewGuid(), ConfigURL = url, CloudAccount = cloud, MigrationSettingWorkspaceUrl = workspaceUrl };
            if (migratedTo != null)
            {
                store.WSMigrationStatus = WSMigrationState.Enabled;
                store.WSMigrationUrl = migratedTo;
            }
            GlobalState.Instance.Add(store);
            return store;
        }

        private static void Remove(params StoreProvider[] stores)
        {
            foreach (StoreProvider store in stores)
            {
                GlobalState.Instance.Providers.Remove(store);
            }
        }

        /// <summary>
        /// Offering and continuing sets the store to Enabled and starts adding the workspace
        /// account with no UI. A status "0" add result keeps Enabled and the workspace URL. A
        /// status "1" result resets the store to None with an empty URL, so the next workflow run
        /// offers the migration again: two offers in all instead of one.
        /// </summary>
        [Theory]
        [InlineData("""{"status":"0","payload":{"isSelected":false}}""", WSMigrationState.Enabled, "https://ws-h27")]
        [InlineData("""{"status":"1","payload":{"errorCode":1,"errorDescription":"h27","payload":{"storeURL":"https://ws-h27"}}}""", WSMigrationState.None, "")]
        public void AMigrationIsOfferedAndContinuedAndAFailedWorkspaceAddOffersItAgain(string addResult, WSMigrationState state, string migrationUrl)
        {
            StoreProvider store = Store("https://sf-h27/Obrotro/main/discovery", false, "https://ws-h27");
            // With one skip the offer carries "2"; the skip test below shows "3" with no skips.
            store.MigrationSkipCount = 1;
            Config.AccountMigrationEnabled = true;
            try
            {
                int offered = host.Calls("startAccountMigrationFlow").Length;
                migration.StartAccountMigrationWorkFlow(GlobalState.Instance.Providers, store);
                // Exactly one new offer was made, and its value is "2".
                Assert.Equal("2", host.Calls("startAccountMigrationFlow").Skip(offered).Single());
                host.Page.continueMigration();
                // The add request for the workspace URL is found; part 0 is the id its result must
                // answer.
                string id = host.Calls("addAccountWithoutUI").Last(c => c.Contains("https://ws-h27")).Split('|')[0];
                Assert.Equal(WSMigrationState.Enabled, store.WSMigrationStatus);
                // Before the result comes back the store is already Enabled and the window shows
                // the loading grid.
                Assert.Equal(View.LoadingGrid, host.Window.CurrentView);

                host.Page.onAddAccountWithoutUIComplete(id, addResult);

                Assert.Equal(state, store.WSMigrationStatus);
                Assert.Equal(migrationUrl, store.WSMigrationUrl);
                migration.StartAccountMigrationWorkFlow(GlobalState.Instance.Providers, store);
                Assert.Equal(state == WSMigrationState.None ? 2 : 1, host.Calls("startAccountMigrationFlow").Length - offered);
            }
            finally
            {
                // The flag is reset to false, not to the value it had before.
                Config.AccountMigrationEnabled = false;
                Remove(store);
            }
        }

        [Fact]
        public void SkippingTheMigrationCountsTheSkipAndLeavesTheStoreAsItWas()
        {
            StoreProvider store = Store("https://sf-h27c", false, "https://ws-h27c");
            try
            {
                migration.StartAccountMigrationWorkFlow(GlobalState.Instance.Providers, store);
                host.Page.skipMigration();
                migration.StartAccountMigrationWorkFlow(GlobalState.Instance.Providers, store);

                // The first offer carries "3" and the one after the skip carries "2"; TakeLast
                // reads only these two.
                Assert.Equal(new[] { "3", "2" }, host.Calls("startAccountMigrationFlow").TakeLast(2));
                // MigrationSkipCount is unsigned, hence 1u.
                Assert.Equal(1u, store.MigrationSkipCount);
                Assert.Equal(WSMigrationState.None, store.WSMigrationStatus);
            }
            finally
            {
                Remove(store);
            }
        }

        /// <summary>
        /// Rows are, in order, a cloud store, a store already migrated, and a store with no
        /// workspace URL. None of them adds an offer.
        /// </summary>
        [Theory]
        [InlineData(true, "https://ws-h27d", null)]
        [InlineData(false, "https://ws-h27d", "https://ws-h27d")]
        [InlineData(false, null, null)]
        public void NoMigrationIsOfferedForACloudStoreAMigratedStoreOrAStoreWithoutAWorkspaceUrl(bool cloud, string workspaceUrl, string migratedTo)
        {
            StoreProvider store = Store("https://sf-h27d", cloud, workspaceUrl, migratedTo);
            try
            {
                int offered = host.Calls("startAccountMigrationFlow").Length;
                migration.StartAccountMigrationWorkFlow(GlobalState.Instance.Providers, store);

                Assert.Equal(offered, host.Calls("startAccountMigrationFlow").Length);
            }
            finally
            {
                Remove(store);
            }
        }

        [Theory]
        [InlineData(0, true)]
        [InlineData(1, false)]
        [InlineData(null, false)]
        public void AMigratedStoreIsRemovedOnTheDayItsValidityEnds(int? daysLeft, bool removed)
        {
            StoreProvider old = Store("https://sf-h27e/Obrotro/main/discovery", false, null, "https://ws-h27e/path");
            old.MigrationSettingValidToDate = daysLeft == null ? null : DateTime.Today.AddDays(daysLeft.Value);
            StoreProvider workspace = Store("https://WS-h27e", true);
            var expired = new List<string>();
            // providerToSwitch is read with ?. so an event without a store to switch to records
            // only the removed URL.
            EventHandler onExpired = (s, e) => expired.Add(((AccountDeleteEventArgs)e).providerToDelete.ConfigURL + " " + ((AccountDeleteEventArgs)e).providerToSwitch?.ConfigURL);
            AccountMigrationController.onSFValidityExpired += onExpired;
            try
            {
                migration.StartAccountMigrationWorkFlow(GlobalState.Instance.Providers, old);

                Assert.Equal(removed ? new[] { old.ConfigURL + " https://WS-h27e" } : new string[0], expired);
            }
            finally
            {
                AccountMigrationController.onSFValidityExpired -= onExpired;
                Remove(old, workspace);
            }
        }

        /// <summary>
        /// A cloud store that is not the migration target needs no onboarding screen and leaves the
        /// old store Enabled. The workspace store needs it and moves the old store to
        /// OnboardingScreenPending. The first check runs before that change.
        /// </summary>
        [Fact]
        public void TheOnboardingScreenIsNeededOnceTheCurrentCloudStoreIsTheMigratedWorkspace()
        {
            StoreProvider old = Store("https://sf-h27f", false, null, "https://ws-h27f/path");
            StoreProvider other = Store("https://other-h27f", true);
            StoreProvider workspace = Store("https://ws-h27f", true);
            try
            {
                Assert.False(migration.IsMigrationOnboardingScreenRequired(other, GlobalState.Instance.Providers));
                Assert.Equal(WSMigrationState.Enabled, old.WSMigrationStatus);
                Assert.True(migration.IsMigrationOnboardingScreenRequired(workspace, GlobalState.Instance.Providers));
                Assert.Equal(WSMigrationState.OnboardingScreenPending, old.WSMigrationStatus);
            }
            finally
            {
                Remove(old, other, workspace);
            }
        }

        [Theory]
        [InlineData(true, "HTTPS://sf-h28/Obrotro/main/discovery/", "https://gw-h28", "exit,switch 1,dialogs")]
        [InlineData(true, "https://other-h28/Obrotro/acme/discovery", "https://gw-h28/", "exit,switch 2,dialogs")]
        [InlineData(true, "https://cur-h28/Obrotro/main/discovery", "", "exit,dialogs")]
        [InlineData(false, "https://sf-h28/Obrotro/main/discovery", "https://gw-h28", "")]
        [InlineData(true, "", "", "")]
        public void AWebAccountOfAListedStoreSwitchesToItByStoreUrlOrGatewayUnlessCurrentOffOrEmpty(bool enabled, string storeUrl, string gatewayUrl, string expected)
        {
            // A store's place in this array is the number recorded in "switch n"; stores[0] is
            // made the current provider.
            StoreProvider[] stores = { Store("https://cur-h28/Obrotro/main/discovery", false), Store("https://sf-h28/Obrotro/main/discovery", false), Store("https://gw-h28#acme", false) };
            var seen = new List<string>();
            EventHandler onExit = (s, e) => seen.Add("exit");
            // The switched-to store is found by ServiceRecordId; -1 would mean it is not one of
            // these stores.
            EventHandler onSwitch = (s, e) => seen.Add("switch " + Array.FindIndex(stores, p => p.ServiceRecordId == ((SwitchStoreArgs)e).switchUsingStoreId));
            Action onDialogs = () => seen.Add("dialogs");
            IProvider savedCurrent = GlobalState.Instance.CurrentProvider;
            GlobalState.Instance.CurrentProvider = stores[0];
            Config.IsGoNativeForCloudEnabled = enabled;
            WebToNativeAccountMigrationController.ExitLoginPage += onExit;
            WebToNativeAccountMigrationController.switchStore += onSwitch;
            WebToNativeAccountMigrationController.showStoreDialogs += onDialogs;
            try
            {
                host.Controller.MigrateAccountFromWebToNative(GlobalState.Instance, storeUrl, gatewayUrl);

                // The events are joined in the order they were raised, so the check covers both
                // which events came and their order; none gives "".
                Assert.Equal(expected, string.Join(",", seen));
            }
            finally
            {
                WebToNativeAccountMigrationController.ExitLoginPage -= onExit;
                WebToNativeAccountMigrationController.switchStore -= onSwitch;
                WebToNativeAccountMigrationController.showStoreDialogs -= onDialogs;
                Config.IsGoNativeForCloudEnabled = false;
                GlobalState.Instance.CurrentProvider = savedCurrent;
                Remove(stores);
            }
        }
    }
}

/*
 * Decides whether an SF store should be moved to a WS URL, shows the page that offers the move,
 * and asks for expired stores to be removed. StartAccountMigrationWorkFlow is the entry point. It
 * calls StartSFToWSMigration for each candidate store, which looks up a migration URL through the
 * setting source; when one exists, it saves that URL and the store in fields and shows the
 * migration page. AddNewWSAccount and SkipWSMigration read those fields, so one of them must
 * follow a StartSFToWSMigration that returned true. When no migration is offered,
 * CheckValidityAndDeleteOldStore raises the static onSFValidityExpired event for the first store
 * whose valid-to date has passed. The result of adding the WS account arrives later through the
 * static onAddAccountWithoutUiComplete event and is matched by request id.
 */
using AccountConfig;
using AccountConfigLib;
using Dazzle.BaseClassLibrary;
using Dazzle.BaseClassLibrary.Analytics;
using CWAConfigManager;
using Dazzle.CustomMessageBox;
using Dazzle.Logger;
using Dazzle.Model;
using Dazzle.Resources;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using UtilityDotNet;
using UpdaterServiceUtility.Models;

namespace AccountMigration
{
    /// <summary>
    /// Payload of onSFValidityExpired: the store to remove and, only when that store is the active
    /// one, the store whose host matches its saved WS migration URL; the second value is null if no
    /// store matches.
    /// </summary>
    public class AccountDeleteEventArgs : EventArgs
    {
        public IProvider? providerToDelete;

        public IProvider? providerToSwitch;
    }

    /// <summary>
    /// Result of an account addition; the completion handler casts the event args to this type and
    /// acts only when requestId equals the id it stored from AddAccountWithoutUI.
    /// </summary>
    public class AddAccountStatus : EventArgs
    {
        public String? requestId;
        public bool isSuccess;
    }

    public class AccountReady : EventArgs
    {
        public IProvider? provider;
    }
    public class AccountMigrationController : IAccountMigrationController
    {
        #region Declarations
        private IHostIndexControls hostIndexControl;
        private ICtxAccountMigrationSetting _ctxAccountMigrationSetting;
        private IAccountConfigController controller;
        private Analytics.ICtxAnalytics analytics;
        
        /// <summary>
        /// Static, so every instance shares the same subscribers; raised with
        /// AccountDeleteEventArgs when a migrated store's valid-to date has passed.
        /// </summary>
        public static EventHandler? onSFValidityExpired;
        /// <summary>
        /// Static event that carries the add-account result; AddNewWSAccount subscribes just before
        /// sending the request, and the handler unsubscribes on the first event it receives.
        /// </summary>
        public static EventHandler? onAddAccountWithoutUiComplete;

        /// <summary>
        /// Set together with sfAccount by StartSFToWSMigration and read by AddNewWSAccount; both
        /// stay null until a migration is offered.
        /// </summary>
        private string? newWSUrl;
        /// <summary>
        /// Id returned by AddAccountWithoutUI; completion events carrying any other id are ignored.
        /// </summary>
        private string? addAccountRequestId;
        private IProvider? sfAccount;
        /// <summary>
        /// Set when the workflow starts without a current store, that is, in the all-accounts view.
        /// </summary>
        private bool isInAllAcountsView;
        #endregion
        
        public AccountMigrationController(IAccountConfigController controller, IHostIndexControls hostIndex, ICtxAccountMigrationSetting ctxAccountMigrationSetting, Analytics.ICtxAnalytics ctxAnalytics)
        {
            this.controller = controller;
            _ctxAccountMigrationSetting = ctxAccountMigrationSetting;
            this.hostIndexControl = hostIndex;
            this.analytics = ctxAnalytics;
        }

        /// <summary>
        /// This fucntion checks whether the provider passed is elgible for migration or not
        /// </summary>
        /// <returns> TRUE, if name match and the migrationStatus has not been set before </returns>
        public bool IsWSMigrationRequired(IProvider p, string url)
        {
            // The host of the store's ConfigURL must equal url, ignoring case, and the store must
            // have no migration state yet. Hosts that differ only in letter case match. new Uri
            // throws if ConfigURL is not an absolute URI.
            if (string.Compare(new Uri(p.ConfigURL).Host, url, StringComparison.OrdinalIgnoreCase) == 0
                && p.WSMigrationStatus == WSMigrationState.None)
            {
                return true;
            }
            return false;
        }

        public string CheckAndReturnNewWorkspaceUrl(IProvider p)
        {
            // IsCloudAccount returns bool?, so only an explicit false continues; a null result is
            // handled like a cloud store and gets no migration URL.
            bool? isCloudProvider = p.IsCloudAccount();
            if (isCloudProvider == false)
            {
                string configUrl = p.ConfigURL;
                string hostName = new Uri(configUrl).Host;

                // hostName comes from the same ConfigURL that IsWSMigrationRequired parses, so its
                // host test always passes here and only the WSMigrationStatus check decides.
                if (IsWSMigrationRequired(p, hostName))
                {
                    var gacsHandle = AccountConfig.GACS.GacsApiManager.GetGacsHandle(p);
                    // The URL comes from the setting source, keyed by this store's service record
                    // id; a blank result means no migration is configured.
                    string wsMigrationUrl = _ctxAccountMigrationSetting.GetWSMigrationURL(p.ServiceRecordId, gacsHandle);

                    if (!string.IsNullOrWhiteSpace(wsMigrationUrl))
                    {
                        Tracer.AccountMigration.Trace("Account Migration setting is found store " + configUrl);
                        return wsMigrationUrl;
                    }
                }
            }

            // The no-migration result is empty, not null; callers test it with IsNullOrWhiteSpace.
            return string.Empty;
        }

        /// <summary>
        /// Returns false only when a valid-to date exists and today is on or past it; a store with
        /// no date counts as valid. noOfDaysValid receives the remaining days, or 0 when no date is
        /// found.
        /// </summary>
        public bool IsStoreValid(IProvider p, ref double noOfDaysValid)
        {
            noOfDaysValid = 0;

            var gacsHandle = AccountConfig.GACS.GacsApiManager.GetGacsHandle(p);
            if (_ctxAccountMigrationSetting.GetSFValidToDate(p.ServiceRecordId, out DateTime validDate, gacsHandle))
            {
                // Example: a valid-to date three days after today gives 3 and the store is valid;
                // a date equal to today gives 0 and the store has expired. If validDate carries a
                // time of day, the result can be fractional.
                var diff = validDate - DateTime.Today;
                noOfDaysValid = diff.TotalDays;

                if (noOfDaysValid <= 0)
                {
                    Tracer.AccountMigration.Trace("SF Account has expired");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the first store whose ConfigURL host equals the host of newWSUrl, ignoring case,
        /// or null when none matches. new Uri throws if newWSUrl or any ConfigURL it checks is not
        /// absolute.
        /// </summary>
        public IProvider? GetProviderToSwitch(IList<IProvider> providers, string newWSUrl)
        {
            var url = new Uri(newWSUrl);
            string hostName = url.Host;

            return providers.FirstOrDefault(p => new Uri(p.ConfigURL).Host.Equals(hostName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Only stores whose migration state is Enabled or later are checked, and the &amp;&amp;
        /// short-circuit means IsStoreValid runs only for those. On expiry it records analytics,
        /// raises onSFValidityExpired and returns true, so the caller stops at the first expired
        /// store.
        /// </summary>
        public bool CheckValidityAndDeleteOldStore(IList<IProvider> providerList,
                                            IProvider currentProvider,
                                            IProvider providerToDelete)
        {
            double noOfDaysValid = -1;

            if (providerToDelete.WSMigrationStatus >= WSMigrationState.Enabled &&
                !IsStoreValid(providerToDelete, ref noOfDaysValid))
            {
                IProvider? providerToSwitch = null;
                string newWSUrl = providerToDelete.WSMigrationUrl;

                Tracer.AccountMigration.Trace("The store needs to be deleted as per admin settings");
                // A replacement store is looked up only when the store being removed is the active
                // one (compared by ConfigURL; currentProvider is null in the all-accounts view)
                // and the store has a saved WS URL.
                if (providerToDelete.ConfigURL == currentProvider?.ConfigURL && !string.IsNullOrWhiteSpace(newWSUrl))
                {
                    Tracer.AccountMigration.Trace("The store that needs to be deleted is current active store. Switching store needs to be done");
                    providerToSwitch = GetProviderToSwitch(providerList, newWSUrl);
                }

                GAEvents.SendAccountMigrationStoreRemovalInfo(analytics, providerToDelete.ConfigURL);

                onSFValidityExpired.Invoke(this, new AccountDeleteEventArgs { providerToDelete = providerToDelete, providerToSwitch = providerToSwitch });

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true after storing newWSUrl and sfAccount and showing the migration page;
        /// returns false, with no state change, when no URL is found.
        /// </summary>
        public bool StartSFToWSMigration(IProvider p)
        {
            string newWSUrl = CheckAndReturnNewWorkspaceUrl(p);
            if (!string.IsNullOrWhiteSpace(newWSUrl))
            {
                Tracer.AccountMigration.Trace("Found a migration WS URL - " + newWSUrl);

                this.newWSUrl = newWSUrl;
                this.sfAccount = p;
                ShowAccountMigrationPage();
                return true;
            }
            return false;
        }

        /// <summary>
        /// With no current store, every store is tried for migration and the first offer ends the
        /// workflow; with an SF current store, only that store is tried. If no migration page was
        /// shown, the stores are then scanned for expiry, and the first expired store ends the
        /// loop.
        /// </summary>
        public void StartAccountMigrationWorkFlow(IList<IProvider> providers, IProvider? currentProvider)
        {
            //If All Accounts view is getting loaded we need to go through all the stores in the provider list
            if (currentProvider == null)
            {
                Tracer.AccountMigration.Trace("In All Account View, checking the Account Migration settings for all the stores");
                this.isInAllAcountsView = true;
                foreach (var p in providers)
                {
                    if (StartSFToWSMigration(p))
                    {
                        return;
                    }
                }
            }
            // If the current provider is StoreFront type only then we need to check whether WS migration is required for that store
            else if (currentProvider.StoreType == StoreType.StoreFront)
            {
                if (StartSFToWSMigration(currentProvider))
                {
                    return;
                }
            }

            //In All account page Currentprovider would have been null 
            foreach (var p in providers)
            {
                if (CheckValidityAndDeleteOldStore(providers, currentProvider, p))
                {
                    return;
                }
            }
        }


        /// <summary>
        /// Must follow a StartSFToWSMigration that returned true, because it uses newWSUrl and
        /// sfAccount. The store is marked Enabled with its WS URL before the result is known;
        /// AddAccountWithoutUiComplete reverts this if the addition fails.
        /// </summary>
        public void AddNewWSAccount()
        {
            Tracer.AccountMigration.Trace("Adding the account using configURL - {0}", newWSUrl);

            onAddAccountWithoutUiComplete += AddAccountWithoutUiComplete;
            this.addAccountRequestId = controller.AddAccountWithoutUI(newWSUrl, "false", null, false, "", true);
            sfAccount.WSMigrationStatus = WSMigrationState.Enabled;
            sfAccount.WSMigrationUrl = newWSUrl;
            hostIndexControl.CurrentView = View.LoadingGrid;

            GAEvents.SendAccountMigrationPageAction(analytics, true, sfAccount.ConfigURL);
        }

        private void AddAccountWithoutUiComplete(object? sender, EventArgs e)
        {
            // Unsubscribes on the first event it receives, whatever request id that event carries.
            onAddAccountWithoutUiComplete -= AddAccountWithoutUiComplete;
            Tracer.AccountMigration.Trace("Status of Add account received");

            // This is a direct cast, so args raised on this event must be AddAccountStatus or the
            // cast throws InvalidCastException.
            var addAccountStatus = (AddAccountStatus)e;
            if (addAccountStatus.requestId == this.addAccountRequestId)
            {
                if (addAccountStatus.isSuccess)
                {
                    Tracer.AccountMigration.Trace("New WS Addition was successful");
                }
                else
                {
                    Tracer.AccountMigration.Trace("New WS Addition was NOT successful");
                    // A failed addition returns the store to None with an empty URL, so
                    // IsWSMigrationRequired can offer the migration again on a later run.
                    sfAccount.WSMigrationStatus = WSMigrationState.None;
                    sfAccount.WSMigrationUrl = string.Empty;
                }
                GAEvents.SendAccountMigrationStatus(analytics, addAccountStatus.isSuccess, sfAccount.ConfigURL);
            }
        }

        /// <summary>
        /// Adds one skip to the store offered by StartSFToWSMigration and returns to the user index
        /// grid; ShowAccountMigrationPage computes the remaining skips from this count.
        /// </summary>
        public void SkipWSMigration()
        {
            Tracer.AccountMigration.Trace("Skipping the WS Migration as per user selection");
            sfAccount.MigrationSkipCount += 1;

            this.hostIndexControl.BringGridToFront(Grids.User_index);

            GAEvents.SendAccountMigrationPageAction(analytics, false, sfAccount.ConfigURL);
        }

        /// <summary>
        /// Replaces the setting source used for the migration URL and valid-to date lookups.
        /// </summary>
        public void SetAccountMigrationSetting(ICtxAccountMigrationSetting ctxAccountMigrationSetting)
        {
            this._ctxAccountMigrationSetting = ctxAccountMigrationSetting;
        }

        private void ShowAccountMigrationPage()
        {
            Tracer.AccountMigration.Trace("Switching to Account Migration page");

            // Remaining skips are 3 minus the store's skip count; for example, a count of 1 gives
            // the string "2".
            String remainingSkips = (3u - sfAccount.MigrationSkipCount).ToString();

            this.controller.StartAccountMigrationFlow(remainingSkips);
            this.hostIndexControl.BringGridToFront(Grids.Migration);
        }

        /// <summary>
        /// Applies only when the current store is a cloud account. It looks for a store marked
        /// Enabled whose WS migration URL has the current store's host, and sets that store to
        /// OnboardingScreenPending in memory. Because of this, a second call finds no Enabled match
        /// and returns false.
        /// </summary>
        public bool IsMigrationOnboardingScreenRequired(IProvider? currentProvider, IList<IProvider> providers)
        {
            if (currentProvider != null && (currentProvider.IsCloudAccount() == true))
            {
                string currentHostName = new Uri(currentProvider.ConfigURL).Host;
                IProvider? migratedProvider = providers.FirstOrDefault(p => (p.WSMigrationStatus == WSMigrationState.Enabled) &&
                                                              !string.IsNullOrWhiteSpace(p.WSMigrationUrl) &&
                                                              (new Uri(p.WSMigrationUrl!).Host == currentHostName));
                if (migratedProvider != null)
                {
                    Tracer.AccountMigration.Trace("Additional Onboading screen is required.");
                    //Update the state in memory
                    migratedProvider.WSMigrationStatus = WSMigrationState.OnboardingScreenPending;

                    return true;
                }
            }

            return false;
        }

        public void SendGAEventForSwitchStore(String configUrl)
        {
            Tracer.AccountMigration.Trace("Switching back to StoreFront store");
            GAEvents.SendAccountMigrationSwitchStoreInfo(analytics, configUrl);
        }
    }
}

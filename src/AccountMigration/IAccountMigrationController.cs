/*
 * Declares the steps for moving a user from an existing store to a new workspace URL. These cover
 * checks on a provider, picking the provider to switch to, deleting the old store, and the user's
 * choice to add or skip.
 */
using System;
using System.Collections.Generic;
using CWAConfigManager;
using Dazzle.Model;

namespace AccountMigration
{
    public interface IAccountMigrationController
    {
        bool IsWSMigrationRequired(IProvider p, String url);
        string CheckAndReturnNewWorkspaceUrl(IProvider p);
        /// <summary>
        /// Besides the verdict, writes a day count back through the ref argument, which callers
        /// must initialise first.
        /// </summary>
        bool IsStoreValid(IProvider p, ref Double noOfDaysValid);
        IProvider GetProviderToSwitch(IList<IProvider> providers, string newWSUrl);
        bool CheckValidityAndDeleteOldStore(IList<IProvider> providerList, IProvider currentProvider, IProvider providerToDelete);
        bool StartSFToWSMigration(IProvider p);
        void StartAccountMigrationWorkFlow(IList<IProvider> providers, IProvider currentProvider);
        void AddNewWSAccount();
        void SkipWSMigration();
        void SetAccountMigrationSetting(ICtxAccountMigrationSetting ctxAccountMigrationSetting);
        bool IsMigrationOnboardingScreenRequired(IProvider currentProvider, IList<IProvider> providers);
        void SendGAEventForSwitchStore(String configUrl);
    }
}

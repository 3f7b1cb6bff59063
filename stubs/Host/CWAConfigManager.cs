// Stand-in for the host's configuration manager contracts (CWAConfigManager): the account-migration
// settings, answered from the host's store list, and the first-time-use processor contract.
using System;
using CtxGacs.CLI;
using Dazzle.Model;

namespace CWAConfigManager
{
    /// <summary>
    /// The administrator's account-migration settings for a store.
    /// </summary>
    public interface ICtxAccountMigrationSetting
    {
        /// <summary>
        /// The Workspace URL the store migrates to; empty for none.
        /// </summary>
        string GetWSMigrationURL(string serviceRecordId, IGacsClientHandleCLI gacsHandle);

        /// <summary>
        /// True with the date when the store has a valid-to date.
        /// </summary>
        bool GetSFValidToDate(string serviceRecordId, out DateTime validDate, IGacsClientHandleCLI gacsHandle);
    }

    public interface ICtxFTUProcessorStub
    {
    }

    /// <summary>
    /// Reads StoreProvider.MigrationSettingWorkspaceUrl and MigrationSettingValidToDate of the store
    /// in GlobalState.Instance; a store without them has no migration settings.
    /// </summary>
    public class CtxAccountMigrationSetting : ICtxAccountMigrationSetting
    {
        public string GetWSMigrationURL(string serviceRecordId, IGacsClientHandleCLI gacsHandle)
        {
            return GlobalState.Instance.FindByServiceRecordId(serviceRecordId)?.MigrationSettingWorkspaceUrl ?? string.Empty;
        }

        public bool GetSFValidToDate(string serviceRecordId, out DateTime validDate, IGacsClientHandleCLI gacsHandle)
        {
            DateTime? configured = GlobalState.Instance.FindByServiceRecordId(serviceRecordId)?.MigrationSettingValidToDate;
            validDate = configured ?? DateTime.MinValue;
            return configured.HasValue;
        }
    }
}

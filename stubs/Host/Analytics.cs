// Stand-in for the host's usage analytics (Analytics) and its ready-made events
// (Dazzle.BaseClassLibrary.Analytics): every event is traced, nothing is sent anywhere.
using Dazzle.Logger;

namespace Analytics
{
    public interface ICtxAnalytics
    {
        void LogEvent(string category, string action, string label, int value);
    }

    public class CtxAnalytics : ICtxAnalytics
    {
        private static readonly CtxAnalytics instance = new CtxAnalytics();
        private static readonly TraceModule AnalyticsTrace = new TraceModule("Analytics");

        public static ICtxAnalytics GetAnalytics()
        {
            return instance;
        }

        public void LogEvent(string category, string action, string label, int value)
        {
            AnalyticsTrace.Trace("LogEvent(category: " + category + ", action: " + action + ", label: " + label + ", value: " + value + ")");
        }
    }

    public static class CtxAnalyticsConst
    {
        public const string CATEGORY_WEB_TO_NATIVE_ACCOUNT = "WebToNativeAccount";
        public const string ACTION_ADD_ACCOUNT_FROM_WEB_TO_NATIVE = "AddAccountFromWebToNative";
        public const string LABEL_WEB_TO_NATIVE_ACCOUNT_SWITCHED = "Switched";
        public const string LABEL_WEB_TO_NATIVE_ACCOUNT_BLOCKED = "Blocked";
        public const string LABEL_WEB_TO_NATIVE_ACCOUNT_CANCELLED = "Cancelled";
        public const string LABEL_WEB_TO_NATIVE_ACCOUNT_ADDED = "Added";
        public const string LABEL_WEB_TO_NATIVE_ACCOUNT_FAILED = "Failed";
    }
}

namespace Dazzle.BaseClassLibrary.Analytics
{
    /// <summary>
    /// The account-migration events, each logged through the analytics given with the store's
    /// config URL as the label.
    /// </summary>
    public static class GAEvents
    {
        private const string AccountMigrationCategory = "AccountMigration";

        public static void SendAccountMigrationStoreRemovalInfo(global::Analytics.ICtxAnalytics analytics, string configUrl)
        {
            analytics?.LogEvent(AccountMigrationCategory, "StoreRemoval", configUrl, 1);
        }

        public static void SendAccountMigrationPageAction(global::Analytics.ICtxAnalytics analytics, bool accepted, string configUrl)
        {
            analytics?.LogEvent(AccountMigrationCategory, accepted ? "PageActionContinue" : "PageActionSkip", configUrl, 1);
        }

        public static void SendAccountMigrationStatus(global::Analytics.ICtxAnalytics analytics, bool isSuccess, string configUrl)
        {
            analytics?.LogEvent(AccountMigrationCategory, isSuccess ? "StatusSuccess" : "StatusFailure", configUrl, 1);
        }

        public static void SendAccountMigrationSwitchStoreInfo(global::Analytics.ICtxAnalytics analytics, string configUrl)
        {
            analytics?.LogEvent(AccountMigrationCategory, "SwitchStore", configUrl, 1);
        }
    }
}

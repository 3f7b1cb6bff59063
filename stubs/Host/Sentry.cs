// Stand-in for the host's crash-reporting wrapper (SentryCrashReportingHelper): breadcrumbs are handed
// on to the Sentry SDK, which keeps them only once the host has initialised it.
using Sentry;

namespace SentryCrashReportingHelper
{
    public static class SentryCrashReporting
    {
        public enum BreadcrumbLevel
        {
            Info
        }

        public static void AddBreadCrumb(string message, string category, BreadcrumbLevel level = BreadcrumbLevel.Info)
        {
            SentrySdk.AddBreadcrumb(message, category, null, null, Sentry.BreadcrumbLevel.Info);
        }
    }
}

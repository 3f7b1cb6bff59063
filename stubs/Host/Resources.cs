// Stand-in for the host's string resources (Dazzle.Resources): the user-facing texts the module
// shows, in plain English.
namespace Dazzle.Resources
{
    public static class CommonResource
    {
        public static string StoreDisabledDueToGACS { get; } = "As per the policy set by your administrator, one or more of your stores have been disabled.";

        public static string WebToNativeMigrationBlockedTitle { get; } = "Account cannot be added";

        public static string WebToNativeMigrationBlockedMessage { get; } = "This account cannot be added because its address contains characters that are not allowed:";

        public static string WebToNativeMigrationTrustAccountTitle { get; } = "Add account";

        public static string WebToNativeMigrationTrustAccountMessage { get; } = "Do you trust this account and want to add it to the app?";

        public static string WebToNativeMigrationFailureTitle { get; } = "Account not added";

        public static string WebToNativeMigrationFailureMessage { get; } = "The account could not be added:";
    }
}

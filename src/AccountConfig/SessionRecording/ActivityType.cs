using System;

namespace AccountConfig.SessionRecording
{
    /// <summary>
    /// Enum <c>ActivityType</c> defines the user activity.
    /// </summary>
    public enum ActivityType
    {
        /// <summary>
        /// The order fixes the underlying values, so new members go at the end.
        /// </summary>
        Logoff,
        StoreRemoval,
        Exit,
        ResetOrUninstall
    }
}

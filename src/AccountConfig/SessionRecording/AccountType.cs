using System;

namespace AccountConfig.SessionRecording
{
    /// <summary>
    /// Enum <c>AccountType</c> defines on premise or cloud account type.
    /// </summary>
    public enum AccountType
    {
        /// <summary>
        /// Underlying values 0 and 1 follow declaration order, so the order must stay.
        /// </summary>
        OnPremise,
        Cloud
    }
}

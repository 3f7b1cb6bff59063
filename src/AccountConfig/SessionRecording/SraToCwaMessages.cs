using System;

namespace AccountConfig.SessionRecording
{
    /// <summary>
    /// Enum <c>SraToCwaMessages</c> defines messages sent by SRA to CWA.
    /// </summary>
    public enum SraToCwaMessages
    {
        /// <summary>
        /// Codes in the 2000s come from SRA; ReadyForExit answers Exit.
        /// </summary>
        GetStoreInformation = 2001,
        ReadyForExit = 2002
    }
}

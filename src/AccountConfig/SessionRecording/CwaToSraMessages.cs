using System;

namespace AccountConfig.SessionRecording
{
    /// <summary>
    /// Enum <c>CwaToSraMessages</c> defines messages sent by CWA to SRA.
    /// </summary>
    public enum CwaToSraMessages
    {
        /// <summary>
        /// Codes in the 1000s go from CWA to SRA; keep them separate from the 2000s.
        /// </summary>
        StoreInformation = 1001,
        Exit = 1002
    }
}

/*
 * Pairs an integer result with a preserved request id, marshalled as a UTF-16 string pointer.
 */
using System.Runtime.InteropServices;

namespace AccountConfig
{
    public struct ConfigCRStatusParams
    {
        public int result;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string preservedRequestID;
    }
}

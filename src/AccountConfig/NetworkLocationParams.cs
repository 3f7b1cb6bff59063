/*
 * Pairs a numeric location code with a store URL marshalled as UTF-16.
 */
using System.Runtime.InteropServices;

namespace AccountConfig
{
    public struct NetworkLocationParams
    {
        public uint location;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string storeUrl;
    }
}

// Stand-in for the host's window-message wrapper (Dazzle.BaseClassLibrary.Win32): message ids are
// numbered per name, no receiver window exists here, and posted messages are only traced.
using System;
using System.Collections.Generic;
using Dazzle.Logger;

namespace Dazzle.BaseClassLibrary.Win32
{
    public interface INativeMethodsWrapper
    {
        uint RegisterWindowMessage(string message);

        IntPtr FindWindow(string className, string windowName);

        bool PostMessage(IntPtr windowHandle, int message, IntPtr wParam, IntPtr lParam);
    }

    public class NativeMethodsWrapper : INativeMethodsWrapper
    {
        private const uint FirstRegisteredMessage = 0xC000;
        private static readonly TraceModule NativeTrace = new TraceModule("NativeMethods");
        private static readonly Dictionary<string, uint> registeredMessages = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The same name always gets the same id within the process, from the registered-message
        /// range upwards.
        /// </summary>
        public uint RegisterWindowMessage(string message)
        {
            lock (registeredMessages)
            {
                if (!registeredMessages.TryGetValue(message, out uint id))
                {
                    id = FirstRegisteredMessage + (uint)registeredMessages.Count;
                    registeredMessages[message] = id;
                }

                NativeTrace.Trace("RegisterWindowMessage(" + message + ") = " + id);
                return id;
            }
        }

        public IntPtr FindWindow(string className, string windowName)
        {
            NativeTrace.Trace("FindWindow(" + className + ", " + windowName + "): no such window");
            return IntPtr.Zero;
        }

        public bool PostMessage(IntPtr windowHandle, int message, IntPtr wParam, IntPtr lParam)
        {
            NativeTrace.Trace("PostMessage(" + windowHandle + ", " + message + ", " + wParam + ", " + lParam + "): not delivered");
            return false;
        }
    }
}

// Stand-in for the host's shared event bus and event payloads (Shared): named in-process events, the
// sign-in information handed to GACS calls, and the event-args the module sends or handles.
using System;
using System.Collections.Generic;

namespace Shared
{
    /// <summary>
    /// A named in-process event bus: SendEvent calls every handler registered for the name, in
    /// the order they were registered, on the caller's thread.
    /// </summary>
    public static class EventManager
    {
        private static readonly Dictionary<string, List<EventHandler>> handlers = new Dictionary<string, List<EventHandler>>();

        public static void Register(string eventName, EventHandler handler)
        {
            lock (handlers)
            {
                if (!handlers.TryGetValue(eventName, out List<EventHandler> list))
                {
                    list = new List<EventHandler>();
                    handlers[eventName] = list;
                }

                list.Add(handler);
            }
        }

        public static void Register(List<string> eventNames, EventHandler handler)
        {
            foreach (string eventName in eventNames)
            {
                Register(eventName, handler);
            }
        }

        public static void SendEvent(string eventName, object sender, EventArgs args)
        {
            EventHandler[] toCall;
            lock (handlers)
            {
                if (!handlers.TryGetValue(eventName, out List<EventHandler> list))
                {
                    return;
                }

                toCall = list.ToArray();
            }

            foreach (EventHandler handler in toCall)
            {
                handler(sender, args);
            }
        }
    }

    public class LoginInfo
    {
        public string configUrl { get; set; }

        public string authDomain { get; set; }

        public string privateGacsEndPoint { get; set; }

        public string userSid { get; set; }

        public string serviceRecordId { get; set; }
    }

    public class AddAccountWindowDisplayedEventArgs : EventArgs
    {
        public AddAccountWindowDisplayedEventArgs(DateTime timestamp)
        {
            Timestamp = timestamp;
        }

        public DateTime Timestamp { get; }
    }

    public class AddAccountFlowStartedEventArgs : EventArgs
    {
        public AddAccountFlowStartedEventArgs(DateTime timestamp)
        {
            Timestamp = timestamp;
        }

        public DateTime Timestamp { get; }
    }

    /// <summary>
    /// Sent by the host as "AddAccountFlowFinished" once a store has been added.
    /// </summary>
    public class AddAccountFlowFinishedEventArgs : EventArgs
    {
        public string serviceRecordId { get; set; }

        public string gacsClientHandle { get; set; }
    }

    /// <summary>
    /// Sent by the host as "LoginFinished" after a sign-in to a store.
    /// </summary>
    public class LoginFinishedEventArgs : EventArgs
    {
        public LoginInfo loginInfo { get; set; }
    }

    /// <summary>
    /// Sent by the host as "StoreDeletion" when a store is removed.
    /// </summary>
    public class StoreDeletionEventArgs : EventArgs
    {
        public string serviceRecordId { get; set; }

        public string storeUrl { get; set; }
    }
}

/*
 * Event data that carries one received message as a string.
 */
using System;

namespace AccountConfig.SessionRecording
{
    public class MessageReceivedEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}

using System;
using System.IO;

namespace AccountConfig.Tests
{
    /// <summary>
    /// Captures the trace (standard error) until disposed, then restores the writer it replaced.
    /// </summary>
    public sealed class TraceCapture : IDisposable
    {
        private readonly TextWriter saved = Console.Error;
        private readonly StringWriter text = new StringWriter();
        private readonly TextWriter writer;

        public TraceCapture()
        {
            writer = TextWriter.Synchronized(text);
            Console.SetError(writer);
        }

        public string Text
        {
            get { lock (writer) { return text.ToString(); } }
        }

        public void Dispose()
        {
            Console.SetError(saved);
        }
    }
}

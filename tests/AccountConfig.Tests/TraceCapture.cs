using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace AccountConfig.Tests
{
    /// <summary>
    /// Captures the trace (standard error) until disposed, then restores the writer it replaced. The
    /// stand-ins that only trace what they are asked (the receiver, the certificate viewer) are read here.
    /// </summary>
    internal sealed class TraceCapture : TextWriter
    {
        private readonly TextWriter original = Console.Error;
        private readonly StringBuilder text = new StringBuilder();

        public TraceCapture()
        {
            Console.SetError(this);
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public string Text
        {
            get { lock (text) { return text.ToString(); } }
        }

        public override void Write(char value)
        {
            lock (text)
            {
                text.Append(value);
            }
        }

        public string[] Lines(string part)
        {
            return Text.Split('\n').Where(l => l.Contains(part)).ToArray();
        }

        /// <summary>
        /// Waits a few seconds for a trace line holding the text and returns it.
        /// </summary>
        public string WaitFor(string part)
        {
            SpinWait.SpinUntil(() => Lines(part).Length > 0, 10000);
            Assert.True(Lines(part).Length > 0, "no trace line with " + part);
            return Lines(part)[0];
        }

        protected override void Dispose(bool disposing)
        {
            Console.SetError(original);
            base.Dispose(disposing);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace AccountConfig.Tests
{
    /// <summary>
    /// The receiver stand-in only traces what it is asked (one line on standard error), so the
    /// tests read the trace while one of these is open.
    /// </summary>
    internal sealed class AccountFlowTrace : TextWriter
    {
        private readonly TextWriter original = Console.Error;
        private readonly StringBuilder text = new StringBuilder();

        public AccountFlowTrace()
        {
            Console.SetError(this);
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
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
            lock (text)
            {
                return text.ToString().Split('\n').Where(l => l.Contains(part)).ToArray();
            }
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

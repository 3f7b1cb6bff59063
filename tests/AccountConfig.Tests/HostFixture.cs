using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AccountConfig;
using Dazzle.BaseClassLibrary;
using Dazzle.Browsers;
using Xunit;

namespace AccountConfig.Tests
{
    /// <summary>
    /// The controller keeps its bridge and ready state in statics, so the tests share one controller,
    /// created as the host creates it, and record what the page receives.
    /// </summary>
    public sealed class HostFixture
    {
        private readonly List<(string Name, string[] Args)> calls = new List<(string, string[])>();

        public HostWindow Window { get; } = new HostWindow(TextWriter.Null);
        public HostWebView WebView { get; } = new HostWebView(TextWriter.Null);
        public AccountConfigController Controller { get; }

        public HostFixture()
        {
            WebView.ScriptCalled += (name, args) => { lock (calls) { calls.Add((name, args)); } };
            Controller = new AccountConfigController(Window, WebView, WebView);
            Page.accountConfigReady();
        }

        public AccountConfigBridge Page
        {
            get { return (AccountConfigBridge)WebView.ScriptObjects["accountConfigNative"]; }
        }

        public string[] Calls(string name)
        {
            lock (calls)
            {
                return calls.Where(c => c.Name == name).Select(c => string.Join("|", c.Args)).ToArray();
            }
        }

        /// <summary>
        /// Waits for the page to receive a call of that name whose first argument is the id.
        /// </summary>
        public string[] WaitFor(string name, string id, int timeoutMs = 10000)
        {
            string[] found = null;
            SpinWait.SpinUntil(() =>
            {
                lock (calls)
                {
                    found = calls.Where(c => c.Name == name && (id == null || c.Args.FirstOrDefault() == id)).Select(c => c.Args).LastOrDefault();
                }
                return found != null;
            }, timeoutMs);
            Assert.True(found != null, "the page did not receive " + name + " for " + id);
            return found;
        }
    }

    [CollectionDefinition("controller", DisableParallelization = true)]
    public class ControllerCollection : ICollectionFixture<HostFixture>
    {
    }
}

// Stand-in for the desktop host's main window, web view and script caller: they keep what the module
// sets and write each view change and each script call to a writer, as the host and the page would see it.
using System;
using System.Collections.Generic;
using System.IO;
using Dazzle.Browsers;

namespace Dazzle.BaseClassLibrary
{
    public class HostWindow : IHostIndexControls
    {
        private readonly TextWriter output;
        private View currentView;
        private View preservedView;
        private WindowVisibilityState windowVisibilityState = new WindowVisibilityState { IsOnScreen = true };

        public HostWindow(TextWriter output)
        {
            this.output = output;
        }

        public View CurrentView
        {
            get { return currentView; }
            set
            {
                currentView = value;
                output.WriteLine("host: view " + value);
            }
        }

        public WindowVisibilityState WindowVisibilityState
        {
            get { return windowVisibilityState; }
            set
            {
                windowVisibilityState = value;
                output.WriteLine("host: window onScreen=" + value?.IsOnScreen + " activate=" + value?.ShouldActivate);
            }
        }

        public IntPtr SspHandle
        {
            get { return IntPtr.Zero; }
        }

        public void BringGridToFront(Grids grid)
        {
            output.WriteLine("host: grid " + grid);
        }

        public void RestoreWindowToAppropriateState(bool activate, string source)
        {
            windowVisibilityState = new WindowVisibilityState { IsOnScreen = true, ShouldActivate = activate };
            output.WriteLine("host: window restored for " + source);
        }

        public void PreserveViewBeforeAddAccount()
        {
            preservedView = currentView;
        }

        public void HandleCloseOnAddAccount()
        {
            CurrentView = preservedView;
        }

        public void RestoreViewOnLoginWindowClose(View storedView)
        {
            CurrentView = storedView;
        }
    }
}

namespace Dazzle.Browsers
{
    public class HostWebView : ICtxWebBrowser, ICallsToJavascript
    {
        private readonly TextWriter output;

        public Dictionary<string, object> ScriptObjects { get; } = new Dictionary<string, object>();

        // Raised for each script call, with the function name and its arguments.
        public event Action<string, string[]> ScriptCalled;

        public HostWebView(TextWriter output)
        {
            this.output = output;
        }

        public void SetJavaScriptObjectRepository(object hostObject, string name)
        {
            ScriptObjects[name] = hostObject;
        }

        public void invokeScriptAsync(string functionName, params string[] args)
        {
            output.WriteLine("page <- " + functionName + "(" + string.Join(", ", args) + ")");
            ScriptCalled?.Invoke(functionName, args);
        }
    }
}

// Stand-in for the host's web-view contracts (Dazzle.Browsers) and browser helper
// (Dazzle.BrowserLauncher): the host implements the web view and the script caller; the helper
// answers from the host's settings and the sign-in window state.
using Dazzle.Logger;

namespace Dazzle.Browsers
{
    /// <summary>
    /// The embedded web view that shows the account-configuration page.
    /// </summary>
    public interface ICtxWebBrowser
    {
        /// <summary>
        /// Exposes hostObject to page script under name.
        /// </summary>
        void SetJavaScriptObjectRepository(object hostObject, string name);
    }

    /// <summary>
    /// Calls a named function of the page with string arguments.
    /// </summary>
    public interface ICallsToJavascript
    {
        void invokeScriptAsync(string functionName, params string[] args);
    }

    public interface ICTXBrowserFactory
    {
    }

    public class CTXBrowserFactory : ICTXBrowserFactory
    {
    }
}

namespace Dazzle.BrowserLauncher
{
    public static class CtxBrowserHelper
    {
        private static readonly TraceModule BrowserTrace = new TraceModule("BrowserHelper");

        /// <summary>
        /// No while adding stores is not allowed or the sign-in window is open; yes otherwise.
        /// </summary>
        public static bool CanAccountAdditionProceed(string paramsJson)
        {
            bool canProceed = Config.AllowAddStore && !AuthmanLite.AuthmanLiteController.IsAMLWindowOpen;
            BrowserTrace.Trace("CanAccountAdditionProceed(" + paramsJson + ") = " + canProceed);
            return canProceed;
        }
    }
}

// Stand-in for the host's receiver and dispatcher shims (Dazzle.BaseClassLibrary.Shims): the receiver
// calls are traced and answered from the host's store list; email discovery looks the domain up in DNS.
using System;
using System.Net;
using System.Text;
using Dazzle.Logger;
using Dazzle.Model;

namespace Dazzle.BaseClassLibrary.Shims
{
    public interface IDispatcher
    {
    }

    /// <summary>
    /// The dispatcher of the thread that starts the module.
    /// </summary>
    public class CurrentDispatcherWrapper : IDispatcher
    {
        public static CurrentDispatcherWrapper Instance { get; } = new CurrentDispatcherWrapper();
    }

    /// <summary>
    /// The native receiver the module hands store configuration to.
    /// </summary>
    public interface IAppReceiverWrapper
    {
        void AllowSetForegroundWindow(int processId);

        void ConfigureCR(string storeUrl, int flags, int windowHandle, string requestId, bool hidden);

        void SendNotificationToClients();

        void TrustAccount(string ctxAccountId, bool trust);

        void CancelConfigureCR();
    }

    /// <summary>
    /// There is no receiver process here: each request is traced. The host answers ConfigureCR
    /// itself by calling the controller's ProcessAccountInfoFromReceiver and HandleConfigCRResponse.
    /// </summary>
    public class AppReceiverWrapper : IAppReceiverWrapper
    {
        private static readonly TraceModule ReceiverTrace = new TraceModule("Receiver");

        public void AllowSetForegroundWindow(int processId)
        {
            ReceiverTrace.Trace("AllowSetForegroundWindow(" + processId + ")");
        }

        public void ConfigureCR(string storeUrl, int flags, int windowHandle, string requestId, bool hidden)
        {
            ReceiverTrace.Trace("ConfigureCR(storeUrl: " + storeUrl + ", flags: " + flags + ", window: " + windowHandle + ", requestId: " + requestId + ", hidden: " + hidden + ")");
        }

        public void SendNotificationToClients()
        {
            ReceiverTrace.Trace("SendNotificationToClients()");
        }

        public void TrustAccount(string ctxAccountId, bool trust)
        {
            ReceiverTrace.Trace("TrustAccount(" + ctxAccountId + ", " + trust + ")");
        }

        public void CancelConfigureCR()
        {
            ReceiverTrace.Trace("CancelConfigureCR()");
        }
    }

    public static class AppReceiver
    {
        private static readonly TraceModule ReceiverTrace = new TraceModule("Receiver");

        /// <summary>
        /// Looks the address's domain (the part after '@', or the whole text) up in DNS and answers
        /// "https://domain" when it resolves; throws when it does not.
        /// </summary>
        public static string GetConfigForEmail(string emailAddress)
        {
            ReceiverTrace.Trace("GetConfigForEmail(" + emailAddress + ")");
            string domain = emailAddress?.Trim() ?? string.Empty;
            int at = domain.LastIndexOf('@');
            if (at >= 0)
            {
                domain = domain.Substring(at + 1);
            }

            if (domain.Length == 0)
            {
                throw new InvalidOperationException("Email discovery failed: no domain in '" + emailAddress + "'.");
            }

            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(domain);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Email discovery failed: " + domain + " does not resolve.", ex);
            }

            if (addresses.Length == 0)
            {
                throw new InvalidOperationException("Email discovery failed: " + domain + " does not resolve.");
            }

            return "https://" + domain;
        }

        /// <summary>
        /// Appends the gateway of the store with this config URL from the host's store list;
        /// leaves the buffer as it is when the store or its gateway is unknown.
        /// </summary>
        public static void GetCurrentGatewayforStore(string storeUrl, StringBuilder gatewayUrl)
        {
            string gateway = GlobalState.Instance.FindByConfigUrl(storeUrl)?.GatewayUrl;
            ReceiverTrace.Trace("GetCurrentGatewayforStore(" + storeUrl + ") = " + gateway);
            if (!string.IsNullOrEmpty(gateway))
            {
                gatewayUrl.Append(gateway);
            }
        }
    }

    public static class StringShims
    {
        public static bool CustomStartsWith(this string text, string value, StringComparison comparison)
        {
            return text.StartsWith(value, comparison);
        }
    }
}

/*
 * Turns a store URL and a gateway URL into a store in the app, starting from
 * MigrateAccountFromWebToNative, which first removes trailing slashes. If a known store matches
 * either URL, it closes any login flow, asks for a switch through the static switchStore event
 * unless that store is already current, and raises showStoreDialogs. Otherwise AddNewAccount
 * blocks non-ASCII URLs and asks the user to trust the URL. It then adds the account without UI,
 * using the store URL, the gateway URL, or the gateway URL with a store name after "#", chosen by
 * network location. The result returns through the static onAddAccountWithoutUiComplete event and
 * is matched by request id before success or failure is reported.
 */
using AccountConfig;
using AccountConfigLib;
using Dazzle.BaseClassLibrary;
using Dazzle.CustomMessageBox;
using Dazzle.Logger;
using Dazzle.Model;
using Dazzle.Resources;
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using UtilityDotNet;
using Analytics;
using UpdaterServiceUtility.Models;

namespace WebToNativeMigration
{
    /// <summary>
    /// Result of an account addition; the completion handler casts the event args to this type and
    /// acts only when requestId equals the id it stored.
    /// </summary>
    public class WebToNativeAddAccountStatus : EventArgs
    {
        public String? requestId;
        public bool isSuccess;
    }
    public class WebToNativeAccountMigrationController : IWebToNativeAccountMigrationController
    {
        #region Declarations
        /// <summary>
        /// Static and shared by every instance; used to look up the FTU URL saved for a service
        /// record id when matching gateway URLs.
        /// </summary>
        private static readonly CWAHelper cwaHelper = new CWAHelper();
        private IHostIndexControls hostIndexControl;
        private IAccountConfigController controller;
        private Analytics.ICtxAnalytics analytics;
        
        /// <summary>
        /// Static event that carries the add-account result; AddNewAccount subscribes, and the
        /// handler unsubscribes on the first event it receives.
        /// </summary>
        public static EventHandler? onAddAccountWithoutUiComplete;
        /// <summary>
        /// Raised with the service record id of an existing matching store that is not the current
        /// one.
        /// </summary>
        public static EventHandler? switchStore;
        /// <summary>
        /// Invoked after a matching store is found, and after the result for this controller's add
        /// request is handled.
        /// </summary>
        public static Action? showStoreDialogs;
        public static EventHandler? ExitLoginPage;

        /// <summary>
        /// Id returned by the latest AddAccountWithoutUI call; the Task.Run branch in AddNewAccount
        /// can set it on a worker thread.
        /// </summary>
        private string? addAccountRequestId;
        /// <summary>
        /// URL the user agreed to trust in the prompt; it is shown again in the failure message.
        /// </summary>
        private string? trustedUrl = null;
        #endregion

        public WebToNativeAccountMigrationController(IAccountConfigController controller, IHostIndexControls hostIndex, Analytics.ICtxAnalytics ctxAnalytics)
        {
            this.controller = controller;
            hostIndexControl = hostIndex;
            this.analytics = ctxAnalytics;
        }

        public void MigrateAccountFromWebToNative(IGlobalState state, string storeUrl, string gatewayUrl)
        {
            // Does nothing unless the feature flag is on and at least one of the two URLs is
            // non-empty.
            if (!Dazzle.Config.IsGoNativeForCloudEnabled ||
                (string.IsNullOrEmpty(storeUrl) && string.IsNullOrEmpty(gatewayUrl)))
            {
                Tracer.WebToNativeAccountMigration.Trace(!Dazzle.Config.IsGoNativeForCloudEnabled ? "Web to native migration is not enabled" : "store URLs are not valid for migration. storeUrl: " + storeUrl + " , gatewayUrl: " + gatewayUrl);
                return;
            }
            //remove trailing /
            gatewayUrl = gatewayUrl.TrimEnd('/');
            storeUrl = storeUrl.TrimEnd('/');
            // The lookup runs after trimming so that it lines up with the ConfigURL values, which
            // are also compared without a trailing '/'.
            IProvider? provider = getExistingProvider(state, storeUrl, gatewayUrl);
            if (provider != null)
            {
                Tracer.WebToNativeAccountMigration.AOLogUserActivityInfo(Dazzle.Config.SupportabilityPrefix + Dazzle.Config.SupportabilityNativeAppMandate + $" Found existing store with service record id: " + provider.ServiceRecordId + " for store url: " + storeUrl + " , gateway url: " + gatewayUrl);
                Tracer.WebToNativeAccountMigration.Trace("Found existing provider with SRID: " + provider.ServiceRecordId + " for store url: " + storeUrl + " , gateway url: " + gatewayUrl);
                Tracer.WebToNativeAccountMigration.Trace("Closing any existing login flow");
                ExitLoginPage.Invoke(this, new EventArgs());
                // The current store is kept when it is the store found (by store URL or gateway);
                // otherwise the switch is requested.
                if (string.Equals(state.CurrentProvider.ConfigURL.TrimEnd('/'), provider.ConfigURL.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                {
                    Tracer.WebToNativeAccountMigration.AOLogUserActivityInfo(Dazzle.Config.SupportabilityPrefix + Dazzle.Config.SupportabilityNativeAppMandate + $" Current store has same config url: " + state.CurrentProvider.ConfigURL);
                    Tracer.WebToNativeAccountMigration.Trace("Current provider has same config url: " + state.CurrentProvider.ConfigURL);
                }
                else
                {
                    Tracer.WebToNativeAccountMigration.AOLogUserActivityInfo(Dazzle.Config.SupportabilityPrefix + Dazzle.Config.SupportabilityNativeAppMandate + $" Switching to existing store with service record id: " + provider.ServiceRecordId);
                    Tracer.WebToNativeAccountMigration.Trace("Switching to existing provider with SRID: " + provider.ServiceRecordId);
                    switchStore?.Invoke(this, new AccountConfigLib.SwitchStoreArgs()
                    {
                        switchUsingStoreId = provider.ServiceRecordId
                    });
                }

                showStoreDialogs?.Invoke();
                // Logged as a switch even when the matched store was already the current one.
                analytics.LogEvent(Analytics.CtxAnalyticsConst.CATEGORY_WEB_TO_NATIVE_ACCOUNT, Analytics.CtxAnalyticsConst.ACTION_ADD_ACCOUNT_FROM_WEB_TO_NATIVE, Analytics.CtxAnalyticsConst.LABEL_WEB_TO_NATIVE_ACCOUNT_SWITCHED, 1);
            }
            else //no store available , need to add store
            {
                AddNewAccount(storeUrl, gatewayUrl);
            }
        }

        /// <summary>
        /// Blank gateway: never a match. With a store URL, only the multi-store form counts: the
        /// gateway plus "#" plus the name from GetStoreName must equal the trimmed ConfigURL,
        /// ignoring case; if no name can be taken, the result is false. Without a store URL, the
        /// gateway matches when it equals the store's FTU URL (trimmed, ignoring case) or has the
        /// same scheme and host as ConfigURL. Example: gateway G with a store URL ending in
        /// Obrotro/Sales/discovery matches ConfigURL G#Sales.
        /// </summary>
        private bool CompareGatewayUrl(string gatewayUrl, string storeUrl, string? ftuUrl, string configUrl)
        {
            if (string.IsNullOrWhiteSpace(gatewayUrl))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(storeUrl))
            {
                string storeName = GetStoreName(storeUrl);
                if (!string.IsNullOrWhiteSpace(storeName))
                {
                    //multi store
                    return string.Equals(gatewayUrl + "#" + storeName, configUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
                }
            }
            else
            {
                //E2E and other FTU site URL
                Uri gatewayUri = new Uri(gatewayUrl.ToLowerInvariant());
                // Lowercasing before parsing makes the scheme and host comparison
                // case-insensitive; new Uri throws if the gateway or the ConfigURL is not an
                // absolute URI.
                Uri configUri = new Uri(configUrl.TrimEnd('/').ToLowerInvariant());
                //If config URL is same as gateway URL or if the scheme and host match
                return string.Equals(gatewayUrl, ftuUrl?.TrimEnd('/'), StringComparison.OrdinalIgnoreCase) || (gatewayUri.Scheme == configUri.Scheme && gatewayUri.Host == configUri.Host);
            }
            return false;
        }

        /// <summary>
        /// Returns the first store whose ConfigURL, without a trailing '/', equals the store URL
        /// ignoring case, or that passes CompareGatewayUrl. The FTU lookup runs for each store
        /// tested until a match is found. Returns null when the list is null or nothing matches.
        /// </summary>
        private IProvider? getExistingProvider(IGlobalState state, string storeUrl, string gatewayUrl)
        {
            if (state.Providers == null)
            {
                return null;
            }
            return state.Providers!.FirstOrDefault(candidateProvider =>
                (!string.IsNullOrWhiteSpace(storeUrl) && string.Equals(storeUrl, candidateProvider.ConfigURL.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)) ||
                CompareGatewayUrl(gatewayUrl, storeUrl, cwaHelper.GetFtuUrlForServiceRecordId(candidateProvider.ServiceRecordId), candidateProvider.ConfigURL));
        }

        /// <summary>
        /// Any char above 127 counts as non-ASCII; an empty string counts as ASCII.
        /// </summary>
        private bool IsASCII(string str)
        {
            foreach (char c in str)
            {
                if (c > 127)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Steps run in this order: block non-ASCII URLs, get the user's trust, close the login
        /// flow, show the loading view, subscribe for the result, then choose the URL to add. A
        /// blank store URL adds the gateway URL and a blank gateway URL adds the store URL, both on
        /// the calling thread. When both are present, the choice runs on a worker thread because it
        /// needs a network-location call.
        /// </summary>
        private void AddNewAccount(string storeUrl, string gatewayUrl)
        {
            bool isStoreUrlASCII = this.IsASCII(storeUrl);
            bool isGatewayUrlASCII = this.IsASCII(gatewayUrl);
            if (!isStoreUrlASCII || !isGatewayUrlASCII)
            {
                // Only one URL is shown, and the store URL takes precedence when both are
                // non-ASCII.
                string nonAsciiString = !isStoreUrlASCII ? storeUrl : gatewayUrl;
                string nonAsciiStringPunyCode = nonAsciiString;
                IdnMapping idnMapping = new IdnMapping();
                try
                {
                    // IdnMapping.GetAscii produces the punycode form; if it throws, the original
                    // text is shown instead.
                    nonAsciiStringPunyCode = idnMapping.GetAscii(nonAsciiString);
                }
                catch (Exception)
                {
                    Tracer.WebToNativeAccountMigration.Error("Error occurred while converting to punycode representation for url: " + nonAsciiString);
                }
                MessageBoxProvider.ShowTopMost(CommonResource.WebToNativeMigrationBlockedMessage + Environment.NewLine + Environment.NewLine + nonAsciiStringPunyCode, MessageBoxButton.OK, MessageBoxImage.Error, CommonResource.WebToNativeMigrationBlockedTitle);
                Analytics.CtxAnalytics.GetAnalytics().LogEvent(Analytics.CtxAnalyticsConst.CATEGORY_WEB_TO_NATIVE_ACCOUNT, Analytics.CtxAnalyticsConst.ACTION_ADD_ACCOUNT_FROM_WEB_TO_NATIVE, Analytics.CtxAnalyticsConst.LABEL_WEB_TO_NATIVE_ACCOUNT_BLOCKED, 1);
                return;
            }
            // The store URL is preferred for the trust prompt and becomes trustedUrl, even when
            // the gateway URL is the one finally added.
            string trustMessageUrl = !string.IsNullOrWhiteSpace(storeUrl) ? storeUrl : gatewayUrl;
            MessageBoxResult result = MessageBoxProvider.ShowTopMost(CommonResource.WebToNativeMigrationTrustAccountMessage + Environment.NewLine + Environment.NewLine + trustMessageUrl, MessageBoxButton.YesNo, MessageBoxImage.Exclamation, CommonResource.WebToNativeMigrationTrustAccountTitle);
            // The dialog offers Yes and No; only Yes proceeds, so any other result is logged as
            // cancelled.
            if (result != MessageBoxResult.Yes)
            {
                Analytics.CtxAnalytics.GetAnalytics().LogEvent(Analytics.CtxAnalyticsConst.CATEGORY_WEB_TO_NATIVE_ACCOUNT, Analytics.CtxAnalyticsConst.ACTION_ADD_ACCOUNT_FROM_WEB_TO_NATIVE, Analytics.CtxAnalyticsConst.LABEL_WEB_TO_NATIVE_ACCOUNT_CANCELLED, 1);
                return;
            }
            trustedUrl = trustMessageUrl;
            Tracer.WebToNativeAccountMigration.Trace("Closing any existing login flow");
            ExitLoginPage.Invoke(this, new EventArgs());
            Tracer.WebToNativeAccountMigration.Trace("Switching to loading view");
            hostIndexControl.CurrentView = View.LoadingGrid;
            Tracer.WebToNativeAccountMigration.AOLogUserActivityInfo(Dazzle.Config.SupportabilityPrefix + Dazzle.Config.SupportabilityNativeAppMandate + $" Adding the account using store url: {storeUrl} , gateway url: {gatewayUrl}");
            Tracer.WebToNativeAccountMigration.Trace("Adding the account using store url: " + storeUrl + " , gateway url: " + gatewayUrl);
            // Subscribed once for each accepted trust prompt; the handler detaches itself on its
            // first event.
            onAddAccountWithoutUiComplete += AddAccountWithoutUiComplete;
            if (string.IsNullOrWhiteSpace(storeUrl))
            {
                InvokeAddAccountWithoutUI(gatewayUrl);
                return;
            }
            if (string.IsNullOrWhiteSpace(gatewayUrl))
            {
                InvokeAddAccountWithoutUI(storeUrl);
                return;
            }
            Task.Run(() =>
            {
                // A LAN network location for the store URL means the store URL is added directly;
                // any other location, or a null response, falls through to the gateway.
                GetNetworkLocationResponse networkLocation = controller.GetNetworkLocation(storeUrl);
                if (networkLocation != null && string.Equals(networkLocation.Location, "NetworkLocationLAN", StringComparison.OrdinalIgnoreCase))
                {
                    Tracer.WebToNativeAccountMigration.AOLogUserActivityInfo(Dazzle.Config.SupportabilityPrefix + Dazzle.Config.SupportabilityNativeAppMandate + " Adding account using storeUrl as NetworkLocation is internal");
                    Tracer.WebToNativeAccountMigration.Trace("Adding account using storeUrl as NetworkLocation is internal");
                    InvokeAddAccountWithoutUI(storeUrl);
                    return;
                }
                Tracer.WebToNativeAccountMigration.AOLogUserActivityInfo(Dazzle.Config.SupportabilityPrefix + Dazzle.Config.SupportabilityNativeAppMandate + " Adding account using gatewayUrl as NetworkLocation is not internal");
                Tracer.WebToNativeAccountMigration.Trace("Adding account using gatewayUrl as NetworkLocation is not internal");
                string urlToBeAdded = gatewayUrl;
                // Example: a store URL ending in Obrotro/Sales/discovery gives "Sales", so gateway
                // G is added as G#Sales; if no name is found, the plain gateway is added.
                string storeName = GetStoreName(storeUrl);
                if (!string.IsNullOrWhiteSpace(storeName))
                {//multi store
                    urlToBeAdded = gatewayUrl + "#" + storeName;
                }
                InvokeAddAccountWithoutUI(urlToBeAdded);
            });
        }

        private void InvokeAddAccountWithoutUI(string url)
        {
            Tracer.WebToNativeAccountMigration.AOLogUserActivityInfo($"{Dazzle.Config.SupportabilityPrefix}{Dazzle.Config.SupportabilityNativeAppMandate} " +
                        $"Adding account with url: {url}");
            Tracer.WebToNativeAccountMigration.Trace("Invoking AddAccountWithoutUI with url: " + url);
            // Overwrites the stored request id, so only the result of the most recent call is
            // acted on.
            addAccountRequestId = controller.AddAccountWithoutUI(url, "false", null, false, "", true);
        }

        private void AddAccountWithoutUiComplete(object? sender, EventArgs e)
        {
            // Unsubscribes on the first event it receives, whatever request id that event carries.
            onAddAccountWithoutUiComplete -= AddAccountWithoutUiComplete;
            // This is a direct cast, so args of any other type throw InvalidCastException.
            WebToNativeAddAccountStatus status = (WebToNativeAddAccountStatus)e;
            if (status.requestId == addAccountRequestId)
            {
                if (status.isSuccess)
                {
                    Tracer.WebToNativeAccountMigration.AOLogUserActivityInfo(Dazzle.Config.SupportabilityPrefix + Dazzle.Config.SupportabilityNativeAppMandate + " New store Addition was successful");
                    Tracer.WebToNativeAccountMigration.Trace("New store Addition was successful");
                    analytics.LogEvent(Analytics.CtxAnalyticsConst.CATEGORY_WEB_TO_NATIVE_ACCOUNT, Analytics.CtxAnalyticsConst.ACTION_ADD_ACCOUNT_FROM_WEB_TO_NATIVE, Analytics.CtxAnalyticsConst.LABEL_WEB_TO_NATIVE_ACCOUNT_ADDED, 1);
                }
                else
                {
                    Tracer.WebToNativeAccountMigration.AOLogUserActivityError(Dazzle.Config.SupportabilityPrefix + Dazzle.Config.SupportabilityNativeAppMandate + " New store Addition failed");
                    Tracer.WebToNativeAccountMigration.Error("New store Addition was not successful");
                    // The message shows trustedUrl, the URL from the trust prompt, which need not
                    // be the URL that was added.
                    string addAccountFailedMessage = CommonResource.WebToNativeMigrationFailureMessage + Environment.NewLine + Environment.NewLine + trustedUrl;
                    MessageBoxProvider.Show(CommonResource.WebToNativeMigrationFailureTitle, addAccountFailedMessage, MessageBoxButton.OK, MessageBoxImage.Error);
                    analytics.LogEvent(Analytics.CtxAnalyticsConst.CATEGORY_WEB_TO_NATIVE_ACCOUNT, Analytics.CtxAnalyticsConst.ACTION_ADD_ACCOUNT_FROM_WEB_TO_NATIVE, Analytics.CtxAnalyticsConst.LABEL_WEB_TO_NATIVE_ACCOUNT_FAILED, 1);
                }
                // Store dialogs are shown after either outcome, but only for the matching request.
                showStoreDialogs?.Invoke();
            }
        }

        /// <summary>
        /// Returns the captured store name, or an empty string when the pattern does not match or
        /// matching throws; both cases are logged as errors.
        /// </summary>
        private string GetStoreName(string storeUrl)
        {
            string storeName = string.Empty;
            try
            {
                // Captures the word characters between "Obrotro/" and "/discovery" at the end of
                // the URL; the match is case sensitive.
                string pattern = @"Obrotro\/(\w+)\/discovery$";
                Match match = Regex.Match(storeUrl, pattern);
                if (match.Success)
                {
                    storeName = match.Groups[1].Value;
                }
                else
                {
                    Tracer.WebToNativeAccountMigration.AOLogUserActivityError(Dazzle.Config.SupportabilityPrefix + Dazzle.Config.SupportabilityNativeAppMandate + " Could not get store name from the store discovery url: " + storeUrl);
                    Tracer.WebToNativeAccountMigration.Error("Could not get store name from the store discovery url: " + storeUrl);
                }
            }
            catch (Exception ex)
            {
                Tracer.WebToNativeAccountMigration.AOLogUserActivityError($"{Dazzle.Config.SupportabilityPrefix}{Dazzle.Config.SupportabilityNativeAppMandate} " +
                    $"Error occurred while getting the store name from storeUrl {storeUrl} : {ex.Message}");
                Tracer.WebToNativeAccountMigration.Error("Error occurred while getting the store name from storeUrl " + storeUrl + " : " + ex.Message);
            }
            return storeName;
        }
    }
}

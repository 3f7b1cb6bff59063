/*
 * Connects the static events of the account-config controllers and the migration controllers to
 * handlers that read and change GlobalState.Instance's store list. Subscribe is called once,
 * before any command; each call adds every handler again. The add handlers build a StoreProvider
 * through NewStore and pass it to Add, which refuses a store with no URL or an already listed URL
 * and can make it current. The switch, toggle, endpoint and expiry handlers look up a listed store
 * by service record id or URL, and when none is found they only print a line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AccountConfig;
using AccountConfigLib;
using AccountMigration;
using Dazzle.DeliveryServicesClient;
using Dazzle.Model;
using Newtonsoft.Json;
using WebToNativeMigration;

namespace AccountConfigHost
{
    /// <summary>
    /// The host's answers to the module's handlers: they add, switch, disable and list the stores of
    /// the host's store list (GlobalState.Instance) from what each call carries, answer its callback
    /// and print one "host:" line for what they did.
    /// </summary>
    public static class StoreListHandlers
    {
        /// <summary>
        /// Reads GlobalState.Instance on every use rather than holding a copy.
        /// </summary>
        private static GlobalState Stores
        {
            get { return GlobalState.Instance; }
        }

        /// <summary>
        /// The controller is used only by the custom-portal handler, which has to pass its answer
        /// back through it.
        /// </summary>
        public static void Subscribe(AccountConfigController controller)
        {
            AccountConfigCommon.GetAccountsHandler += GetAccounts;
            AccountConfigCommon.SwitchProviderHandler += Switch;
            AccountConfigCommon.CreateDummyProviderHandler += CreateDummy;
            AccountConfigController.AddNewCloudProviderHandler += AddCloud;
            AccountConfigController.AddNewOnPremProviderHandler += AddOnPrem;
            AccountConfigController.AddNewCustomPortalProviderHandler += (s, e) => AddCustomPortal(controller, s, (AddNewCustomPortalProviderEventArgs)e);
            AccountConfigController.AddEndpointsHandler += AddEndpoints;
            // Both GACS events share Toggle, and the flag chooses the direction: true disables,
            // false enables.
            AccountConfigController.DisableStoreByGACSHandler += (s, e) => Toggle((ToggleStoreByGACSArgs)e, true);
            AccountConfigController.EnableStoreByGACSHandler += (s, e) => Toggle((ToggleStoreByGACSArgs)e, false);
            AccountConfigController.AccountsProviderHandler += () => Console.WriteLine("host: show the store list");
            AccountConfigController.TryAgainProviderHandler += () => Console.WriteLine("host: try again");
            AccountConfigController.OnAddAccountWithoutUIError += (s, e) => Console.WriteLine("host: adding " + e.StoreUrl + " without UI failed");
            AccountMigrationController.onSFValidityExpired += Expired;
            WebToNativeAccountMigrationController.ExitLoginPage += (s, e) => Console.WriteLine("host: close the sign-in page");
            // Migration's switchStore reuses the same Switch handler, so its args are also cast to
            // SwitchStoreArgs.
            WebToNativeAccountMigrationController.switchStore += Switch;
            WebToNativeAccountMigrationController.showStoreDialogs += () => Console.WriteLine("host: show the store dialogs");
        }

        /// <summary>
        /// Answers with the page's account list: "All Accounts" first, then one entry per store.
        /// </summary>
        private static void GetAccounts(object sender, EventArgs e)
        {
            GetAccountsEventArgs args = (GetAccountsEventArgs)e;
            // The fixed "All Accounts" entry uses "all" for both storeID and ctxAccountId, and an
            // empty URL.
            List<AccountDetails> accounts = new List<AccountDetails>
            {
                new AccountDetails { storeName = "All Accounts", storeID = "all", storeURL = string.Empty, ctxAccountId = "all", enabled = true, allAccounts = true }
            };
            foreach (IProvider store in Stores.Providers.ToList())
            {
                // storeID and ctxAccountId both carry the service record id, and enabled is the
                // inverse of the GACS-disabled flag.
                accounts.Add(new AccountDetails { storeName = store.StoreName, storeID = store.ServiceRecordId, storeURL = store.ConfigURL, ctxAccountId = store.ServiceRecordId, enabled = !store.GetDisabledByGACS() });
            }
            // The answer carries args.Id so that the page can match it to its request.
            args.Callback(args.Id, JsonConvert.SerializeObject(AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(accounts)));
        }

        private static void AddCloud(object sender, EventArgs e)
        {
            AddNewCloudProviderEventArgs args = (AddNewCloudProviderEventArgs)e;
            string serviceRecordId = null;
            // With no discovery JSON, or no serviceRecordId key in it, the id stays null and
            // NewStore generates one.
            args.DiscoveryEndpointsJson?.TryGetValue("serviceRecordId", out serviceRecordId);
            StoreProvider store = NewStore(new StoreProvider(), args.FTUUrl, serviceRecordId, args.GACSSettingsEndpointsJson, args.GACSStoreAllowType);
            store.CloudAccount = true;
            store.StoreType = StoreType.Workspace;
            args.Callback(args.Id, JsonConvert.SerializeObject(Add(store, true, ErrorStatus.AddCloudAccountException)));
        }

        private static void AddOnPrem(object sender, EventArgs e)
        {
            AddNewOnPremProviderEventArgs args = (AddNewOnPremProviderEventArgs)e;
            StoreProvider store = NewStore(new StoreProvider(), args.FtuUrl, null, args.GACSSettingsEndpoints, args.GACSStoreAllowType);
            store.CloudAccount = false;
            // The store type is parsed case-insensitively, so "storefront" works; a missing or
            // unparsable value falls back to StoreFront.
            store.StoreType = Enum.TryParse(args.StoreType, true, out StoreType storeType) ? storeType : StoreType.StoreFront;
            args.Callback(args.Id, JsonConvert.SerializeObject(Add(store, true, ErrorStatus.AddOnPremAccountException)));
        }

        /// <summary>
        /// A web store answers through the controller's StartCustomPortalFlowCallback with the
        /// answer in CallbackResponse.
        /// </summary>
        private static void AddCustomPortal(AccountConfigController controller, object sender, AddNewCustomPortalProviderEventArgs args)
        {
            // An empty storeID gets a generated id from NewStore.
            StoreProvider store = NewStore(new CustomPortalProvider(), args.Url, args.storeID, args.gacsSettingsEndPoints, args.GACSStoreAllowType);
            // This overwrites the FtuUrl that NewStore copied from Url, so ConfigURL holds
            // args.Url and FtuUrl holds args.FTUUrl.
            store.FtuUrl = args.FTUUrl;
            // The store becomes current only when isSelected is true, and the answer goes on the
            // args instead of a callback.
            args.CallbackResponse = Add(store, args.isSelected, ErrorStatus.AddCustomPortalAccountException);
            controller.StartCustomPortalFlowCallback(sender, args);
        }

        /// <summary>
        /// A store found by email or URL discovery: listed, not switched to, no answer. Its service
        /// record id holds "dummySRID", by which the module tells placeholders from real stores.
        /// </summary>
        private static void CreateDummy(object sender, EventArgs e)
        {
            CreateDummyProviderArgs args = (CreateDummyProviderArgs)e;
            // The GUID suffix keeps every placeholder id distinct, and the null endpoints are
            // replaced right after by the two endpoints the args carry.
            StoreProvider store = NewStore(new StoreProvider(), args.storeUrl, "dummySRID-" + Guid.NewGuid(), null, args.gacsStoreAllowType);
            store.SetPublicGACSSettingsEndpoint(args.publicGACSEndpoint);
            store.SetPrivateGACSSettingsEndpoint(args.privateGACSEndpoint);
            // The result is dropped, so a duplicate URL is only printed.
            Add(store, false, ErrorStatus.AddOnPremAccountException);
        }

        private static StoreProvider NewStore(StoreProvider store, string url, string serviceRecordId, GacsSettingsEndPoints endpoints, string allowType)
        {
            store.ConfigURL = url;
            store.FtuUrl = url;
            // An absolute URL names the store by its host; anything else, such as a relative path,
            // becomes the name as it stands, and a null URL gives a null name.
            store.StoreName = Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? uri.Host : url;
            // A null, empty or whitespace id is replaced by a new GUID string.
            store.ServiceRecordId = string.IsNullOrWhiteSpace(serviceRecordId) ? Guid.NewGuid().ToString() : serviceRecordId;
            // Missing endpoints or a missing endpoint object pass null to the setters.
            store.SetPublicGACSSettingsEndpoint(endpoints?.publicEndPoint?.url);
            store.SetPrivateGACSSettingsEndpoint(endpoints?.privateEndPoint?.url);
            store.SetStoreAdditionAllowType(allowType);
            return store;
        }

        /// <summary>
        /// A store whose URL is already listed is refused with the given error code.
        /// </summary>
        private static AccountConfigCallbackResponse Add(StoreProvider store, bool select, ErrorStatus failure)
        {
            // The check runs before the store is added, so a refused store never appears in the
            // list.
            if (string.IsNullOrWhiteSpace(store.ConfigURL) || Stores.FindByConfigUrl(store.ConfigURL) != null)
            {
                Console.WriteLine("host: not adding " + store + ": no URL or already listed");
                return AccountConfigCallbackResponse.GenerateFailureCallbackPayload((int)failure, "The store has no URL or is already in the store list", "");
            }
            Stores.Add(store);
            if (select)
            {
                Stores.CurrentProvider = store;
            }
            Console.WriteLine("host: added " + store.StoreType + " store " + store + " [" + store.ServiceRecordId + "]" + (select ? ", now current" : ""));
            return AccountConfigCallbackResponse.GenerateSuccessCallbackPayload(null);
        }

        private static void Switch(object sender, EventArgs e)
        {
            SwitchStoreArgs args = (SwitchStoreArgs)e;
            // The service record id is tried first, and the config URL only when the id finds
            // nothing.
            StoreProvider store = Stores.FindByServiceRecordId(args.switchUsingStoreId) ?? Stores.FindByConfigUrl(args.switchUsingConfigUrl);
            if (store == null)
            {
                Console.WriteLine("host: no store " + (args.switchUsingStoreId ?? args.switchUsingConfigUrl) + " to switch to");
                return;
            }
            Stores.CurrentProvider = store;
            Console.WriteLine("host: current store " + store);
        }

        private static void AddEndpoints(object sender, EventArgs e)
        {
            AddEndpointsEventArgs args = (AddEndpointsEventArgs)e;
            // The discovery URL is tried first, then the FTU URL; the line prints even when no
            // store matches.
            StoreProvider store = Stores.FindByConfigUrl(args.DiscoveryUrl) ?? Stores.FindByConfigUrl(args.FtuUrl);
            Console.WriteLine("host: GACS endpoints public=" + args.PublicGACSEndpoint + " private=" + args.PrivateGACSEndpoint + " for " + (store?.ToString() ?? args.FtuUrl + " (not listed)"));
            if (store != null)
            {
                store.SetPublicGACSSettingsEndpoint(args.PublicGACSEndpoint);
                store.SetPrivateGACSSettingsEndpoint(args.PrivateGACSEndpoint);
                store.SetStoreAdditionAllowType(args.GACSStoreAllowType);
            }
        }

        private static void Toggle(ToggleStoreByGACSArgs args, bool disable)
        {
            StoreProvider store = Stores.FindByServiceRecordId(args.ServiceRecordID);
            if (store == null)
            {
                Console.WriteLine("host: no store " + args.ServiceRecordID + " to " + (disable ? "disable" : "enable"));
                return;
            }
            // GetAccounts later reports this store with enabled set to the opposite of this flag.
            store.DisabledByGACS = disable;
            store.SetStoreAdditionAllowType(args.GACSStoreAllowType);
            Console.WriteLine("host: " + (disable ? "disabled " : "enabled ") + store + " (allow type " + args.GACSStoreAllowType + ")");
        }

        private static void Expired(object sender, EventArgs e)
        {
            AccountDeleteEventArgs args = (AccountDeleteEventArgs)e;
            Stores.Providers.Remove(args.providerToDelete);
            // The current store changes when a replacement is given, or when the deleted store was
            // current; deleting the current store without a replacement leaves no current store.
            if (args.providerToSwitch != null || Stores.CurrentProvider == args.providerToDelete)
            {
                Stores.CurrentProvider = args.providerToSwitch;
            }
            Console.WriteLine("host: removed expired store " + args.providerToDelete + ", current store " + Stores.CurrentProvider);
        }
    }
}

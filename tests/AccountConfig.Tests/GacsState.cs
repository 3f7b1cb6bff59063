using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using AccountConfig;
using Dazzle;
using Dazzle.Model;
using Newtonsoft.Json.Linq;
using Xunit;

namespace AccountConfig.Tests
{
    /// <summary>
    /// The store list GacsHandler is registered with (Register keeps the first list it gets) and
    /// the storage folder it writes to.
    /// </summary>
    public static class GacsState
    {
        public static readonly ObservableCollection<IProvider> Stores = new ObservableCollection<IProvider>();

        public static string Storage
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Obrotro\Receiver\Storage"); }
        }

        public static string AdminSettingsFile
        {
            get { return Path.Combine(Storage, "config_from_admin.json"); }
        }

        /// <summary>
        /// Turns GACS on, registers GacsHandler with Stores and adds the stores to it and to the
        /// host's list; answers the flag's previous value for Reset.
        /// </summary>
        public static bool Enable(params StoreProvider[] stores)
        {
            bool wasEnabled = Config.IsAuthenticatedGlobalAppConfigServiceEnabled;
            Config.IsAuthenticatedGlobalAppConfigServiceEnabled = true;
            GacsHandler.Register(Stores);
            foreach (StoreProvider store in stores)
            {
                Stores.Add(store);
                GlobalState.Instance.Add(store);
            }

            return wasEnabled;
        }

        public static void Reset(bool wasEnabled, params string[] files)
        {
            Config.IsAuthenticatedGlobalAppConfigServiceEnabled = wasEnabled;
            foreach (IProvider store in Stores)
            {
                GlobalState.Instance.Providers.Remove(store);
            }

            Stores.Clear();
            Delete(files);
        }

        /// <summary>
        /// Deletes these files from the storage folder, which a machine that never ran the project
        /// does not have.
        /// </summary>
        public static void Delete(params string[] files)
        {
            if (!Directory.Exists(Storage))
            {
                return;
            }

            foreach (string file in files)
            {
                File.Delete(Path.Combine(Storage, file));
            }
        }
    }

    /// <summary>
    /// Plays the page's part in GACS discovery: answers performGACSDiscovery with the payload set
    /// for the address (a failure for any other, so no discovery waits for ever) and records every
    /// address asked for.
    /// </summary>
    public sealed class DiscoveryPage : IDisposable
    {
        private readonly HostFixture host;
        private readonly Dictionary<string, string> payloads;

        public DiscoveryPage(HostFixture host, Dictionary<string, string> payloads)
        {
            this.host = host;
            this.payloads = payloads;

            // A page that is not ready would only queue the call, and the discovery would wait for ever.
            Assert.True(AccountConfigController.IsAccountConfigReady, "the page is not ready");
            host.WebView.ScriptCalled += OnScriptCalled;
        }

        public List<string> Addresses { get; } = new List<string>();

        /// <summary>
        /// A signed discovery payload whose one store is selected with this allow type (none when null).
        /// </summary>
        public static string Payload(string selectedAllowType)
        {
            return "{\"Signature\":\"sig\",\"RawDiscoveryResponse\":\"{}\",\"StoreUrls\":[{\"storeUrl\":\"https://any.g.test\",\"settingsAvailability\":\"none\","
                + "\"isSelected\":" + (selectedAllowType != null ? "true" : "false") + ",\"gacsStoreAllowType\":\"" + selectedAllowType + "\"}]}";
        }

        public void Dispose()
        {
            host.WebView.ScriptCalled -= OnScriptCalled;
        }

        private void OnScriptCalled(string name, string[] args)
        {
            if (name != "performGACSDiscovery")
            {
                return;
            }

            string address = (string)JObject.Parse(args[1])["address"];
            Addresses.Add(address);
            host.Page.onPerformGACSDiscoveryComplete(args[0], payloads.TryGetValue(address, out string payload)
                ? "{\"status\":0,\"payload\":" + payload + "}"
                : "{\"status\":1,\"payload\":{\"ErrorCode\":1,\"ErrorDescription\":\"not served\"}}");
        }
    }
}

/*
 * Works out which GACS-listed plugins are installed and reports them as a JSON array of names and
 * versions. GetInstalledGacsPluginInfo takes the plugin list from FetchGacsPlugins and splits each
 * plugin's detect rule. It hands the rule to GetProductVersionUsingUpgradeCode, which queries
 * Windows Installer through WinApi, or to GetProductVersionUsingRegKey, which reads a registry
 * value from HKLM and then HKCU. A plugin counts as installed only when a non-blank version comes
 * back.
 */
using AccountConfigLib;
using Dazzle.AppMonitor.PluginInstall;
using Dazzle.Logger;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Versioning;
using System.Text;
using UpdaterServiceUtility.Models;

namespace AccountConfig
{
    /// <summary>
    /// Parse GACS plugin settings and generate installed plugins info as JSON
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class InstalledGacsPluginInfo
    {
        /// <summary>
        /// The detect-rule kinds are matched, ignoring case, against the first token of the split
        /// rule.
        /// </summary>
        const string UpgradeCodeText = "UpgradeCode";
        const string RegKeyText = "RegKey";
        /// <summary>
        /// Product property name passed to the version lookup.
        /// </summary>
        const string VersionString = "VersionString";

        /// <summary>
        /// Returns installed plugins details as JSON string
        /// </summary>
        public static string GetInstalledGacsPluginInfo()
        {
            // An empty list still serializes to "[]", which differs from the empty string returned
            // when there is no plugin list or an error occurs.
            List<PluginInfo> installedPlugins = new List<PluginInfo>();
            string serializedString = string.Empty;

            try
            {
                var pluginDetails = FetchGacsPlugins();
                if (pluginDetails == null)
                {
                    Tracer.DServices.Trace("GACS plugin settings not found.");
                    return serializedString;
                }
                string pluginNameAndDetectRules = string.Join(",", pluginDetails.Select(au => au.PluginName + ":" + au.PluginSettings.DetectRule));
                Tracer.DServices.Trace("Plugin name and detect rule: " + pluginNameAndDetectRules + ".");

                foreach (AutoUpdatePluginSettings autoUpdatePluginDetail in pluginDetails)
                {
                    string DetectRule = autoUpdatePluginDetail.PluginSettings.DetectRule;
                    if(!string.IsNullOrWhiteSpace(DetectRule))
                    {
                        // Colons and both quote kinds are all separators, and empty pieces are
                        // dropped, so UpgradeCode:"{X}" and UpgradeCode:'{X}' both give the tokens
                        // UpgradeCode and {X}. A rule made only of separators gives no tokens, and
                        // indexing it below throws into the outer catch.
                        List<string> installDetectRuleInfo = DetectRule.Split(new[] { ':', '"', '\'' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        //Retrive install version for the UpgradeCode.
                        if (UpgradeCodeText.Equals(installDetectRuleInfo[0], StringComparison.OrdinalIgnoreCase) && installDetectRuleInfo.Count >= 2)
                        {
                            // Token 1 is taken as the upgrade code.
                            string installVersion = GetProductVersionUsingUpgradeCode(installDetectRuleInfo[1]);
                            if (string.IsNullOrWhiteSpace(installVersion))
                            {
                                Tracer.DServices.Trace($"{autoUpdatePluginDetail.PluginName} is not installed.");
                                // continue skips only this plugin; the RegKey test below would not
                                // match anyway, since token 0 is UpgradeCode.
                                continue;
                            }
                            Tracer.DServices.Trace($"{autoUpdatePluginDetail.PluginName} ({installVersion}) is installed.");

                            installedPlugins.Add(new PluginInfo { Name = autoUpdatePluginDetail.PluginName, Version = installVersion});
                        }
                        // A RegKey rule needs at least four tokens: token 1 is the subkey path and
                        // token 3 the value name, while token 2 is not read.
                        if (RegKeyText.Equals(installDetectRuleInfo[0], StringComparison.OrdinalIgnoreCase) && installDetectRuleInfo.Count >= 4)
                        {
                            //Retrive install version using RegKey
                            string installVersion = GetProductVersionUsingRegKey(installDetectRuleInfo);
                            if (string.IsNullOrWhiteSpace(installVersion))
                            {
                                Tracer.DServices.Trace($"{autoUpdatePluginDetail.PluginName} is not installed.");
                                continue;
                            }
                            Tracer.DServices.Trace($"{autoUpdatePluginDetail.PluginName} ({installVersion}) is installed.");

                            installedPlugins.Add(new PluginInfo { Name = autoUpdatePluginDetail.PluginName, Version = installVersion });
                        }
                    }
                }
                serializedString = JsonConvert.SerializeObject(installedPlugins);
            }
            catch (Exception Ex)
            {
                Tracer.Controller.Error($"Error occured while checking installed FTU plugins: {Ex}");
            }

            Tracer.DServices.Trace("Serialized plugin info: " + serializedString);

            return serializedString;
        }

        /// <summary>
        /// Fetch plugin data from the GACS plugin info json
        /// </summary>
        private static List<AutoUpdatePluginSettings> FetchGacsPlugins()
        {
            string GacsPluginJson = "";

            try
            {
                // Any parse error is logged and turned into null, which the caller treats as no
                // plugin settings.
                return JsonConvert.DeserializeObject<List<AutoUpdatePluginSettings>>(GacsPluginJson);
            }
            catch (Exception Ex)
            {
                Tracer.DServices.Error($"Error occurred while parsing json {Ex}");
                return null;
            }
        }

        /// <summary>
        /// Get product version using UpgradeCode. This method will return version if corresponding upgradeCode of the version is installed else empty version.
        /// </summary>
        /// <returns> Product Version </returns>
        private static string GetProductVersionUsingUpgradeCode(string msiUpgradeCode)
        {
            string installVersion = string.Empty;
            // A blank code returns empty without calling into Windows Installer.
            if (string.IsNullOrWhiteSpace(msiUpgradeCode))
            {
                return installVersion;
            }
            try
            {
                // 39 characters hold a braced 38-character product-code GUID plus the terminating
                // null.
                var productCodeBuffer = new StringBuilder(39);
                var versionStringLength = 1024;
                var versionStringOutput = new StringBuilder(versionStringLength);
                // Only index 0 is requested, so when several products share the upgrade code, just
                // the first one enumerated is reported; a non-zero result leaves the version
                // empty.
                if (0 == WinApi.MsiEnumRelatedProducts(msiUpgradeCode, 0, 0, productCodeBuffer))
                {
                    // versionStringLength goes in as the buffer capacity and is passed by ref.
                    // Whatever text the buffer holds afterwards becomes the version, and an empty
                    // buffer reads as not installed in the caller.
                    WinApi.MsiGetProductInfo(productCodeBuffer.ToString(), VersionString, versionStringOutput, ref versionStringLength);

                    installVersion = versionStringOutput.ToString();
                }
            }
            catch (Exception ex)
            {
                Tracer.DServices.Error($"Error occurred while getting product version using UpgradeCode ({msiUpgradeCode}): {ex}.");
            }
            return installVersion;
        }

        /// <summary>
        /// Get Product version using RegKey.
        /// </summary>
        /// <returns>ProductVersion</returns>
        private static string GetProductVersionUsingRegKey(List<string> installDetectRuleInfo)
        {
            // HKLM is tried first, and HKCU only when HKLM gives no non-blank value, so a
            // machine-wide install wins.
            string sVersion = string.Empty;
            RegistryKey key = null;
            try
            {
                key = Registry.LocalMachine.OpenSubKey(installDetectRuleInfo[1]);
                if (key != null)
                {
                    // The cast throws for a non-string value; the catch then lets the method
                    // return sVersion as it stood, which is blank.
                    sVersion = (string)key.GetValue(installDetectRuleInfo[3]);
                }
                if (string.IsNullOrWhiteSpace(sVersion))
                {
                    // The HKLM key is closed before the HKCU key takes its place; finally closes
                    // the last one.
                    key?.Close();
                    key = Registry.CurrentUser.OpenSubKey(installDetectRuleInfo[1]);
                    if (key != null)
                    {
                        sVersion = (string)key.GetValue(installDetectRuleInfo[3]);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DServices.Error($"Error occurred while fetching product version using RegKey: {ex}.");
            }
            finally
            {
                key?.Close();
            }
            return sVersion;
        }
    }
}

/*
 * Reads and writes GACS timing and store values under SOFTWARE\Obrotro\Dazzle in the Windows
 * registry. The two interval getters read seconds from HKEY_LOCAL_MACHINE and return milliseconds,
 * falling back to built-in defaults. The timestamp and store-SRID methods work under
 * HKEY_CURRENT_USER. SetCurrentTimeForGacs and GetLastUpdatedTime share DateTimeFormat and the
 * invariant culture, so a value written by one parses in the other, and
 * DeleteLastUpdatedTimeForGacs clears it. Every method catches and logs its own exceptions, then
 * returns its default or does nothing.
 */
using Dazzle.Logger;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Runtime.Versioning;

namespace AccountConfig
{
    [SupportedOSPlatform("windows")]
    public static class GacsRegistryUtility
    {
        public const string DazzleRegistryPath = @"SOFTWARE\Obrotro\Dazzle";

        // Gacs fetch interval
        public const string GacsSettingsFetchIntervalInSecondsValue = "GacsSettingsFetchIntervalInSeconds";
        /// <summary>
        /// 1000 * 60 * 30 = 1,800,000 ms; used when the registry value is absent or unreadable.
        /// </summary>
        public const double GacsSettingsFetchIntervalInMS = 1000 * 60 * 30; // Default fetch interval is 30 minutes.

        // Gacs discovery refresh interval
        public const string GacsDiscoveryRefreshIntervalInSecondsValue = "GacsDiscoveryRefreshIntervalInSeconds";
        /// <summary>
        /// 1000 * 60 * 60 * 24 = 86,400,000 ms.
        /// </summary>
        public const double GacsDiscoveryRefreshIntervalInMS = 1000 * 60 * 60 * 24; // Default discovery refresh interval is 1 day.

        // Last time the gacs settings were fetched.
        public const string LastGacsSettingsFetchTime = "LastGacsSettingsFetchTime";

        // Last time the gacs discovery was refreshed.
        public const string LastGacsDiscoveryRefreshTime = "LastGacsDiscoveryRefreshTime";

        // Service record id of the store configured in gacs
        public const string GACSConfiguredStoreSRID = "GACSConfiguredStoreSRID";

        /// <summary>
        /// Has 24-hour time and no fractional seconds or offset. Stored times are therefore cut to
        /// whole seconds and read back as DateTime values of unspecified kind.
        /// </summary>
        public const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

        /// <summary>
        /// Get Gacs settings fetch interval from registry.
        /// </summary>
        public static double GetGacsSettingsFetchIntervalInMS()
        {
            // Starting from the default means any failure below still returns a usable interval.
            double gacsSettingsFetchIntervalInMS = GacsSettingsFetchIntervalInMS;

            try
            {
                // Read-only open of the machine-wide hive, so one setting applies to every user on
                // the machine.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DazzleRegistryPath))
                {
                    if (key != null)
                    {
                        object gacsSettingsFetchIntervalInSeconds = key.GetValue(GacsSettingsFetchIntervalInSecondsValue);
                        key.Close();

                        if (gacsSettingsFetchIntervalInSeconds != null)
                        {
                            // The value is converted through its string form, so both a DWORD and
                            // a numeric string work: 600 becomes 600 * 1000 = 600,000 ms.
                            // double.Parse uses the current culture, and text it cannot parse
                            // throws into the catch, leaving the default in place.
                            gacsSettingsFetchIntervalInMS = double.Parse(gacsSettingsFetchIntervalInSeconds.ToString()) * 1000;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DServices.Error($"Error occurred while reading GACS settings fetch interval from registry: {ex}.");
            }

            Tracer.DServices.Trace($"Timer interval for fetching GACS settings: {(gacsSettingsFetchIntervalInMS / 1000)} seconds.");

            return gacsSettingsFetchIntervalInMS;
        }

        /// <summary>
        /// Get the Gacs discovery refresh interval from registry.
        /// </summary>
        public static double GetGacsDiscoveryRefreshIntervalInMS()
        {
            // Same pattern as the fetch interval: the default comes first, then any seconds value
            // from HKLM replaces it, so 3600 gives 3,600,000 ms.
            double gacsDiscoveryRefreshIntervalInMS = GacsDiscoveryRefreshIntervalInMS;

            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(DazzleRegistryPath))
                {
                    if (key != null)
                    {
                        object gacsDiscoveryRefreshIntervalInSeconds = key.GetValue(GacsDiscoveryRefreshIntervalInSecondsValue);
                        key.Close();

                        if (gacsDiscoveryRefreshIntervalInSeconds != null)
                        {
                            gacsDiscoveryRefreshIntervalInMS = double.Parse(gacsDiscoveryRefreshIntervalInSeconds.ToString()) * 1000;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DServices.Error($"Error occurred while reading GACS discovery refresh interval from registry: {ex}.");
            }

            Tracer.DServices.Trace($"Timer interval for GACS discovery refresh: {(gacsDiscoveryRefreshIntervalInMS / 1000)} seconds.");

            return gacsDiscoveryRefreshIntervalInMS;
        }

        /// <summary>
        /// Returns when the GACS settings were last updated.
        /// </summary>
        /// <param name="valueName"> Name of the registry value. </param>
        public static DateTime GetLastUpdatedTime(string valueName)
        {
            // DateTime.MinValue stands for no stored time; it is earlier than any value
            // SetCurrentTimeForGacs writes.
            DateTime lastUpdatedTime = DateTime.MinValue;

            try
            {
                // Timestamps live in the per-user hive, unlike the intervals.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DazzleRegistryPath))
                {
                    if (key != null)
                    {
                        // The cast throws if the value is not a string, and ParseExact throws if
                        // the text does not match DateTimeFormat exactly. Both cases end in the
                        // catch and return MinValue.
                        string lastUpdatedString = (string)key.GetValue(valueName);
                        key.Close();

                        if (!string.IsNullOrWhiteSpace(lastUpdatedString))
                        {
                            lastUpdatedTime = DateTime.ParseExact(lastUpdatedString, DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
                            Tracer.DServices.Trace($"{valueName} ({DateTimeFormat}): {lastUpdatedString}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DServices.Error($"Error occurred while checking {valueName}: {ex}.");
            }

            return lastUpdatedTime;
        }

        /// <summary>
        /// Returns the GACS configured store from registry
        /// </summary>
        public static string GetGACSConfiguredStoreSRID()
        {
            // The result stays empty when the key is missing. It becomes null when the key exists
            // without this value, because GetValue returns null and the cast keeps it.
            string result = string.Empty;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(DazzleRegistryPath))
                {
                    if (key != null)
                    {
                        result = (string)key.GetValue(GACSConfiguredStoreSRID);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DServices.Error($"Error occurred while reading GACSConfiguredStore value: {ex}");
            }

            Tracer.DServices.Trace("Value of GACS Configured Store - " + result);

            return result;
        }

        /// <summary>
        /// Sets the GACS configured store  in registry
        /// </summary>
        public static void SetGACSConfiguredStoreSRID(string storeSRID)
        {
            try
            {
                Tracer.GACS.Trace("Set gacs configured service record id: " + storeSRID);
                // CreateSubKey opens the key for writing and creates it if needed, so the first
                // call on a fresh profile still succeeds.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DazzleRegistryPath))
                {
                    if (key != null)
                    {
                        key.SetValue(GACSConfiguredStoreSRID, storeSRID, RegistryValueKind.String);
                        Tracer.DServices.Trace("Value of GACSConfiguredStore set to " + storeSRID);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DServices.Error($"Error occurred while setting the GACSConfiguredStore value: {ex}");
            }
        }

        /// <summary>
        /// Deletes the configured store with GACS from registry
        /// </summary>
        public static void DeleteGACSConfiguredStoreSRID()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DazzleRegistryPath))
                {
                    // CreateSubKey is used even here, so this call creates an empty key if none
                    // existed. The name is checked first because DeleteValue(name) throws when the
                    // value does not exist.
                    if (key != null && key.GetValueNames().Contains(GACSConfiguredStoreSRID))
                    {
                        key.DeleteValue(GACSConfiguredStoreSRID);
                        key.Close();

                        Tracer.DServices.Trace("GACSConfiguredStoreSRID deleted successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DServices.Error($"Error occurred while deleting {GACSConfiguredStoreSRID}: {ex}.");
            }
        }

        /// <summary>
        /// Sets current time as string, to sync gacs
        /// </summary>
        public static void SetCurrentTimeForGacs(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DazzleRegistryPath))
                {
                    if (key != null)
                    {
                        // Local time is used with the same format and culture that GetLastUpdatedTime parses.
                        string currentTime = DateTime.Now.ToString(DateTimeFormat, System.Globalization.CultureInfo.InvariantCulture);
                        // Stored as string-typed registry text so that the string cast in
                        // GetLastUpdatedTime succeeds.
                        key.SetValue(valueName, currentTime, RegistryValueKind.String);
                        key.Close();
                        Tracer.DServices.Trace(valueName + " update to " + currentTime + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DServices.Error($"Error occurred while setting {valueName}: {ex}.");
            }
        }

        /// <summary>
        /// Deletes LastGacsSettingsFetchTime/LastGacsDiscoveryRefreshTime from the registry.
        /// </summary>
        /// <param name="valueName"> Name of the registry value. </param>
        public static void DeleteLastUpdatedTimeForGacs(string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(DazzleRegistryPath))
                {
                    // After this deletion, GetLastUpdatedTime returns MinValue for the same name.
                    if (key != null && key.GetValueNames().Contains(valueName))
                    {
                        key.DeleteValue(valueName);
                        key.Close();

                        Tracer.DServices.Trace($"{valueName} deleted successfully.");
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.DServices.Error($"Error occurred while deleting {valueName}: {ex}.");
            }
        }
    }
}

/*
 * Keeps a per-user JSON file that maps a config URL to the GACSMeta store metadata used for
 * hybrid-mode session launches. WriteHybridGACSStoreInfo picks the key with
 * GetConfigURLFromGACSMetaData and replaces the whole file with that one entry.
 * GetGACSHybridStoresInfo reads the file back, and IsHybridGACSStorePresent and IsHybridGACSStore
 * query that result. Every file access finds its path through GetGACSHybridStoresFilePath, and
 * DeleteGACSHybridStoresFile removes the file. The file-handling methods catch and log their own
 * exceptions, so callers get false, null or a silent no-op instead of an error.
 */
using Dazzle;
using Dazzle.Logger;
using Dazzle.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace AccountConfig
{
    public static class GACSHybridUtility
    {
        /// <summary>
        /// Joined under the user's local application data folder by GetGACSHybridStoresFilePath.
        /// </summary>
        const string ObrotroReceiverStorageFolder = @"Obrotro\Receiver\Storage";
        const string HybridGACSStoresFileName = "cwa_hybrid_gacs.json";
        const string Single = "single";

        /// <summary>
        /// Checks if the GACS hybrid store file is present and contains information.
        /// </summary>
        /// <returns> Presence info of the file. </returns>
        public static bool IsHybridGACSStorePresent()
        {
            try
            {
                var gacsMetaDictionary = GetGACSHybridStoresInfo();

                // True only when the file exists, parses, and holds at least one key; a missing
                // file, a JSON null or an empty object all give false.
                return gacsMetaDictionary?.Keys.Any() ?? false;
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error occurred while checking presence of GACS hybrid store: {ex}.");
            }

            return false;
        }

        /// <summary>
        /// Checks if the given config URL is part of the GACS hybrid store file.
        /// </summary>
        /// <param name="configUrl"> The store URL of the currently launched session. </param>
        /// <returns> True, if the URL is present in the GACS hybrid store file. </returns>
        public static bool IsHybridGACSStore(string configUrl)
        {
            try
            {
                var gacsMetaDictionary = GetGACSHybridStoresInfo();
                if(gacsMetaDictionary is not null)
                {
                    // Each stored key is compared inside its own try, so one unparsable entry is
                    // logged and skipped without ending the search.
                    foreach (var storedConfigUrl in gacsMetaDictionary.Keys.ToList())
                    {
                        try
                        {
                            // Both sides go through Uri so they share one canonical form, with the
                            // scheme and host lower-cased. Trailing slashes are then trimmed and
                            // the rest is compared ignoring case, so a key ending in '/' matches
                            // the same URL without it.
                            string GACSconfigURL = new Uri(storedConfigUrl).ToString();
                            // If configUrl is null or not an absolute URI, this throws on every
                            // pass; each key then logs an error and the method ends with false.
                            string userprovidedurl = new Uri(configUrl).ToString();

                            if (string.Equals(GACSconfigURL.TrimEnd('/'), userprovidedurl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                            {
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Tracer.GACS.Error($"Error occurred while comparing GACS config URLs: {ex}.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error occurred while checking for GACS hybrid store: {ex}.");
            }

            return false;
        }

        /// <summary>
        /// Get GACS information for the GACS hybrid store flow.
        /// </summary>
        public static Dictionary<string, GACSMeta> GetGACSHybridStoresInfo()
        {
            try
            {
                string filePath = GetGACSHybridStoresFilePath();
                // GetGACSHybridStoresFilePath returns an empty string when it fails, and
                // File.Exists is false for that, so this branch also covers a failed path lookup.
                if (!File.Exists(filePath))
                {
                    Tracer.GACS.Trace($"File not found at path: {filePath}.");
                    return null;
                }

                string json = File.ReadAllText(filePath);

                // The keys are the config URLs written by WriteHybridGACSStoreInfo; malformed JSON
                // throws into the catch below, which returns null.
                return JsonConvert.DeserializeObject<Dictionary<string, GACSMeta>>(json);
            }
            catch (Exception ex)
            {
                Tracer.GACS.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityGACS
                    + $" Error occurred while retrieving Global App Configuration Service configured stores file for hybrid mode session launch flows: {ex.Message}.");
                Tracer.GACS.Error($"Error occurred while retrieving GACS hybrid stores info: {ex}.");
            }

            return null;
        }

        /// <summary>
        /// Gets config URL to be used using the values : workspaceURL, storeFrontURL
        /// Prioritizes workspace URL, if empty then storeFront URL
        /// </summary>
        public static string GetConfigURLFromGACSMetaData(GACSMeta gacsMetaData)
        {
            // Order of choice: null metadata gives an empty string, and a non-empty WorkspaceURL
            // wins. Otherwise StoreFrontURL is returned as it is, which may itself be null or
            // empty.
            if (gacsMetaData is null)
            {
                return string.Empty;
            }

            if (string.IsNullOrEmpty(gacsMetaData?.WorkspaceURL))
            {
                return gacsMetaData?.StoreFrontURL;
            }

            return gacsMetaData?.WorkspaceURL;
        }

        /// <summary>
        /// Writes Global App Configuration Service configured store info to a file for hybrid gacs flow.
        /// </summary>
        public static void WriteHybridGACSStoreInfo(GACSMeta gacsMetaData)
        {
            try
            {
                string configURL = GetConfigURLFromGACSMetaData(gacsMetaData);
                // Both null and empty results stop the write, since the URL becomes the dictionary
                // key.
                if (string.IsNullOrEmpty(configURL))
                {
                    Tracer.GACS.Error("Config url is empty, skipping writing to file.");
                    return;
                }

                // The file is rebuilt from this single entry, so any store saved earlier is
                // replaced rather than merged.
                var gacsMetaDataDictionary = new Dictionary<string, GACSMeta>
                {
                    { configURL, gacsMetaData }
                };

                string json = JsonConvert.SerializeObject(gacsMetaDataDictionary);

                if (string.IsNullOrWhiteSpace(json))
                {
                    Tracer.GACS.Error("Hybrid GACS metadata is null or empty, skipping writing to file.");
                    return;
                }

                string hybridGacsStorePath = GetGACSHybridStoresFilePath();
                // An empty path is what GetGACSHybridStoresFilePath returns after its own failure.
                if (string.IsNullOrWhiteSpace(hybridGacsStorePath))
                {
                    Tracer.GACS.Error("Hybrid GACS file path is null or empty, skipping writing to file.");
                    return;
                }

                string directoryPath = Path.GetDirectoryName(hybridGacsStorePath);
                // File.WriteAllText does not create missing folders, so the folder is made first;
                // CreateDirectory also creates any missing parent folders.
                if (!Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                File.WriteAllText(hybridGacsStorePath, json);
                Tracer.GACS.AOLogUserActivityInfo(Config.SupportabilityPrefix + Config.SupportabilityGACS + " Successfully saved information in Global App Configuration Service configured stores file for the hybrid mode session launches.");
                Tracer.GACS.Trace($"Hybrid GACS store info successfully written to {hybridGacsStorePath} for configURL: {configURL}.");
            }
            catch (Exception ex)
            {
                Tracer.GACS.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityGACS
                    + $" Error occurred while writing information in Global App Configuration Service configured stores file for hybrid mode session launches: {ex.Message}.");
                Tracer.GACS.Error($"Exception occurred while writing hybrid GACS store info: {ex}");
            }
        }

        /// <summary>
        /// Gets the path for Hybrid GACS stores json file.
        /// </summary>
        /// <returns> Returns the path of hybrid GACS stores json file. </returns>
        private static string GetGACSHybridStoresFilePath()
        {
            string jsonFile = string.Empty;

            try
            {
                // The path resolves to
                // %LOCALAPPDATA%\Obrotro\Receiver\Storage\cwa_hybrid_gacs.json, so it is per user
                // and per machine.
                jsonFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ObrotroReceiverStorageFolder, HybridGACSStoresFileName);
            }
            catch (Exception ex)
            {
                Tracer.GACS.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityGACS
                    + $" Error occurred while constructing Global App Configuration Service configured stores file path for hybrid mode session launches: {ex.Message}.");

                Tracer.GACS.Error($"Error occurred while getting hybrid GACS stores json file path: {ex}.");
            }

            // On failure the empty path is still logged and returned, and the callers above check
            // for it.
            Tracer.GACS.Trace("Hybrid GACS stores json file path: " + jsonFile + ".");

            return jsonFile;
        }

        /// <summary>
        /// Deletes the hybrid GACS stores json file.
        /// </summary>
        public static void DeleteGACSHybridStoresFile()
        {
            try
            {
                string hybridGacsStorePath = GetGACSHybridStoresFilePath();

                // A missing file is left alone, so a repeated call simply does nothing.
                if (!string.IsNullOrWhiteSpace(hybridGacsStorePath) && File.Exists(hybridGacsStorePath))
                {
                    File.Delete(hybridGacsStorePath);
                    Tracer.GACS.Trace($"GACS hybrid stores json file ({hybridGacsStorePath}) deleted successfully.");
                    Tracer.GACS.AOLogUserActivityInfo(Config.SupportabilityPrefix + Config.SupportabilityGACS
                        + $" GACS hybrid stores json file ({hybridGacsStorePath}) deleted successfully.");
                }
            }
            catch (Exception ex)
            {
                Tracer.GACS.Error($"Error occurred while deleting GACS hybrid stores json file: {ex}.");
                Tracer.GACS.AOLogUserActivityError(Config.SupportabilityPrefix + Config.SupportabilityGACS
                    + $" Error occurred while deleting GACS hybrid stores json file: {ex}.");
            }
        }
    }

    /// <summary>
    /// Class to hold GACS meta data
    /// </summary>
    public class GACSMeta
    {
        /// <summary>
        /// The JSON keys are short (sfURL, gwURL, wsURL, ...) while the C# names are longer.
        /// Properties can be renamed, but these attribute names must stay or files already on disk
        /// will no longer bind.
        /// </summary>
        [JsonProperty("sfURL")]
        public string StoreFrontURL { get; set; }

        [JsonProperty("gwURL")]
        public string GatewayURL { get; set; }

        [JsonProperty("wsURL")]
        public string WorkspaceURL { get; set; }

        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// When waitGacs is absent from the JSON, this stays false.
        /// </summary>
        [JsonProperty("waitGacs")]
        public bool WaitForGACS { get; set; }

        [JsonProperty("gacsURL")]
        public string GACSSettingsEndpoint { get; set; }
    }
}

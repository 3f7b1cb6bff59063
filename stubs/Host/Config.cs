// Stand-in for the host's settings (Dazzle.Config): every setting the module reads, as a plain static
// property with the value of a fresh install; the host may set any of them (also by name).
using System;
using System.Reflection;
using Dazzle.Logger;

namespace Dazzle
{
    public static class Config
    {
        private static readonly TraceModule ConfigTrace = new TraceModule("Config");

        public static string Locale { get; set; } = "en-US";

        public static string Version { get; set; } = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "1.0.0";

        public static string detailedWinVersion { get; set; } = Environment.OSVersion.VersionString;

        public static string ClientId { get; set; } = Guid.NewGuid().ToString();

        public static bool DebugMode { get; set; }

        public static bool IsHttpAllowed { get; set; }

        public static bool AllowAddStore { get; set; } = true;

        public static bool CustomPortalEnabled { get; set; }

        public static bool IsDefaultViewAllAccounts { get; set; }

        public static bool AddHiddenStoresConfiguredByAdmin { get; set; }

        public static bool AccountMigrationEnabled { get; set; }

        public static bool IsGoNativeForCloudEnabled { get; set; }

        public static bool IsUnifiedAuthenticationEnabled { get; set; }

        public static bool GlobalAppConfigEnabled { get; set; }

        public static bool AppConfigStagingEnabled { get; set; }

        public static bool IsAuthenticatedGlobalAppConfigServiceEnabled { get; set; }

        public static bool IsAuthenticatedGlobalAppConfigServiceEnabledForOnpremPostAuth { get; set; }

        public static bool IsCommonGacsLibraryFlowEnabled { get; set; }

        public static bool IsSingleStoreHybridGACSSupportEnabled { get; set; }

        public static string GACSDevelopmentUrl { get; set; } = string.Empty;

        public static string GACSDiscoveryRegion { get; set; } = string.Empty;

        public static string SupportabilityPrefix { get; set; } = "[AO] ";

        public static string SupportabilityAddAccount { get; set; } = "[AddAccount]";

        public static string SupportabilityAuthentication { get; set; } = "[Authentication]";

        public static string SupportabilityGACS { get; set; } = "[GACS]";

        public static string SupportabilityNativeAppMandate { get; set; } = "[NativeAppMandate]";

        public static string SupportabilitySRA { get; set; } = "[SRA]";

        /// <summary>
        /// The host reloads its flags after new admin settings arrive; here the settings are the
        /// properties above, so this only records the request.
        /// </summary>
        public static void ReInitAppConfigFlags()
        {
            ConfigTrace.Trace("ReInitAppConfigFlags requested");
        }
    }
}

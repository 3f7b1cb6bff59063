// Stand-in for the host's plugin-install helpers (Dazzle.AppMonitor.PluginInstall): the plugin report
// and settings shapes, and the Windows Installer functions used to find an installed plugin's version.
using System.Runtime.InteropServices;
using System.Text;

namespace Dazzle.AppMonitor.PluginInstall
{
    public class PluginInfo
    {
        public string Name { get; set; }

        public string Version { get; set; }
    }

    public class PluginSettings
    {
        /// <summary>
        /// UpgradeCode:"{GUID}" or RegKey:"key path":...:"value name".
        /// </summary>
        public string DetectRule { get; set; }
    }

    public class AutoUpdatePluginSettings
    {
        public string PluginName { get; set; }

        public PluginSettings PluginSettings { get; set; }
    }

    public static class WinApi
    {
        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, int dwReserved, int iProductIndex, StringBuilder lpProductBuf);

        [DllImport("msi.dll", CharSet = CharSet.Unicode)]
        public static extern uint MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref int pcchValueBuf);
    }
}

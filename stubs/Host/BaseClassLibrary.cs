// Stand-in for the host's main-window contract (Dazzle.BaseClassLibrary): the views and grids the
// module switches between and the window controls it calls; the host implements IHostIndexControls.
using System;

namespace Dazzle.BaseClassLibrary
{
    public enum View
    {
        AccountConfig,
        AddAccount,
        ConfigError,
        WebUi,
        AuthmanView,
        AuthmanNativeWebView,
        LoadingGrid
    }

    public enum Grids
    {
        User_index,
        Migration
    }

    public class WindowVisibilityState
    {
        public bool IsOnScreen { get; set; }

        public bool ShouldActivate { get; set; }
    }

    /// <summary>
    /// The host's main window as the module drives it.
    /// </summary>
    public interface IHostIndexControls
    {
        View CurrentView { get; set; }

        WindowVisibilityState WindowVisibilityState { get; set; }

        /// <summary>
        /// The window handle dialogs (the certificate viewer) are parented to.
        /// </summary>
        IntPtr SspHandle { get; }

        void BringGridToFront(Grids grid);

        void RestoreWindowToAppropriateState(bool activate, string source);

        void PreserveViewBeforeAddAccount();

        void HandleCloseOnAddAccount();

        void RestoreViewOnLoginWindowClose(View storedView);
    }
}

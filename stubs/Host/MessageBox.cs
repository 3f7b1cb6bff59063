// Stand-in for the host's message boxes (Dazzle.CustomMessageBox): shows WPF's MessageBox (Windows only).
using System.Windows;

namespace Dazzle.CustomMessageBox
{
    public static class MessageBoxProvider
    {
        /// <summary>
        /// Shown on top of every other window.
        /// </summary>
        public static MessageBoxResult ShowTopMost(string message, MessageBoxButton button, MessageBoxImage icon, string caption)
        {
            return MessageBox.Show(message, caption, button, icon, MessageBoxResult.None, MessageBoxOptions.DefaultDesktopOnly);
        }

        /// <summary>
        /// Takes the caption first, the message second.
        /// </summary>
        public static MessageBoxResult Show(string caption, string message, MessageBoxButton button, MessageBoxImage icon)
        {
            return MessageBox.Show(message, caption, button, icon);
        }
    }
}

using System.Windows;

namespace ArtikNetworkMode.UI
{
    /// <summary>
    /// Confirmation dialog, shown through WPF's MessageBox.
    /// </summary>
    public static class BkMessageBox
    {
        public enum MessageBoxButtonType
        {
            YesNo
        }

        /// <summary>
        /// Shows the message with Yes and No buttons; true when Yes is pressed.
        /// </summary>
        public static bool ShowDialog(string message, MessageBoxButtonType buttons)
        {
            return MessageBox.Show(message, "ARTIK Network Mode", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        }
    }
}

/*
 * Static wrappers around MessageBox.Show give each kind of message a fixed caption, icon and set
 * of buttons. Each call blocks until the user closes the box.
 */
using System.Windows;

namespace UsbFirmware
{
    internal class Dialogs
    {
        public static void ShowError(string msg)
        {
            MessageBoxResult result = MessageBox.Show(msg, "ERROR", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowInformation(string msg)
        {
            MessageBoxResult result = MessageBox.Show(msg, "Information", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static void ShowWarning(string msg)
        {
            MessageBoxResult result = MessageBox.Show(msg, "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Only this wrapper hands back the user's choice, either Yes or No, for the caller to
        /// compare.
        /// </summary>
        public static MessageBoxResult AskYesNo(string msg)
        {
            MessageBoxResult result = MessageBox.Show(msg, "Are you sure?", MessageBoxButton.YesNo, MessageBoxImage.Question);
            return result;
        }
    }
}

/*
 * Attached properties let a view model close or minimize a Window, or open its About dialog,
 * through bindings alone. Each change callback acts on the Window the property is set on.
 * WindowClose closes it, and WindowMinimize minimizes it and sets MainViewModel.windowMinimizing
 * back to false. OpenAboutView shows AboutView modally while MainViewModel.isOpenAboutView is
 * true, then clears that flag. Both handlers that read the view model do nothing unless the
 * window's DataContext is a MainViewModel.
 */
using One_Click_Firmware_Upgrade.View;
using System.Windows;

namespace One_Click_Firmware_Upgrade.ViewModel.AttachedProperty
{
    public class WindowControl
    {

        #region close
        //CloseWindow
        public static readonly DependencyProperty WindowCloseProperty = DependencyProperty.RegisterAttached("WindowClose", typeof(bool), typeof(WindowControl), new PropertyMetadata(WindowCloseChanged));

        public static bool GetWindowClose(DependencyObject obj)
        {
            return (bool)obj.GetValue(WindowCloseProperty); 
        }
        public static void SetWindowClose(DependencyObject obj, bool value)
        {
            obj.SetValue(WindowCloseProperty, value);
        }

        /// <summary>
        /// WPF calls this on every change of the value, true to false as well as false to true, so
        /// either change closes the window. Setting the same value again does not call it.
        /// </summary>
        private static void WindowCloseChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj is Window window)
            {
                window.Close();
            }
        }
        #endregion

        #region minimize
        public static readonly DependencyProperty WindowMinimizeProperty = DependencyProperty.RegisterAttached("WindowMinimize", typeof(bool), typeof(WindowControl), new PropertyMetadata(WindowMinimizeChanged));

        public static bool GetWindowMinimize(DependencyObject obj)
        {
            return (bool)obj.GetValue(WindowMinimizeProperty);
        }
        public static void SetWindowMinimize(DependencyObject obj, bool value)
        {
            obj.SetValue(WindowMinimizeProperty, value);
        }

        /// <summary>
        /// Minimizing only happens when the DataContext is a MainViewModel, and the handler then
        /// sets its windowMinimizing flag to false, so a later change of the property can trigger
        /// another minimize.
        /// </summary>
        private static void WindowMinimizeChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj is Window window)
            {
                MainViewModel viewModel = window.DataContext as MainViewModel;
                if (viewModel is not null)
                {
                    window.WindowState = WindowState.Minimized;
                    viewModel.windowMinimizing = false;
                }

            }
        }
        #endregion

        #region openView
        public static readonly DependencyProperty OpenAboutViewProperty = DependencyProperty.RegisterAttached("OpenAboutView", typeof(bool), typeof(WindowControl), new PropertyMetadata(false, OpenAboutViewChanged));

        public static bool GetOpenAboutView(DependencyObject obj)
        {
            return (bool)obj.GetValue(OpenAboutViewProperty);
        }
        public static void SetOpenAboutView(DependencyObject obj, bool value)
        {
            obj.SetValue(OpenAboutViewProperty, value);
        }

        private static void OpenAboutViewChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            if (obj is Window window)
            {
                MainViewModel viewModel = window.DataContext as MainViewModel;
                if (viewModel is not null)
                {
                    // The callback also runs when the value turns false, including the reset made
                    // below, so this check on the view model flag keeps that second call from
                    // opening a second dialog.
                    if (viewModel.isOpenAboutView)
                    {
                        AboutView aboutView = new();
                        aboutView.Owner = window;
                        // ShowDialog blocks until AboutView is closed, so the flag is cleared only
                        // after the dialog is gone. Setting Owner first keeps the dialog above the
                        // main window.
                        aboutView.ShowDialog();
                        viewModel.isOpenAboutView = false;
                    }
                }
            }
        }
        #endregion
    }
}

/*
 * Base window that forwards its Loaded and Closing events to the BaseViewModel set as DataContext,
 * and can move keyboard focus to a control found by name.
 */
using NormeLix.ViewModels;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace NormeLix.Utils
{
    public class WindowBase : Window
    {
        public WindowBase()
        {
            Loaded += Window_Loaded;
            Closing += Window_Closing;
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            (this.DataContext as BaseViewModel)?.ViewLoaded();
        }

        /// <summary>
        /// The view model receives the CancelEventArgs, so setting Cancel there keeps the window
        /// open.
        /// </summary>
        void Window_Closing(object sender, CancelEventArgs e)
        {
            (this.DataContext as BaseViewModel)?.ViewClosing(e);
        }

        /// <summary>
        /// Does nothing if the name is not found or is not a Control. Otherwise focus is queued at
        /// Input priority and the method returns before focus moves.
        /// </summary>
        public void Focus(string controlName)
        {
            var control = this.FindName(controlName);
            if (control is Control ctrl)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
                {
                    System.Windows.Input.Keyboard.Focus(ctrl);
                    ctrl.Focus();
                });
            }
        }
    }
}

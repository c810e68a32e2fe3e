/*
 * Main window bound to a MainWindowViewModel. Window key events go to a barcode reader helper that
 * feeds the view model's AddToBuffer. Focus entering the content or grid switches the view away
 * from notifications.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using MahApps.Metro.Controls;

using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.ViewModel;

using MaterialDesignThemes.Wpf.Transitions;

using ERP.Database;

using Notification.Wpf;
using Notification.Wpf.Controls;

namespace Jalvovik.WMS
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow()
        {
            // Assigned before InitializeComponent so the XAML bindings resolve against the view
            // model as the window loads.
            DataContext = new MainWindowViewModel();

            InitializeComponent();

            var barcodeReaderInterface = new BarcodeReaderInterface((DataContext as MainWindowViewModel).AddToBuffer);

            // KeyDown and KeyUp bubble, so key events from focused child controls reach the reader
            // unless a child marks them handled.
            KeyDown += barcodeReaderInterface.BarcodeReader_KeyDown;
            KeyUp += barcodeReaderInterface.BarcodeReader_KeyUp;
        }

        /// <summary>
        /// On Is Visible Changed Event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GlobalSearch_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Focuses the search box each time it becomes visible, so typing goes straight into
            // it.
            if ((sender as TextBox).IsVisible)
            {
                (sender as TextBox).Focus();
            }
        }

        private void _closeNotifications()
        {
            var viewModel = DataContext as MainWindowViewModel;

            // Acts only when index 0 is showing; any other index is left unchanged.
            if (viewModel != null && viewModel.TransitionIndex == 0) /* Notification's View Index*/
            {
                viewModel.TransitionIndex = 1;
            }
        }
        /// <summary>
        /// GotFocus bubbles, so focus moving into any descendant of this control also closes
        /// notifications.
        /// </summary>
        private void ContentControl_GotFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel)
            {
                _closeNotifications();
            }
        }

        private void Grid_GotFocus(object sender, RoutedEventArgs e)
        {
            if (DataContext is MainWindowViewModel)
            {
                _closeNotifications();
            }
        }
    }
}

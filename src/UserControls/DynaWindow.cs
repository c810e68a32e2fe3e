/*
 * Base MetroWindow that re-centres itself on the work area whenever its size changes and closes
 * when Escape reaches it. Its database context is built on the first read of DbContext. Assigning
 * DbContext disposes the previous context. The Closed handler assigns null, which disposes a
 * context the window built itself and leaves a later read free to build a new one.
 */
using ERP.Database;
using ERP.Domain;
using System.Windows;
using System.Windows.Input;

namespace Jalvovik.WMS.UserControls
{
    /// <summary>
    /// Base window that keeps itself centred on the work area, closes on Escape and owns a lazily
    /// created database context, disposed when the window closes.
    /// </summary>
    public class DynaWindow : MahApps.Metro.Controls.MetroWindow
    {
        /// <summary>
        /// Null until DbContext is first read, or after DbContext is set to null.
        /// </summary>
        private ErpDatabaseContainer _dbContext;
        public MaterialDesignThemes.Wpf.Snackbar Snackbar;

        /// <summary>
        /// The getter builds a context from the currently selected connection string. The setter
        /// disposes the old context first, so a context assigned here becomes owned by the window.
        /// </summary>
        public ErpDatabaseContainer DbContext
        {
            get
            {
                if (_dbContext == null)
                {
                    _dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
                }

                return _dbContext;
            }
            set
            {
                if (_dbContext != null)
                {
                    _dbContext.Dispose();
                }

                _dbContext = value;
            }
        }

        public DynaWindow(ErpDatabaseContainer dbContext = null)
        {
            _dbContext = dbContext;

            SizeChanged += DynaWindow_SizeChanged;
            PreviewKeyDown += HandleEsc;
            // A context passed in stays the caller's; the window's own one is disposed on close.
            if (dbContext == null) Closed += (sender, e) => DbContext = null;
        }

        /// <summary>
        /// Shifts by half the size change so the window grows evenly around its middle. For
        /// example, a height going from 600 to 400 moves Top down by 100. CenterInScreen then sets
        /// Left and Top outright from the actual size.
        /// </summary>
        private void DynaWindow_SizeChanged(object sender, SizeChangedEventArgs sizeInfo)
        {
            if (sizeInfo.HeightChanged)
            {
                Top += (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2;
            }

            if (sizeInfo.WidthChanged)
            {
                Left += (sizeInfo.PreviousSize.Width - sizeInfo.NewSize.Width) / 2;
            }

            CenterInScreen();
        }

        /// <summary>
        /// Equal minimum and maximum values pin the window at exactly width by height.
        /// </summary>
        public void SetStaticDimensions(int width, int height)
        {
            MaxWidth = width;
            MaxHeight = height;
            MinWidth = width;
            MinHeight = height;
        }

        public void CenterInScreen()
        {
            var width = this.ActualWidth;
            var height = this.ActualHeight;
            // For example, a work area 1920 wide starting at 0 and a window 800 wide give Left =
            // (1920 - 800) / 2 + 0 = 560.
            this.Left = ((System.Windows.SystemParameters.WorkArea.Width - width) / 2) + System.Windows.SystemParameters.WorkArea.Left;
            this.Top = ((System.Windows.SystemParameters.WorkArea.Height - height) / 2) + System.Windows.SystemParameters.WorkArea.Top;
        }

        /// <summary>
        /// Snackbar is a public field with no default, so it must be assigned before this is
        /// called.
        /// </summary>
        public void Enqueue(string message)
        {
            Snackbar.MessageQueue.Enqueue(message);
        }

        /// <summary>
        /// Attached to PreviewKeyDown, so it sees Escape before the focused child control does.
        /// Subclasses can override it to change or suppress the close.
        /// </summary>
        public virtual void HandleEsc(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}

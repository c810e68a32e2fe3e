/*
 * Shared base for view models: it lazily opens a database context, runs a repeating validation
 * timer, asks before closing an edited window, and raises property-change notifications. Each
 * timer tick stops the timer, awaits OnValidationTickElapsed, then restarts it, so a slow check is
 * never overlapped by the next tick. Dispose releases the context only when this object created
 * it, stops the timer and drops all PropertyChanged handlers.
 */
using Jalvovik.WMS.UserControls;
using ERP.Database;
using ERP.Domain;
using ERP.Domain.Interfaces;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace Jalvovik.WMS.ViewModel
{
    public class BaseViewModel : INotifyPropertyChangedExtension, IDisposable
    {
        public ErpDatabaseContainer _dbContext;
        public ErpDatabaseContainer DbContext
        {
            get
            {
                if (_dbContext == null)
                {
                    // Built on first read from the connection string selected at that moment; a
                    // later change of selection does not affect a context already created.
                    _dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
                }
                return _dbContext;
            }
            set
            {
                _dbContext = value;
                // An assigned context belongs to the caller, so Dispose leaves it open; nothing
                // shown sets the flag back to true.
                _shouldDisposeDbContext = false;
            }
        }
        private DynaWindow _window;
        public DynaWindow Window
        {
            get => _window;
            set
            {
                _window = value;
            }
        }
        public DispatcherTimer ValidatorTimer { get; set; }
        private bool _shouldDisposeDbContext = true;
        public BaseViewModel(int validationTimerInterval = 2)
        {
            // Passing -1 disables validation: no timer is created, and PerformFirstTick, the tick
            // handler and Dispose all tolerate the null timer.
            if (validationTimerInterval != -1)
            {
                ValidatorTimer = new DispatcherTimer();
                ValidatorTimer.Interval = TimeSpan.FromSeconds(validationTimerInterval);
                ValidatorTimer.Tick += async (sender, e) =>
                {
                    // Stopping before the await keeps ticks from piling up while the check runs;
                    // the null-conditional covers Dispose having cleared the timer during the
                    // await.
                    ValidatorTimer?.Stop();
                    await OnValidationTickElapsed();
                    ValidatorTimer?.Start();
                };
                ValidatorTimer.Start();
            }
        }
        /// <summary>
        /// Runs the check once right away instead of after a full interval, with the same stop,
        /// await, restart order as a tick.
        /// </summary>
        public async Task PerformFirstTick()
        {
            ValidatorTimer?.Stop();
            await OnValidationTickElapsed();
            ValidatorTimer?.Start();
        }
        public virtual async Task OnValidationTickElapsed()
        {

        }
        public virtual async Task<bool> isUserClosingWindow()
        {
            var settings = new MahApps.Metro.Controls.Dialogs.MetroDialogSettings
            {
                AffirmativeButtonText = WMS.Properties.Resources.Default_Actions_Yes_Button_Text,
                NegativeButtonText = WMS.Properties.Resources.Default_Actions_No_Button_Text
            };
            // True only when the user presses the affirmative button; any other result counts as
            // not closing.
            if (await DialogManager.ShowMessageAsync(Window, WMS.Properties.Resources.Dialogs_ConfirmCloseEditedDialog_Message_Text, String.Empty, MessageDialogStyle.AffirmativeAndNegative, settings) == MessageDialogResult.Affirmative)
            {
                return true;
            }
            return false;
        }
        #region IDisposable Support
        private bool disposedValue = false;
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    PropertyChanged = null;
                    if (_dbContext != null && _shouldDisposeDbContext)
                    {
                        _dbContext.Dispose();
                        _dbContext = null;
                    }
                    if (ValidatorTimer != null)
                    {
                        ValidatorTimer.Stop();
                        ValidatorTimer = null;
                    }
                }

                // Set even when disposing is false, so repeated calls do nothing.
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
        public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

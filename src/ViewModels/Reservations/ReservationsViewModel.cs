/*
 * Hosts the reservation screen, which has a list of the user's reservations held in a lazily
 * created UserReservationsViewModel and an open ReservationLoad whose data context is a
 * ReservationLoadViewModel. StartReservationLoadingCommand opens a reservation by id, and its
 * CanExecute is re-queried on every validation tick. Setting CurrentReservation stops the list's
 * validator timer while a reservation is open and restarts it when the reservation is cleared. The
 * ReservationLoad close callback disposes its view model and clears CurrentReservation, so closing
 * a load resumes the list refresh.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using Jalvovik.WMS.UserControls.Reservations;
using Jalvovik.WMS.ViewModel;
using ERP.Database;
using ERP.Domain.Utilities.MathExtensions;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Jalvovik.WMS.ViewModels.Reservations
{
    public class AvailableReservationPallet
    {

        public Pallet Pallet { get; set; }


    }


    public class ReservationsViewModel : BaseContentViewModel
    {
        #region Commands

        private DelegateCommand _startReservationLoadingCommand;
        public DelegateCommand StartReservationLoadingCommand
        {
            get
            {
                if (_startReservationLoadingCommand == null)
                {
                    // The command parameter is cast to int?, so it must be a boxed int or null; a
                    // boxed value of any other type throws InvalidCastException in both execute
                    // and can-execute.
                    _startReservationLoadingCommand = new DelegateCommand((param) => this.StartReservationLoading((Nullable<Int32>)param), (param) => this.CanStartReservationLoading((Nullable<Int32>)param));
                }

                return _startReservationLoadingCommand;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Created on first read, so the CurrentReservation setter and Dispose always get an
        /// instance when they read it.
        /// </summary>
        private UserReservationsViewModel _userReservationsViewModel;
        public UserReservationsViewModel UserReservationsViewModel
        {
            get
            {
                if (_userReservationsViewModel == null)
                {
                    _userReservationsViewModel = new UserReservationsViewModel();
                }

                return _userReservationsViewModel;
            }
            set
            {
                _userReservationsViewModel = value;
                NotifyPropertyChanged(nameof(UserReservationsViewModel));
            }
        }

        private ReservationLoad _currentReservation;
        public ReservationLoad CurrentReservation
        {
            get
            {
                return _currentReservation;
            }
            set
            {
                _currentReservation = value;
                // Runs before the change notification, so the list timer is already stopped or
                // restarted by the time bindings react.
                _manageValidationTick(_currentReservation);
                NotifyPropertyChanged(nameof(CurrentReservation));
            }
        }


        public ReservationItemWrapper SelectedReservationItem { get; set; }


        /// <summary>
        /// A null reservation starts the list's ValidatorTimer only if it is not already running. A
        /// non-null one stops it, so the list is not refreshed while a load is open.
        /// </summary>
        private void _manageValidationTick(ReservationLoad ReservationLoad)
        {
            if (ReservationLoad == null)
            {
                if (!UserReservationsViewModel.ValidatorTimer.IsEnabled)
                {
                    UserReservationsViewModel.ValidatorTimer.Start();
                }
            }
            else
            {
                UserReservationsViewModel.ValidatorTimer.Stop();
            }
        }


        #endregion

        #region Fields

        /// <summary>
        /// Makes the disposal body run only once, even if Dispose is called repeatedly.
        /// </summary>
        private bool disposedValue;

        #endregion

        #region Constructors

        public ReservationsViewModel()
            : base(2)
        {
        }

        /// <summary>
        /// Created on first read; the setter replaces the source without disposing the previous
        /// one.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        public CancellationTokenSource CancellationTokenSource
        {
            get
            {
                if (_cancellationTokenSource == null)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                }

                return _cancellationTokenSource;
            }
            set { _cancellationTokenSource = value; }
        }

        #endregion

        private CancellationToken _currentCancellationToken = CancellationToken.None;






        /// <summary>
        /// Action eseguita quando inizia un nuova sessione di caricamento 
        /// </summary>
        public Action<int> LeftCustomReservationLoadingAction { get; set; }

        #region Overrides

        public override Task OnValidationTickElapsed()
        {
            // Re-queries CanStartReservationLoading on each tick, so the command's enabled state
            // follows CurrentReservation and the selected id.
            this.StartReservationLoadingCommand.RaiseCanExecuteChanged();

            return base.OnValidationTickElapsed();
        }

        #endregion
        public async void StartReservationLoading(int? ReservationId)
        {

            if (!ReservationId.IsNullOrZero())
            {

                // A reservation found deleted is dropped from the list and not opened. A null or
                // zero id skips this check entirely.
                if (await ReservationLoadViewModel.IsReservationDeleted(ReservationId.Value))
                {
                    this.UserReservationsViewModel.UserReservations.Remove(
                        this.UserReservationsViewModel
                            .UserReservations
                            .Where(x => x.Id == ReservationId.Value)
                            .FirstOrDefault()
                        );

                    return;

                }

            }

            //eseguo se ce
            if (this.LeftCustomReservationLoadingAction != null)
            {
                // The hook receives the id before the load view is created.
                this.LeftCustomReservationLoadingAction.Invoke(ReservationId.Value);
            }

            // The callback given to ReservationLoad ends the session. It disposes and detaches the
            // load view model, then sets CurrentReservation to null, which restarts the list timer
            // and lets the command enable again on the next tick.
            this.CurrentReservation = new ReservationLoad(() =>
            {
                if (this.CurrentReservation != null)
                {
                    (this.CurrentReservation.DataContext as ReservationLoadViewModel).Dispose();
                    this.CurrentReservation.DataContext = null;
                }

                this.CurrentReservation = null;
            });


            // Initialization starts only after CurrentReservation is set, so the list timer is
            // already stopped and CanStartReservationLoading already returns false while data
            // loads.
            await (this.CurrentReservation.DataContext as ReservationLoadViewModel).InitializeViewModel(ReservationId.Value);
        }


        /// <summary>
        /// Example: with no open reservation, id 7 gives true, and null or 0 gives false. While a
        /// reservation is open, every id gives false.
        /// </summary>
        public bool CanStartReservationLoading(int? ReservationId)
        {
            if (CurrentReservation != null)
            {
                return false;
            }

            if (ReservationId.IsNullOrZero())
            {
                return false;
            }

            return true;
        }

        #region IDispose

        protected override void Dispose(bool disposing)
        {
            // The base class is disposed first, then this class's own resources, guarded by
            // disposedValue.
            base.Dispose(disposing);
            if (!disposedValue)
            {
                if (disposing)
                {
                    UserReservationsViewModel.Dispose();
                    _userReservationsViewModel = null;



                    // The open load's view model is disposed as well; CurrentReservation itself
                    // stays set.
                    if (CurrentReservation != null)
                    {
                        (CurrentReservation.DataContext as ReservationLoadViewModel).Dispose();
                    }
                }

                disposedValue = true;
            }
        }


        #endregion
    }
}

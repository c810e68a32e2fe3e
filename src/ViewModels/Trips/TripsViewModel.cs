/*
 * Drives a trips screen: it holds the user's trip list, opens one trip at a time for loading, and
 * fills the selected trip's waypoint list from the database. Opening goes through
 * StartTripLoadingCommand, which first checks that the trip is not deleted and is still scheduled.
 * It then either hands the id to LeftCustomTripLoadingAction or builds a TripLoad view whose close
 * callback clears CurrentTrip. Setting CurrentTrip also switches the user-trips validator timer.
 * Selecting a trip item runs LoadWaypoints, which cancels an unfinished earlier load and refuses
 * further selection until it ends.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using ERP.Domain;
using ERP.Domain.Components.NotificationAlert;
using ERP.Domain.Utilities.MathExtensions;
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using Jalvovik.WMS.UserControls.Sections.Trips;
using Jalvovik.WMS.ViewModel;

namespace Jalvovik.WMS.ViewModels.Trips {
    public class TripsViewModel :BaseContentViewModel {
        UserControl _customActions;
        DelegateCommand _startTripLoadingCommand;
        DelegateCommand _setSelectedTripItemCommand;
        TripItemWrapper _selectedTripItem;
        UserTripsViewModel _userTripsViewModel;
        UserControls.Trips.TripLoad _currentTrip;
        bool _isLoading;
        CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// A default CancellationToken equals CancellationToken.None, so the first LoadWaypoints
        /// call finds nothing to cancel; the field holds a live token only while a load runs or
        /// after one has thrown.
        /// </summary>
        CancellationToken _currentCancellationToken=new CancellationToken();
        public TripsViewModel() :base(2) {
        }
        public override UserControl CustomActions {
            get {
                if (_customActions == null) {
                    _customActions = new TripsCustomActions();
                }
                return _customActions;
            }
        }

        public DelegateCommand StartTripLoadingCommand {
            get {
                if(_startTripLoadingCommand == null) {
                    // The parameter is cast with (int?), so it must be a boxed int or null, or the
                    // cast throws; CanStartTripLoading checks the same id before execution is
                    // allowed.
                    _startTripLoadingCommand = new DelegateCommand(param => StartTripLoading((int?)param), param => { return CanStartTripLoading((int?)param); });
                }
                return _startTripLoadingCommand;
            }
        }

        public DelegateCommand SetSelectedTripItemCommand {
            get {
                if (_setSelectedTripItemCommand == null) {
                    // An argument that is not a TripItemWrapper becomes null, which
                    // SetSelectedTripItem stores as a cleared selection without loading any
                    // waypoints.
                    _setSelectedTripItemCommand = new DelegateCommand(
                            param => SetSelectedTripItem(param as TripItemWrapper),
                            param => { return CanSetSelectedTripItem(param as TripItemWrapper); });
                }
                return _setSelectedTripItemCommand;
            }
        }

        public TripItemWrapper SelectedTripItem {
            get {
                return _selectedTripItem;
            }
            set {
                _selectedTripItem = value;

                NotifyPropertyChanged();
            }
        }

        public UserTripsViewModel UserTripsViewModel {
            get {
                if (_userTripsViewModel == null) {
                    _userTripsViewModel = new UserTripsViewModel();
                }
                return _userTripsViewModel;
            }
            set {
                _userTripsViewModel = value;

                NotifyPropertyChanged();
            }
        }

        public UserControls.Trips.TripLoad CurrentTrip {
            get {
                return _currentTrip;
            }
            set {
                _currentTrip = value;
                _manageValidationTick(_currentTrip);
                NotifyPropertyChanged();
            }
        }

        public bool IsLoadingWaypoints {
            get {
                return _isLoading;
            }
            set {
                _isLoading = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// A null trip starts the timer only if it is not already running, and any open trip stops
        /// it, so periodic validation pauses for as long as a TripLoad is shown.
        /// </summary>
        void _manageValidationTick(UserControls.Trips.TripLoad tripLoad) {
            if (tripLoad == null) {
                if (!UserTripsViewModel.ValidatorTimer.IsEnabled) {
                    UserTripsViewModel.ValidatorTimer.Start();
                }
            } else {
                UserTripsViewModel.ValidatorTimer.Stop();
            }
        }

        public CancellationTokenSource CancellationTokenSource {
            get {
                if (_cancellationTokenSource == null) {
                    // Created lazily so that LoadWaypoints can null the field after cancelling it
                    // and get a fresh source on the next read, since a cancelled source cannot be
                    // reset.
                    _cancellationTokenSource = new CancellationTokenSource();
                }
                return _cancellationTokenSource;
            } set {
                _cancellationTokenSource = value;
            }
        }
    
        /// <summary>
        /// When this is set, StartTripLoading passes the trip id here and returns without building
        /// a TripLoad or changing CurrentTrip.
        /// </summary>
        public Action<int> LeftCustomTripLoadingAction { get; set; }

        public override Task OnValidationTickElapsed() {
            // Re-evaluates CanStartTripLoading on each tick, so bound controls re-query whether a
            // trip can be started.
            StartTripLoadingCommand.RaiseCanExecuteChanged();
            return base.OnValidationTickElapsed();
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and exceptions from the database checks
        /// or from initialization do not reach the command.
        /// </summary>
        public async void StartTripLoading(int? tripId) {
            if (!tripId.IsNullOrZero()) {
                if (await TripLoadViewModel.IsTripDeleted(tripId.Value)) {
                    // A trip found deleted, or below found no longer scheduled, is removed from
                    // UserTrips by matching Id and is not opened.
                    UserTripsViewModel.UserTrips.Remove(UserTripsViewModel.UserTrips.Where(x => x.Id == tripId.Value).FirstOrDefault());
                    return;
                } else if (!await TripLoadViewModel.IsTripScheduled(tripId.Value)) {
                    UserTripsViewModel.UserTrips.Remove(UserTripsViewModel.UserTrips.Where(x => x.Id == tripId.Value).FirstOrDefault());
                    return;
                }
            }
            // The optional callback hands the trip to the main panel, which opens it there.
            if (LeftCustomTripLoadingAction != null) {
                LeftCustomTripLoadingAction(tripId.Value);
                return;
            }

            SelectedTripItem = null;
            // The callback runs when the trip view closes: it disposes and detaches the view
            // model, then sets CurrentTrip to null, which restarts the validator timer and lets
            // StartTripLoadingCommand run again.
            CurrentTrip = new UserControls.Trips.TripLoad(() => {
                if (CurrentTrip != null) {
                    (CurrentTrip.DataContext as TripLoadViewModel).Dispose();
                    CurrentTrip.DataContext = null;
                }
                CurrentTrip = null;
            });
            // CurrentTrip is set before this, so the validator timer is already stopped while the
            // trip's data loads by id.
            await (CurrentTrip.DataContext as TripLoadViewModel).InitializeViewModel(tripId.Value);
        }

        public bool CanStartTripLoading(int? tripId) {
            // Example: with no open trip, id 5 is allowed while null or 0 is refused; while a trip
            // is open, any id is refused.
            return CurrentTrip == null && !tripId.IsNullOrZero();
        }
        private bool CanSetSelectedTripItem(TripItemWrapper param) {
            // Selection is refused while waypoints load; LoadWaypoints sets and clears the flag on
            // the UI dispatcher and raises CanExecuteChanged each time.
            return !IsLoadingWaypoints;
        }
        private async Task SetSelectedTripItem(TripItemWrapper param) {
            SelectedTripItem = param;
            if(SelectedTripItem != null) {
                await LoadWaypoints();
            }
        }

        public async Task LoadWaypoints() {
            // A token other than None means an earlier load is still running or ended by throwing;
            // its source is cancelled, disposed and dropped so that the getter makes a new one.
            if (_currentCancellationToken != CancellationToken.None) {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            // Emptied before the query starts, so the list stays empty until the new results
            // arrive.
            SelectedTripItem.Waypoints.Clear();

            // With no main window the dispatcher calls are skipped and IsLoadingWaypoints keeps
            // its value.
            if (System.Windows.Application.Current.MainWindow != null) {
                System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() => {
                    IsLoadingWaypoints = true;
                    SetSelectedTripItemCommand.RaiseCanExecuteChanged();
                });
            }

            await Task.Delay(200);
            _currentCancellationToken = CancellationTokenSource.Token;
            try {
                foreach (var item in await _loadWaypoints(_currentCancellationToken)) {
                    SelectedTripItem.Waypoints.Add(item);
                }
                // Reset to None only after a complete load, so the next call has nothing to
                // cancel.
                _currentCancellationToken = CancellationToken.None;
                if (System.Windows.Application.Current.MainWindow != null) {
                    System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() => {
                        IsLoadingWaypoints = false;
                        SetSelectedTripItemCommand.RaiseCanExecuteChanged();
                    });
                }
            } catch (Exception ex) {
                // A load cancelled by a newer one is not an error.
                if (!(ex is OperationCanceledException)) NotificationAlertManager.Send("", ex.Message, Notification.Wpf.NotificationType.Error);
                // On this path the token is not reset, so the next LoadWaypoints call cancels and
                // replaces this source.
                if (System.Windows.Application.Current.MainWindow != null) {
                    System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() => {
                        IsLoadingWaypoints = false;
                        SetSelectedTripItemCommand.RaiseCanExecuteChanged();
                    });
                }
            }
        }

        private async Task<List<Waypoint>> _loadWaypoints(CancellationToken cancellationToken) {
            // The strategy itself gets CancellationToken.None; only ToListAsync sees the caller's
            // token, and a cancelled query throws OperationCanceledException into LoadWaypoints.
            // SelectedTripItem.Id is read when the query runs, not when the load began.
            return await new ERP.Database.WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () => {
                // A new context is opened inside the delegate and disposed when it returns; rows
                // with no Destination and no Plant take their values from HolderDeposit.
                using (var context = new ERP.Database.ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString)) {
                    // Each row takes its name, city, address and distance from Destination first,
                    // then Plant, then HolderDeposit. Stops with all four values equal collapse
                    // into one waypoint once read, keeping sequence order. A null distance becomes 0.
                    return (await context.TripRows
                        .Where(x => x.TripId == SelectedTripItem.Id && !x.IsDeleted)
                        .Select(x => new {
                            x.Sequence,
                            x.Destination,
                            x.Plant,
                            x.HolderDeposit
                        })
                        .Select(x => new {
                            x.Sequence,
                            Name1 = x.Destination != null ? x.Destination.Name1 : x.Plant != null ? x.Plant.Name1 : x.HolderDeposit.Description,
                            CityName = x.Destination != null ? x.Destination.City.Name : x.Plant != null ? x.Plant.City.Name : x.HolderDeposit.City.Name,
                            Address = x.Destination != null ? x.Destination.Address : x.Plant != null ? x.Plant.Address : x.HolderDeposit.Address,
                            Distance = x.Destination != null ? x.Destination.Distance : x.Plant != null ? x.Plant.Distance : x.HolderDeposit.Distance
                        })
                        .OrderBy(x => x.Sequence)
                        .Select(x => new {
                            x.Name1,
                            x.CityName,
                            x.Address,
                            x.Distance
                        })
                        .ToListAsync(cancellationToken))
                        .Distinct()
                        .Select(x => new Waypoint(x.Distance ?? 0, x.Name1, x.CityName, x.Address)).ToList();
                }
            }, System.Threading.CancellationToken.None);
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            // base.Dispose runs on every call, but child view models are released only once, and
            // only when disposing is true.
            if (!disposedValue) {
                if (disposing) {
                    UserTripsViewModel.Dispose();
                    _userTripsViewModel = null;
                    // An open trip's view model is disposed, while CurrentTrip and its DataContext
                    // are left as they are.
                    if (CurrentTrip != null) {
                        (CurrentTrip.DataContext as TripLoadViewModel).Dispose();
                    }
                }

                disposedValue = true;
            }
        }

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls
        #endregion
    }
}

/*
 * Lists the pallets that could fill one trip row and shows which of them the trip already holds.
 * The constructor starts LoadPallets without awaiting it. The load reads pallets through the
 * injected _getPallets function and keeps those tied to the trip row's sales order row or
 * production order row. It orders them by quantity group, flags each one against all rows of the
 * parent Trip, and finally moves drive-in pallets to the end by the number of pallets in front of
 * them. A newer call cancels an unfinished load through the shared CancellationTokenSource and
 * _currentCancellationToken.
 */
using Jalvovik.WMS.Extensions;
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using Jalvovik.WMS.ViewModels.Trips;
using ERP.Database;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Threading;
using System.Windows.Threading;
using ERP.Domain;
using ERP.Domain.Components.NotificationAlert;
using Jalvovik.WMS.Properties;
using Notification.Wpf;
using ERP.Domain.Utilities.MathExtensions;

namespace Jalvovik.WMS.ViewModel.Sections.WarehouseMap
{
    public class TripRowDetailViewModel : BaseViewModel
    {
        #region Properties

        #region Commands

        private DelegateCommand _switchViewCommand;
        /// <summary>
        /// Gets the switch view command.
        /// </summary>
        /// <value>
        /// The switch view command.
        /// </value>
        public DelegateCommand SwitchViewCommand
        {
            get
            {
                if (_switchViewCommand == null)
                {
                    // Built on the first read and kept, so every binding uses one command
                    // instance.
                    _switchViewCommand = new DelegateCommand((param) => SwitchView());
                }

                return _switchViewCommand;
            }
        }
        #endregion

        #region Data

        private TripRowItemWrapper _tripRow;
        /// <summary>
        /// Gets or sets the TripRow.
        /// </summary>
        /// <value>
        /// The trip row.
        /// </value>
        public TripRowItemWrapper TripRow
        {
            get
            {
                return _tripRow;
            }
            set
            {
                _tripRow = value;
                NotifyPropertyChanged(nameof(TripRow));
            }
        }

        private TripItemWrapper _trip;
        /// <summary>
        /// Gets or sets the Trip.
        /// </summary>
        /// <value>
        /// The trip.
        /// </value>
        public TripItemWrapper Trip
        {
            get
            {
                return _trip;
            }
            set
            {
                _trip = value;
                NotifyPropertyChanged(nameof(Trip));
            }
        }

        private ObservableCollection<PalletRecapItem> _pallets;
        /// <summary>
        /// Gets the pallets.
        /// </summary>
        /// <value>
        /// The pallets.
        /// </value>
        public ObservableCollection<PalletRecapItem> Pallets
        {
            get
            {
                // Built lazily and never replaced, so bindings keep one collection that each load
                // empties and refills in place.
                if (_pallets == null)
                {
                    _pallets = new ObservableCollection<PalletRecapItem>();
                }
                return _pallets;
            }
        }

        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Gets or sets the cancellation token source.
        /// </summary>
        /// <value>
        /// The cancellation token source.
        /// </value>
        public CancellationTokenSource CancellationTokenSource
        {
            get
            {
                // A null field makes the getter create a new source. LoadPallets sets the property
                // to null after cancelling so the next read hands out a token that is not yet
                // cancelled.
                if (_cancellationTokenSource == null)
                {
                    _cancellationTokenSource = new CancellationTokenSource();
                }
                return _cancellationTokenSource;
            }
            set
            {
                _cancellationTokenSource = value;
            }
        }

        private bool _isLoading;
        /// <summary>
        /// Gets or sets a value indicating whether this instance is loading.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is loading; otherwise, <c>false</c>.
        /// </value>
        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                NotifyPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// Given by the constructor's caller and invoked once per load with a fresh database
        /// context; its result is then filtered by the trip row's order row ids.
        /// </summary>
        private Func<ErpDatabaseContainer, bool, Task<List<AvailablePallet>>> _getPallets { get; set; }
        #endregion

        #endregion

        #region Helpers

        /// <summary>
        /// Token of the load still running, or CancellationToken.None after a load has completed
        /// successfully; LoadPallets checks it to know whether an earlier load has to be stopped.
        /// </summary>
        private CancellationToken _currentCancellationToken = CancellationToken.None;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="TripRowDetailViewModel" /> class.
        /// </summary>
        public TripRowDetailViewModel(TripRowItemWrapper tripRowItemWrapper, TripItemWrapper tripItemWrapper, Func<ErpDatabaseContainer, bool, Task<List<AvailablePallet>>> getPallets) : base(10)
        {
            TripRow = tripRowItemWrapper;
            Trip = tripItemWrapper;
            _getPallets = getPallets;
            // Not awaited, so construction finishes immediately and loading continues in the
            // background; any failure is handled inside LoadPallets and shown as a notification.
            LoadPallets();
        }

        /// <summary>
        /// Loads the pallets.
        /// </summary>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task LoadPallets()
        {
            // A token other than None means a previous load is unfinished; its source is
            // cancelled, disposed and set to null so the getter supplies a new one below.
            if(_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                CancellationTokenSource = null;
            }
            // The flag is set through the main window's dispatcher; without a main window it is
            // left as it was.
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoading = true;
                });
            }
            // The new token is taken before a brief pause, so quick successive calls cancel the
            // earlier one before it queries the database.
            var cancellationToken = CancellationTokenSource.Token;
            _currentCancellationToken = cancellationToken;
            await Task.Delay(200);
            try
            {
                // A cancelled load stops before touching the list, and a load refills Pallets
                // from scratch, so no pallet is listed twice.
                var data = await _loadPallets(cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                Pallets.Clear();
                foreach (var pallet in data)
                {
                    // Flags are worked out before each pallet enters the list, so an item never
                    // appears without its used state.
                    await _updateIsUsed(pallet);
                    Pallets.Add(pallet);
                }
                // Called after the list is complete, since it reorders the whole Pallets
                // collection.
                await _updateDriveInProperties(cancellationToken);
                // Marks that nothing is pending, so the next call does not cancel anything.
                _currentCancellationToken = CancellationToken.None;
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        // Raised for the property as a whole, besides the events the collection
                        // itself raised while being refilled.
                        NotifyPropertyChanged(nameof(Pallets));
                    });
                }
            }
            catch (Exception ex)
            {
                // A load cancelled by a newer one is no error.
                if (!cancellationToken.IsCancellationRequested)
                {
                    NotificationAlertManager.Send("", ex.Message, NotificationType.Error);
                }
                // Clears the busy flag also when the load failed or was cancelled.
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                    });
                }

            }

        }

        /// <summary>
        /// Runs inside WMSExecutionStrategy, which receives the cancellation token, with its own
        /// context disposed at the end of the using block.
        /// </summary>
        private async Task<List<PalletRecapItem>> _loadPallets(CancellationToken cancellationToken)
        {
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (ErpDatabaseContainer dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    var livePallets = await _getPallets(dbContext, false);
                    List<Pallet> pallets = null;
                    // If both ids are set, the production order filter runs second and its result
                    // replaces the sales order one.
                    if (TripRow.TripRowItem.SalesOrderRowId.HasValue)
                    {
                        pallets = livePallets.Where(x => x.SalesOrderRowId == TripRow.TripRowItem.SalesOrderRowId.Value).Select(x => x.Pallet).ToList();
                    }
                    if (TripRow.TripRowItem.ProductionOrderRowId.HasValue)
                    {
                        pallets = livePallets.Where(x => x.ProductionOrderRowId == TripRow.TripRowItem.ProductionOrderRowId.Value).Select(x => x.Pallet).ToList();
                    }
                    // Groups are ordered by pallet count, largest first, and groups of equal count
                    // keep the order their quantity first appears in, because OrderByDescending is
                    // stable. Example: quantities 30, 30, 12, 30, 12, 5 give 30 (three pallets),
                    // 12 (two), then 5 (one).
                    var palletsByQuantity = pallets.GroupBy(x => x.Quantity).OrderByDescending(x => x.Count());
                    List<PalletRecapItem> result = new List<PalletRecapItem>();
                    foreach (var group in palletsByQuantity)
                    {
                        // Inside each quantity group, pallets are ordered by ascending Sequence.
                        foreach (var pallet in group.OrderBy(x=>x.Sequence))
                        {
                            result.Add(new PalletRecapItem(pallet));
                        }
                    }
                    return result;

                }
            }, cancellationToken);
        }
        /// <summary>
        /// Has no await, so it finishes before returning. All pallet links of every row of the trip
        /// are searched, and the first link with this pallet id decides the flags.
        /// </summary>
        private async Task _updateIsUsed(PalletRecapItem palletRecapItem)
        {
            var tripRowPallet = Trip.TripRows.SelectMany(x => x.TripRowItem.TripRowPalletItems.Select(y=> new { TripRowId = x.Id, PalletId = y.PalletId })).ToList().FirstOrDefault(x => x.PalletId == palletRecapItem.Pallet.Id);
            // IsUsed is written first: writing false also resets IsUsedHere, and writing true
            // leaves IsUsedHere for the following line to set.
            if (tripRowPallet == null)
            {
                palletRecapItem.IsUsed = false;
            }
            else
            {
                palletRecapItem.IsUsed = true;
                palletRecapItem.IsUsedHere = tripRowPallet.TripRowId == TripRow.Id;
            }
        }
        /// <summary>
        /// Needs Pallets already filled. Pallets in a drive-in location with a non-zero
        /// DriveInIndex get DriveInBefore from the database, through a separate context inside
        /// WMSExecutionStrategy.
        /// </summary>
        private async Task _updateDriveInProperties(CancellationToken cancellationToken)
        {
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (ErpDatabaseContainer dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    foreach (var pallet in Pallets)
                    {
                        if (pallet.Pallet.DepositLocation.IsDriveIn && !pallet.Pallet.DriveInIndex.IsNullOrZero())
                        {
                            pallet.DriveInBefore = await pallet.Pallet.GetDriveInPalletsOnFront(dbContext);
                        }
                    }
                    // The selection is copied with ToList because removing from and adding to the
                    // ObservableCollection while enumerating it would throw.
                    var driveInPallets = Pallets.Where(x => x.Pallet.DepositLocation.IsDriveIn && !x.Pallet.DriveInIndex.IsNullOrZero()).OrderBy(x => x.DriveInBefore).ToList();
                    // Each pallet is removed and appended in ascending DriveInBefore order, so
                    // drive-in pallets end the list with the least blocked one first and the rest
                    // keep their places. Example: P, Q (3 before), R, S (1 before) becomes P, R,
                    // S, Q.
                    foreach (var driveInPallet in driveInPallets)
                    {
                        Pallets.Remove(driveInPallet);
                        Pallets.Add(driveInPallet);
                    }
                }
            }, cancellationToken);
        }
        #endregion

        #region TransitionIndex

        /// <summary>
        /// Assigning this public field directly skips the change notification that the property
        /// raises.
        /// </summary>
        public int _transitionIndex;
        public int TransitionIndex
        {
            get
            {
                return this._transitionIndex;
            }
            set
            {
                this._transitionIndex = value;
                NotifyPropertyChanged("TransitionIndex");
            }
        }
        private void SwitchView()
        {
            // 1 turns into 0 and any other value into 1, switching between the two views.
            TransitionIndex = TransitionIndex == 1 ? 0 : 1;
        }
        #endregion

        #region PalletRecapItem
        /// <summary>
        /// Pairs one Pallet with the used flags and drive-in count the list displays;
        /// DepositLocationString is computed from them.
        /// </summary>
        public class PalletRecapItem : BaseItem
        {
            private bool _isUsedHere;
            public bool IsUsedHere
            {
                get
                {
                    return _isUsedHere;
                }
                set
                {
                    // Dispatcher.CurrentDispatcher is the calling thread's own dispatcher, so
                    // Invoke executes the body right away on that thread.
                    Dispatcher.CurrentDispatcher.Invoke(() =>
                    {
                        _isUsedHere = value;
                        NotifyPropertyChanged(nameof(IsUsedHere));
                        // The displayed location text depends on this flag, so its change is
                        // announced too.
                        NotifyPropertyChanged(nameof(DepositLocationString));
                    });
                }
            }
            private bool _isUsed;
            public bool IsUsed
            {
                get
                {
                    return _isUsed;
                }
                set
                {
                    Dispatcher.CurrentDispatcher.Invoke(() =>
                    {
                        _isUsed = value;
                        // Setting IsUsed to false also resets IsUsedHere; setting it true leaves
                        // IsUsedHere unchanged.
                        if (!_isUsed) IsUsedHere = false;
                        NotifyPropertyChanged(nameof(IsUsed));
                        NotifyPropertyChanged(nameof(DepositLocationString));
                    });
                }
            }
            private int _driveInBefore;
            public int DriveInBefore
            {
                get
                {
                    return _driveInBefore;
                }
                set
                {
                    // Uses the calling thread's dispatcher like the other setters, so the value is
                    // in place before _updateDriveInProperties sorts by it.
                    Dispatcher.CurrentDispatcher.Invoke(() =>
                    {
                        _driveInBefore = value;
                        NotifyPropertyChanged(nameof(DriveInBefore));
                    });
                }
            }
            public string DepositLocationString
            {
                get
                {
                    // A pallet used by this row shows the first text, one used elsewhere in the
                    // trip the second, and only an unused pallet shows its deposit location code.
                    if (IsUsedHere) return Resources.WMS_TripRowDetail_Pallet_UsedInTripRow;
                    else if (IsUsed) return Resources.WMS_TripRowDetail_Pallet_UsedInTrip;
                    else return Pallet.DepositLocation.Code;
                }
            }
            public Pallet Pallet { get; set; }
            public PalletRecapItem(Pallet pallet)
            {
                Pallet = pallet;
            }



        }
        #endregion
    }
}

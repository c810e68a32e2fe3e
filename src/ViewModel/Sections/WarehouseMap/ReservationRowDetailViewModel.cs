/*
 * Shows the pallets that could serve one reservation row and marks which of them the reservation
 * already uses. The constructor starts LoadPallets without awaiting it. The load fetches
 * candidates through the injected _getPallets function and keeps those of the row's product. It
 * orders them by quantity group and flags each one against every row of the parent Reservation. It
 * then moves drive-in pallets to the end, ordered by how many pallets stand in front of them. A
 * newer LoadPallets call cancels an unfinished one through the shared CancellationTokenSource and
 * _currentCancellationToken.
 */
using Jalvovik.WMS.Extensions;
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using Jalvovik.WMS.ViewModels.Reservations;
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
    public class ReservationRowDetailViewModel : BaseViewModel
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
                    // Created on first read and then reused, so every binding gets the same
                    // command instance.
                    _switchViewCommand = new DelegateCommand((param) => SwitchView());
                }

                return _switchViewCommand;
            }
        }
        #endregion

        #region Data

        private ReservationRowItemWrapper _ReservationRow;
        /// <summary>
        /// Gets or sets the ReservationRow.
        /// </summary>
        /// <value>
        /// The reservation row.
        /// </value>
        public ReservationRowItemWrapper ReservationRow
        {
            get
            {
                return _ReservationRow;
            }
            set
            {
                _ReservationRow = value;
                NotifyPropertyChanged(nameof(ReservationRow));
            }
        }

        private ReservationItemWrapper _Reservation;
        /// <summary>
        /// Gets or sets the Reservation.
        /// </summary>
        /// <value>
        /// The reservation.
        /// </value>
        public ReservationItemWrapper Reservation
        {
            get
            {
                return _Reservation;
            }
            set
            {
                _Reservation = value;
                NotifyPropertyChanged(nameof(Reservation));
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
                // Created lazily and never replaced, so bindings keep one collection that
                // LoadPallets clears and refills in place.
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
                // A null field makes the getter build a fresh source. LoadPallets relies on this
                // by setting the property to null after cancelling, so the next read yields an
                // uncancelled token.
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
        /// Supplied by the constructor's caller and called once per load with a new database
        /// context; only pallets whose product matches the reservation row are kept from its
        /// result.
        /// </summary>
        private Func<ErpDatabaseContainer, bool, Task<List<AvailableReservationPallet>>> _getPallets { get; set; }
        #endregion

        #endregion

        #region Helpers

        /// <summary>
        /// Holds the token of the load in progress, or CancellationToken.None once a load has
        /// finished successfully; LoadPallets compares it with None to decide whether an earlier
        /// load must be cancelled.
        /// </summary>
        private CancellationToken _currentCancellationToken = CancellationToken.None;
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ReservationRowDetailViewModel" /> class.
        /// </summary>
        public ReservationRowDetailViewModel(ReservationRowItemWrapper ReservationRowItemWrapper, ReservationItemWrapper ReservationItemWrapper, Func<ErpDatabaseContainer,bool,Task<List<AvailableReservationPallet>>> getPallets) : base(10)
        {
            ReservationRow = ReservationRowItemWrapper;
            Reservation = ReservationItemWrapper;
            _getPallets = getPallets;
            // Not awaited, so the constructor returns at once while loading goes on; failures end
            // in LoadPallets' own catch and reach the user as a notification.
            LoadPallets();
        }

        /// <summary>
        /// Loads the pallets.
        /// </summary>
        /// <returns>A Task representing the asynchronous operation.</returns>
        public async Task LoadPallets()
        {
            // A token other than None means an earlier load has not completed; its source is
            // cancelled, disposed and dropped so that load stops and the getter builds a new
            // source below.
            if (_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                CancellationTokenSource = null;
            }
            // IsLoading is set on the main window's dispatcher thread; with no main window the
            // flag is left unchanged.
            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoading = true;
                });
            }
            // The new token is taken before a short pause, so rapid repeated calls cancel each
            // other before any database work starts.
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
                // _updateIsUsed runs before each pallet is added, so every item carries its used
                // flags as soon as it appears in the list.
                foreach (var pallet in data)
                {
                    await _updateIsUsed(pallet);
                    Pallets.Add(pallet);    
                }
                // Runs only after the list is full, because it reads and reorders the whole
                // Pallets collection.
                await _updateDriveInProperties(cancellationToken);
                // Marks that no load is pending, so the next call skips the cancel step.
                _currentCancellationToken = CancellationToken.None;
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        // Raised for the whole property in addition to the change events the
                        // collection sent during the refill.
                        NotifyPropertyChanged(nameof(Pallets));
                    });
                }
            }
            catch(Exception ex)
            {
                // A load cancelled by a newer one is no error.
                if (!cancellationToken.IsCancellationRequested)
                {
                    NotificationAlertManager.Send("", ex.Message, NotificationType.Error);
                }
                // IsLoading is cleared on the failure and cancellation path too, so the busy state
                // does not stay on.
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
        /// The query runs inside WMSExecutionStrategy, which is handed the cancellation token, and
        /// uses its own context that is disposed when the block ends.
        /// </summary>
        private async Task<List<PalletRecapItem>> _loadPallets(CancellationToken cancellationToken)
        {
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (ErpDatabaseContainer dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    // Quantity groups come out largest first. OrderByDescending is stable, so
                    // groups of equal size keep the order in which their quantity first appears.
                    // Example: quantities 20, 50, 50, 10, 50, 20 give the group of 50 (three
                    // pallets), then 20 (two), then 10 (one).
                    var pallets = (await _getPallets(dbContext,false)).Where(x=>x.Pallet.ProductId == ReservationRow.ReservationRowItem.ProductId).Select(x=>x.Pallet).ToList().GroupBy(x => x.Quantity).OrderByDescending(x => x.Count());           
                    List<PalletRecapItem> result = new List<PalletRecapItem>();
                    foreach (var group in pallets)
                    {
                        // Within a quantity group, pallets follow ascending Sequence.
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
        /// Contains no await, so the returned task is already complete. The lookup spans every row
        /// of the parent reservation, and FirstOrDefault takes the first link found for this pallet
        /// id.
        /// </summary>
        private async Task _updateIsUsed(PalletRecapItem palletRecapItem)
        {
            var reservationRowPallet = Reservation.ReservationRows.SelectMany(x => x.ReservationRowItem.ReservationRowPalletItems.Select(y => new { ReservationRowId = x.Id, PalletId = y.PalletId })).ToList().FirstOrDefault(x => x.PalletId == palletRecapItem.Pallet.Id);
            // IsUsed is set before IsUsedHere because setting IsUsed to false also clears
            // IsUsedHere, while setting it true leaves IsUsedHere for the next line to decide.
            if (reservationRowPallet == null)
            {
                palletRecapItem.IsUsed = false;
            }
            else
            {
                palletRecapItem.IsUsed = true;
                palletRecapItem.IsUsedHere = reservationRowPallet.ReservationRowId == ReservationRow.Id;
            }
        }
        /// <summary>
        /// Expects Pallets to be filled already. For each pallet in a drive-in location with a
        /// non-zero DriveInIndex, DriveInBefore is read from the database through a second context
        /// inside WMSExecutionStrategy.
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
                    // ToList snapshots the selection before the loop, since changing an
                    // ObservableCollection while enumerating it throws.
                    var driveInPallets = Pallets.Where(x => x.Pallet.DepositLocation.IsDriveIn && !x.Pallet.DriveInIndex.IsNullOrZero()).OrderBy(x=>x.DriveInBefore).ToList();
                    // Each remove-and-add moves one pallet to the end in ascending DriveInBefore
                    // order, so drive-in pallets end up last with the fewest in front first, and
                    // the others keep their order. Example: A, B (2 before), C, D (0 before)
                    // becomes A, C, D, B.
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
        /// Writing this public field directly raises no change notification; only the property
        /// setter does.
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
            // Any value other than 1 becomes 1, and 1 becomes 0, so the index toggles between two
            // views.
            TransitionIndex = TransitionIndex == 1 ? 0 : 1;
        }
        #endregion

        #region PalletRecapItem
        /// <summary>
        /// Wraps one Pallet with the used flags and drive-in count that the list shows;
        /// DepositLocationString is derived from those flags.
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
                    // Dispatcher.CurrentDispatcher belongs to the calling thread, so Invoke runs
                    // this body synchronously on that same thread.
                    Dispatcher.CurrentDispatcher.Invoke(() =>
                    {
                        _isUsedHere = value;
                        NotifyPropertyChanged(nameof(IsUsedHere));
                        // DepositLocationString depends on this flag, so its change is raised as
                        // well.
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
                        // Clearing IsUsed clears IsUsedHere too; setting it true leaves IsUsedHere
                        // as it was.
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
                    // Goes through the calling thread's dispatcher like the other setters, so
                    // _updateDriveInProperties sees the new value at once when it sorts.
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
                    // IsUsedHere takes precedence over IsUsed, and only an unused pallet shows its
                    // deposit location code.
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

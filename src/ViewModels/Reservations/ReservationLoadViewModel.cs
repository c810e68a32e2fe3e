/*
 * Drives the loading of one reservation in the warehouse: it reads the reservation and its rows
 * from the views database, caches candidate pallets for the reservation's products from the ERP
 * database, and links each scanned pallet to a reservation row. The cached pallets in _pallets are
 * shared by the location summaries, the pallet scan and the reload paths, and _notifyReadChanges
 * recomputes every row's summary from that cache. A validation tick merges database changes into
 * the rows, drops rows removed on the server and leaves the view when the reservation is deleted.
 * Confirming runs the quantity checks, closes every row in SaveData and then calls the exit
 * callback. InitializeViewModel must have set Reservation before any other member that reads it
 * runs.
 */
using ERP.Database;
using ERP.Database.Views;
using ERP.Domain;
using ERP.Domain.Components.NotificationAlert;
using Jalvovik.WMS.Extensions;
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using Jalvovik.WMS.Properties;
using Jalvovik.WMS.UserControls.Dialogs;
using Jalvovik.WMS.UserControls.Sections.Reservations;
using Jalvovik.WMS.ViewModel;
using Jalvovik.WMS.ViewModel.Dialogs;
using Jalvovik.WMS.ViewModel.Sections.WarehouseMap;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MaterialDesignThemes.Wpf;
using Notification.Wpf;

namespace Jalvovik.WMS.ViewModels.Reservations
{
    public class ReservationLoadViewModel : BaseViewModel
    {
        #region Fields

        private DelegateCommand _confirmLoadingCommand;
        private DelegateCommand _exitLoadingCommand;
        private DelegateCommand _getInformationsCommand;
        private DelegateCommand _refreshInformationsCommand;
        public bool _isLoading;
        private ReservationItemWrapper _reservation;
        /// <summary>
        /// Candidate pallets for the reservation's products; filled by _loadPallets, pruned of
        /// pallets deleted in the database by _getPallets, and read by _updateLocations and
        /// ReadPallet.
        /// </summary>
        private List<AvailableReservationPallet> _pallets = new List<AvailableReservationPallet>();

        #endregion

        #region Constructor


        /// <summary>
        /// The initialization task is not awaited, so the constructor returns while the reservation
        /// and pallets are still being loaded.
        /// </summary>
        public ReservationLoadViewModel(int ReservationId, Action exitLoading) : base(5)
        {
            InitializeViewModel(ReservationId);
            CloseLoadReservation = exitLoading;
        }

        /// <summary>
        /// Leaves Reservation null; InitializeViewModel has to be called before the commands or the
        /// validation tick use it.
        /// </summary>
        public ReservationLoadViewModel(Action exitLoading) : base(5)
        {
            CloseLoadReservation = exitLoading;
        }

        #endregion

        #region Commands

        public DelegateCommand ConfirmLoadingCommand
        {
            get
            {
                if (_confirmLoadingCommand == null)
                {
                    // The command parameter must be the string "True" or "False", because it is
                    // cast to string and passed to bool.Parse.
                    _confirmLoadingCommand = new DelegateCommand(
                        (param) => ConfirmLoading(bool.Parse((string)param)),
                        (param) => CanConfirmLoading(bool.Parse((string)param)));
                }

                return _confirmLoadingCommand;
            }
        }

        public DelegateCommand ExitLoadingCommand
        {
            get
            {
                if (_exitLoadingCommand == null)
                {
                    _exitLoadingCommand = new DelegateCommand((param) => ExitLoading(), (param) => CanExitLoading());
                }

                return _exitLoadingCommand;
            }
        }

        public DelegateCommand GetInformationsCommand
        {
            get
            {
                if (_getInformationsCommand == null)
                {
                    _getInformationsCommand = new DelegateCommand((param) => GetInformations((ReservationRowItemWrapper)param));
                }

                return _getInformationsCommand;
            }
        }

        public DelegateCommand RefreshInformationsCommand
        {
            get
            {
                if (_refreshInformationsCommand == null)
                {
                    _refreshInformationsCommand = new DelegateCommand((param) => RefreshInformations());
                }

                return _refreshInformationsCommand;
            }
        }

        #endregion

        #region Properties

        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }

            set
            {
                _isLoading = value;
                NotifyPropertyChanged("IsLoading");
            }
        }

        /// <summary>
        /// This class only ever sets it to true, on the first call to ReadPallet.
        /// </summary>
        public bool HasUserReadAnyPallet { get; set; }

        public ReservationItemWrapper Reservation
        {
            get
            {
                return _reservation;
            }
            set
            {
                _reservation = value;
                NotifyPropertyChanged(nameof(Reservation));
                // CanConfirmLoading depends on Reservation and its rows, so the command
                // re-evaluates whenever the reservation is replaced.
                ConfirmLoadingCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Invoked to leave the view after a confirmed load, on exit, and when the refresh finds
        /// the reservation deleted.
        /// </summary>
        public Action CloseLoadReservation { get; set; }

        #endregion

        #region Change tracker

        private bool disposedValue = false;

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        #endregion

        #region Private instance method


        /// <summary>
        /// Each validation tick refreshes the reservation from the database through
        /// _updateReservation.
        /// </summary>
        public override Task OnValidationTickElapsed()
        {
            return _updateReservation();
        }

        /// <summary>
        /// The timer is stopped first so that no refresh runs while Reservation is being replaced.
        /// Pallets are loaded after the reservation because _getPallets reads the reservation's
        /// product ids, and the second _notifyReadChanges recomputes the location summaries once
        /// _pallets is filled.
        /// </summary>
        public async Task InitializeViewModel(int ReservationId)
        {
            ValidatorTimer?.Stop();

            Dispatcher.CurrentDispatcher.Invoke(() => { IsLoading = true; });

            // The same strategy instance is reused for the pallet load below.
            var strategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
            await strategy.ExecuteAsync(async () =>
            {
                using (var dbContext = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString))
                {
                    Reservation = await ReservationItemWrapper.GetReservation(dbContext, ReservationId);

                    _notifyReadChanges();
                }
            }, CancellationToken.None);

            await _loadPallets(strategy);

            _notifyReadChanges();

            Dispatcher.CurrentDispatcher.Invoke(() => { IsLoading = false; });

            ValidatorTimer?.Start();
        }

        public DateTime? LastUpdate { get; set; }

        private async Task _updateReservation()
        {
            // Marks the start of this refresh; rows whose LastUpdate is at or after it were
            // changed locally during the refresh and keep their local pallet list.
            LastUpdate = DateTime.Now;

            Application.Current.MainWindow.Dispatcher.Invoke(() => { IsLoading = true; });

            var strategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
            await strategy.ExecuteAsync(async () =>
            {
                using (var dbContext = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString))
                {
                    // Ids are captured before new rows are added, so rows appended below are not
                    // later taken for existing ones.
                    var reservationRowIds = Reservation.ReservationRows.Select(z => z.Id).ToList();

                    var reservation = await ReservationItemWrapper.GetReservation(dbContext, Reservation.Id);

                    // A null result for a saved reservation triggers the deleted check; if it is
                    // deleted the view closes and the lambda returns before any merging. If it is
                    // not deleted, nothing is merged on this tick.
                    if (reservation == null && Reservation != null && Reservation.Id != 0)
                    {
                        if (await IsReservationDeleted(Reservation.Id))
                        {
                            ExitLoading();
                            return;
                        }
                    }

                    if (reservation != null)
                    {
                        foreach (var reservationRow in reservation.ReservationRows)
                        {
                            if (!reservationRowIds.Contains(reservationRow.Id))
                            {
                                // A row that appeared on the server is added and gets its location
                                // summary right away.
                                Reservation.ReservationRows.Add(reservationRow);
                                _updateLocations(reservationRow);
                            }
                            else
                            {
                                var correspondingReservationRow = Reservation.ReservationRows.First(x => x.Id == reservationRow.Id);

                                // Example: the refresh starts at t=5 s and a scan saved on this
                                // row stamped it at t=7 s, so the server's pallets are not copied
                                // over the newer local list. With a row stamp of t=2 s, or with no
                                // stamp, the server list replaces the local one and the row is
                                // stamped with t=5 s.
                                if (!(LastUpdate != null && correspondingReservationRow.LastUpdate != null && LastUpdate.Value <= correspondingReservationRow.LastUpdate.Value))
                                {
                                    correspondingReservationRow.ReservationRowItem.ReservationRowPalletItems = reservationRow.ReservationRowItem.ReservationRowPalletItems;

                                    correspondingReservationRow.LastUpdate = LastUpdate;
                                }

                                _updateLocations(correspondingReservationRow);
                            }
                        }

                        // Ids held locally but no longer returned by the server.
                        var toRemoveReservationRows = Reservation.ReservationRows.Select(x => x.Id).Where(y => !reservation.ReservationRows.Select(x => x.Id).Contains(y)).ToList();

                        // Iterates a copy because rows are removed from the collection inside the
                        // loop.
                        foreach (var reservationRow in Reservation.ReservationRows.ToList())
                        {
                            if (toRemoveReservationRows.Contains(reservationRow.Id))
                            {
                                // Marks the row's pallet links as deleted in the ERP database
                                // before the row leaves the view.
                                await CleanDeletedReservationRow(reservationRow.Id);
                                Reservation.ReservationRows.Remove(reservationRow);
                            }
                        }
                    }
                    _notifyReadChanges();
                }
            }, CancellationToken.None);

            Application.Current.MainWindow.Dispatcher.Invoke(() => { IsLoading = false; });

        }

        /// <summary>
        /// FirstAsync throws when no reservation has this id. When the flag is set, a single-button
        /// warning is shown and the reservation's rows and pallet links are soft-deleted through
        /// the same context.
        /// </summary>
        public static async Task<bool> IsReservationDeleted(int ReservationId)
        {
            var isReservationDeleted = false;
            using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
            {
                isReservationDeleted = await dbContext.Reservations.Where(x => x.Id == ReservationId).Select(x => x.IsDeleted).FirstAsync();

                if (isReservationDeleted)
                {
                    await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, Resources.WMS_ParseBuffer_Warning, Resources.WMS_TripLoad_DeletedTrip_Label, MessageDialogStyle.Affirmative);

                    await CleanDeletedReservation(ReservationId, dbContext);
                }
            }

            return isReservationDeleted;
        }

        /// <summary>
        /// Soft-deletes every row of the reservation not yet deleted and every pallet link reached
        /// through those rows; SaveChangesAsync is called only when at least one entity was
        /// flagged.
        /// </summary>
        public static async Task CleanDeletedReservation(int reservationId, ErpDatabaseContainer dbContext)
        {
            var ReservationRows = await dbContext.ReservationRows.Where(x => x.ReservationId == reservationId && !x.IsDeleted).ToListAsync();

            if (ReservationRows.Any())
            {
                foreach (var reservationRow in ReservationRows)
                {
                    reservationRow.IsDeleted = true;
                }
            }

            var reservationRowsPallets = await dbContext.ReservationRowPallets.Where(x => x.ReservationRow.ReservationId == reservationId && !x.IsDeleted).ToListAsync();

            if (reservationRowsPallets.Any())
            {
                foreach (var reservationRowPallet in reservationRowsPallets)
                {
                    reservationRowPallet.IsDeleted = true;
                }
            }

            if (ReservationRows.Any() || reservationRowsPallets.Any())
            {
                await dbContext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Acts only when the row itself is flagged as deleted in the database; its active pallet
        /// links are then flagged and saved. A row removed from the view but not flagged leaves its
        /// links unchanged.
        /// </summary>
        public static async Task CleanDeletedReservationRow(int reservationRowId)
        {
            using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
            {
                var reservationRow = dbContext.ReservationRows.Where(x => x.Id == reservationRowId).FirstOrDefault();

                if (reservationRow.IsDeleted)
                {
                    var ReservationRowPallets = await dbContext.ReservationRowPallets.Where(x => x.ReservationRowId == reservationRowId && !x.IsDeleted).ToListAsync();
                    if (ReservationRowPallets.Any())
                    {
                        foreach (var reservationRowPallet in ReservationRowPallets)
                        {
                            reservationRowPallet.IsDeleted = true;
                        }
                    }

                    if (ReservationRowPallets.Any())
                    {
                        await dbContext.SaveChangesAsync();
                    }
                }
            }
        }

        /// <summary>
        /// Summarises where stock for the row's product still lies, skipping pallets already linked
        /// to any row of this reservation. Groups are per deposit location, sorted by distinct
        /// pallet count, largest first. Example: counts 5, 3, 2 give lines "A x 5", "B x 3" and,
        /// through the branch below, "C x 2"; counts 5, 3, 2, 1 give "A x 5", "B x 3" and "... x
        /// 3".
        /// </summary>
        private void _updateLocations(ReservationRowItemWrapper reservationRow)
        {
            int udcNumber = 0;
            // Pallets linked to every row, not just this one, so a pallet scanned for another row
            // is also excluded.
            var matchedPallets = Reservation.ReservationRows.SelectMany(x => x.ReservationRowItem.ReservationRowPalletItems).Select(x => x.PalletId).ToList();
            StringBuilder sb = new StringBuilder();
            decimal quantity = decimal.Zero;

            var availablePallets = _pallets.Where(x => x.Pallet.ProductId == reservationRow.ReservationRowItem.ProductId && !matchedPallets.Contains(x.Pallet.Id)).GroupBy(x => x.Pallet.DepositLocationId).OrderByDescending(x => x.Select(y => y.Pallet.Id).Distinct().Count()).ToList();

            int locationIndex = 1;
            int others = 0;
            foreach (var palletGroup in availablePallets)
            {
                if (locationIndex <= 2)
                {
                    sb.AppendLine($"{palletGroup.First().Pallet.DepositLocation.Code} x {palletGroup.Select(y => y.Pallet.Id).Distinct().Count():F0}");
                }
                else
                {
                    others += palletGroup.Select(x => x.Pallet.Id).Distinct().Count();
                }
                locationIndex++;

                udcNumber += palletGroup.Select(x => x.Pallet.Id).Distinct().Count();
                // A pallet that occurs twice in a group with the same quantity is summed once;
                // DefaultIfEmpty yields 0 for an empty set.
                quantity += palletGroup.Select(x => new { x.Pallet.Id, x.Pallet.Quantity }).Distinct().Select(x => x.Quantity).DefaultIfEmpty().Sum();
            }

            if (others > 0)
            {
                // locationIndex ends at 4 when there were exactly three groups. The third location then gets
                // its own line instead of a "... x n" summary.
                if (locationIndex == 4)
                {
                    // Re-sorting and taking Last picks the group with the fewest distinct pallets,
                    // which with exactly three groups is the one the loop counted into others.
                    sb.AppendLine($"{availablePallets.OrderByDescending(x => x.Select(y => y.Pallet.Id).Distinct().Count()).Last().First().Pallet.DepositLocation.Code} x {availablePallets.OrderByDescending(x => x.Select(y => y.Pallet.Id).Distinct().Count()).Last().Select(y => y.Pallet.Id).Distinct().Count():F0}");
                }
                else
                {
                    sb.AppendLine($"... x {others:F0}");
                }
            }

            // These three values are what the row displays for location, pallet count and stock
            // quantity.
            reservationRow.LocationsString = sb.ToString();
            reservationRow.StockUdcNumber = udcNumber;
            reservationRow.StockQuantity = quantity;
        }

        /// <summary>
        /// Appends whatever _getPallets returns to the cache; _getPallets also removes cached
        /// pallets since deleted in the database.
        /// </summary>
        private async Task _loadPallets(WMSExecutionStrategy strategy, bool shouldAppend = false)
        {
            await strategy.ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    _pallets.AddRange(await _getPallets(dbContext, shouldAppend));
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Builds one query of pallets that can serve the reservation: product on a reservation
        /// row, in the session's deposit, not downloaded or deleted, with no outbound transaction
        /// row, with an unsuspended inbound row whose document date is not in the future, not
        /// linked to an open row of another reservation, and with no pallet entry on a future-dated
        /// transaction. The query stays deferred until it runs per row below.
        /// </summary>
        private async Task<List<AvailableReservationPallet>> _getPallets(ErpDatabaseContainer dbContext, bool shouldAppend = false)
        {
            List<AvailableReservationPallet> result = new List<AvailableReservationPallet>();
            var productIds = Reservation.ReservationRows.Select(y => y.ReservationRowItem.ProductId).ToList();
            var depositId = WMSSessionInfos.DepositId;

            // Only pallets linked to rows that are not closed count as taken by another
            // reservation, so closing rows in SaveData frees their pallets for other reservations.
            var availablePallets = dbContext
                .Pallets
                .Where(x => productIds.Contains(x.ProductId) && !x.HasBeenDownloaded && !x.IsDeleted && x.DepositLocation.DepositId == depositId && x.OutboundProductTransactionRowId == null && x.InboundProductTransactionRow != null && x.InboundProductTransactionRow.ProductTransaction.DocumentDate <= DateTime.Now && !x.InboundProductTransactionRow.IsSuspended)
                .Where(x => !dbContext.ReservationRowPallets.Any(xx => xx.PalletId == x.Id && xx.ReservationRow.ReservationId != this.Reservation.Id && !xx.IsDeleted && !xx.ReservationRow.IsClosed) && !x.ProductTransactionRowPallets.Any(xx => !xx.IsDeleted && xx.ProductTransactionRow.ProductTransaction.DocumentDate > DateTime.Now));

            var loadedPalletIds = new List<int>();

            // When appending, pallets already in the cache are left out so they are not added
            // twice.
            if (shouldAppend)
            {
                loadedPalletIds = _pallets.Select(x => x.Pallet.Id).ToList();

                availablePallets = availablePallets.Where(x => !loadedPalletIds.Contains(x.Id));
            }

            // Either way loadedPalletIds ends up holding the cached ids, which the next query
            // checks for pallets flagged deleted since they were loaded.
            if (!loadedPalletIds.Any())
            {
                loadedPalletIds = _pallets.Select(x => x.Pallet.Id).ToList();
            }

            var deletedPalletIds = await dbContext.Pallets.Where(x => loadedPalletIds.Contains(x.Id) && x.IsDeleted).Select(x => x.Id).ToListAsync();

            // Removes from a copy of the matches because _pallets itself is modified.
            foreach (var pallet in _pallets.Where(x => deletedPalletIds.Contains(x.Pallet.Id)).ToList())
            {
                _pallets.Remove(pallet);
            }

            // Rows sharing a product run the query again but exclude pallets already in result;
            // example: with two rows for the same product, the first returns all its pallets and
            // the second adds none.
            foreach (var ReservationRowGroup in Reservation.ReservationRows.GroupBy(x => x.ReservationRowItem.ProductId))
            {
                foreach (var ReservationRow in ReservationRowGroup.ToList())
                {
                    List<int> loadedPallets = result.Select(ap => ap.Pallet.Id).ToList();

                    // DepositLocation is included because _updateLocations reads the location code
                    // from the cached pallets.
                    var matchedPallets = (await availablePallets.Where(x => x.ProductId == ReservationRow.ReservationRowItem.ProductId).Include("DepositLocation").AsNoTracking().Where(x => !loadedPallets.Contains(x.Id)).ToListAsync()).Select(x => new AvailableReservationPallet { Pallet = x }).ToList();

                    result.AddRange(matchedPallets);
                }
            }

            return result;
        }

        /// <summary>
        /// The scanned pallet is matched against the cache by Sscc, and the cache is extended once
        /// before giving up and returning false. The link goes to the first row of that product
        /// still below its theoretical quantity, otherwise to the row with the smallest total. The
        /// link stores the id and quantity of the pallet passed in.
        /// </summary>
        public async Task<bool> ReadPallet(Pallet pallet)
        {
            HasUserReadAnyPallet = true;

            if (!_pallets.Where(x => x.Pallet.Sscc == pallet.Sscc).Any())
            {
                var strategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
                await _loadPallets(strategy, true);
            }

            if (_pallets.Where(x => x.Pallet.Sscc == pallet.Sscc).Any())
            {
                var matchedPallets = _pallets.Where(x => x.Pallet.Sscc == pallet.Sscc).ToList();
                var firstAvailablePallet = matchedPallets.First();

                var ReservationRows = Reservation.ReservationRows.Where(x => x.ReservationRowItem.ProductId == firstAvailablePallet.Pallet.ProductId).ToList();
                foreach (var ReservationRow in ReservationRows)
                {
                    if (ReservationRow.TotalQuantity < ReservationRow.TheoreticalQuantity)
                    {
                        return await _manageReservationRowPallets(ReservationRow, pallet);
                    }
                }

                return await _manageReservationRowPallets(ReservationRows.OrderBy(x => x.TotalQuantity).First(), pallet);
            }

            return false;
        }

        /// <summary>
        /// Returns true at once when the pallet is already linked to this row, so scanning it again
        /// is harmless. Otherwise the local item is added and the totals refreshed before the
        /// database write, and the row is stamped so the next refresh keeps its local pallet list.
        /// </summary>
        private async Task<bool> _manageReservationRowPallets(ReservationRowItemWrapper ReservationRow, Pallet pallet)
        {
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                string message;
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    var reservationRowPallet = await dbContext.ReservationRowPallets.Where(x => x.ReservationRowId == ReservationRow.Id && x.PalletId == pallet.Id && !x.IsDeleted).FirstOrDefaultAsync();
                    if (reservationRowPallet != null)
                    {
                        return true;
                    }

                    reservationRowPallet = new ReservationRowPallet
                    {
                        ReservationRowId = ReservationRow.Id,
                        PalletId = pallet.Id,
                        Quantity = pallet.Quantity
                    };

                    var wmsReservationRowPalletItem = new WMS_ReservationRowPalletItem
                    {
                        ReservationRowId = ReservationRow.Id,
                        PalletId = pallet.Id,
                        Quantity = pallet.Quantity
                    };

                    ReservationRow.ReservationRowItem.ReservationRowPalletItems.Add(wmsReservationRowPalletItem);

                    _notifyReadChanges();

                    dbContext.ReservationRowPallets.Add(reservationRowPallet);

                    message = null;
                    var saveResult = await Task.Run(() =>
                    {
                        try
                        {
                            // Success means exactly one entity was written.
                            bool result = dbContext.UnsafeSaveChanges() == 1;
                            ReservationRow.LastUpdate = DateTime.Now;

                            return result;
                        }
                        catch (Exception ex)
                        {
                            message = _navigateException(ex);

                            // Only a violation of the duplicate-pallet index produces a message;
                            // any other failure just returns false.
                            if (!message.Contains("IX_ReservationRowPallets_NoDuplicatedPallet"))
                                message = null;

                            return false;
                        }

                    });

                    if (!string.IsNullOrEmpty(message))
                    {
                        Dispatcher.CurrentDispatcher.Invoke(() => { NotificationAlertManager.Send(Resources.WMS_ParseBuffer_PalletAlreadySelected, string.Empty, NotificationType.Error, "WindowArea"); });
                    }

                    return saveResult;
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Walks to the innermost exception, whose message carries the database error text matched
        /// against the index name.
        /// </summary>
        private string _navigateException(Exception e)
        {
            if (e.InnerException != null)
            {
                return _navigateException(e.InnerException);
            }

            return e.Message;
        }

        /// <summary>
        /// Raises change notifications for the computed quantity and pallet properties of each row,
        /// recomputes its location summary from _pallets, and then refreshes the reservation
        /// totals.
        /// </summary>
        private void _notifyReadChanges()
        {
            foreach (var ReservationRow in Reservation.ReservationRows)
            {
                ReservationRow.NotifyPropertyChanged(nameof(ReservationRow.TotalQuantity));
                ReservationRow.NotifyPropertyChanged(nameof(ReservationRow.UdcNumber));
                ReservationRow.NotifyPropertyChanged(nameof(ReservationRow.PalletsPerQuantity));
                ReservationRow.NotifyPropertyChanged(nameof(ReservationRow.HasPerfectPallets));
                ReservationRow.NotifyPropertyChanged(nameof(ReservationRow.HasLessPallets));
                ReservationRow.NotifyPropertyChanged(nameof(ReservationRow.HasMorePallets));

                _updateLocations(ReservationRow);
            }

            Reservation.NotifyPropertyChanged(nameof(ReservationItemWrapper.TotalQuantity));
            Reservation.NotifyPropertyChanged(nameof(ReservationItemWrapper.TotalUdcNumber));
        }

        /// <summary>
        /// Marks every row of the reservation as closed; any of the reservation's rows being saved
        /// makes the result true.
        /// </summary>
        public async Task<bool> SaveData()
        {
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    dbContext.ReservationRows.Where(x => x.ReservationId == Reservation.Id).ToList().ForEach(x => x.IsClosed = true);
                    // The result is true when any row was saved.
                    return await dbContext.SaveChangesAsync() > 0;
                }
            }, CancellationToken.None);
        }

        #endregion

        #region Command methods

        /// <summary>
        /// The command is enabled only when a reservation with at least one row is loaded.
        /// </summary>
        private bool CanConfirmLoading(bool changeState)
        {
            return Reservation != null && Reservation.ReservationRows != null && Reservation.ReservationRows.Any();
        }

        /// <summary>
        /// The timer stopped by _performPreventiveChecks is restarted at the end whether or not the
        /// load was confirmed; when it is, the rows are closed behind an indeterminate progress
        /// dialog and the view is left.
        /// </summary>
        private async void ConfirmLoading(bool changeState)
        {
            if (await _performPreventiveChecks())
            {
                var loader = await DialogManager.ShowProgressAsync(Application.Current.MainWindow as MetroWindow, "", "");
                loader.SetIndeterminate();

                await SaveData();

                await loader.CloseAsync();

                CloseLoadReservation();
            }

            ValidatorTimer?.Start();
        }

        /// <summary>
        /// The timer is stopped so no refresh changes the rows while the dialogs are open. Rows
        /// whose total is below the theoretical quantity are listed with a continue prompt, then a
        /// final confirmation is asked; declining either returns false.
        /// </summary>
        private async Task<bool> _performPreventiveChecks()
        {
            ValidatorTimer?.Stop();

            var unmatchedQuantities = new List<String>();
            foreach (var reservationRow in Reservation.ReservationRows)
            {
                if (reservationRow.TotalQuantity < reservationRow.TheoreticalQuantity)
                {
                    // Each entry ends with a newline, so joining with an empty separator puts one
                    // row per line.
                    unmatchedQuantities.Add(reservationRow.ReservationRowItem.OrderNumber + " - " + reservationRow.ReservationRowItem.Description11 + " \n");
                }
            }

            if (unmatchedQuantities.Any())
            {
                string message = Resources.WMS_ConfirmTrip_TotalQuantity + "\n" + string.Join("", unmatchedQuantities) + "\n" + Resources.Default_Actions_Continue_Button_Text;

                if (!await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, Resources.WMS_ParseBuffer_Warning, message, MessageDialogStyle.AffirmativeAndNegative))
                {
                    ValidatorTimer?.Start();
                    return false;
                }
            }

            if (await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, Resources.WMS_ParseBuffer_Warning, Resources.WMS_ParseBuffer_ConfirmTrip, MessageDialogStyle.AffirmativeAndNegative))
            {
                return true;
            }

            return false;
        }

        private bool CanExitLoading()
        {
            return true;
        }

        /// <summary>
        /// Also called by the refresh when the reservation turns out to be deleted.
        /// </summary>
        private async void ExitLoading()
        {
            CloseLoadReservation();
        }

        /// <summary>
        /// Opens the row detail on the DialogHost named "ReservationLoadDetail", sharing the
        /// reservation and this view model's _getPallets query, and disposes the detail view model
        /// when the dialog closes.
        /// </summary>
        private async Task GetInformations(ReservationRowItemWrapper param)
        {
            var reservationRowDetailViewModel = new ReservationRowDetailViewModel(param, Reservation, _getPallets);
            await DialogHost.Show(
                new ReservationRowDetail() { DataContext = reservationRowDetailViewModel },
                "ReservationLoadDetail",
                (sender, e) =>
                {
                    reservationRowDetailViewModel.Dispose();
                }
            );
        }

        /// <summary>
        /// Appends newly available pallets to the cache, drops deleted ones, and recomputes every
        /// row's summary.
        /// </summary>
        private async Task RefreshInformations()
        {
            var strategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
            await _loadPallets(strategy, true);

            _notifyReadChanges();
        }
        #endregion
    }
}

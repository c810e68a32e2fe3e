/*
 * Runs the screen where a warehouse operator loads pallets onto a trip. It loads the trip from the
 * views database, keeps a cache of pallets that could serve each trip row, links scanned pallets
 * to rows and finally confirms the trip. InitializeViewModel has to run first: it fills Trip, the
 * user's open trip activity and the _pallets cache, and the later steps read all three.
 * ReadPallet, fed by the scanner, chooses a trip row for a pallet, writes the link through
 * _manageTripRowPallets, and then recomputes the row figures through _notifyReadChanges. A
 * validator timer calls _updateTrip to merge in rows changed elsewhere; that timer is stopped
 * during initialization and while the confirmation checks run. ConfirmLoading runs the checks,
 * saves the trip status and can send an auto-document request, and disposing the view model ends
 * or removes the user's trip activity.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using Jalvovik.WMS.UserControls.Sections.Trips;
using Jalvovik.WMS.ViewModel;
using Jalvovik.WMS.ViewModel.Dialogs;
using Jalvovik.WMS.ViewModel.Sections.WarehouseMap;
using ERP.Database;
using ERP.Database.Views;
using ERP.Domain;
using ERP.Domain.Components;
using ERP.Domain.ComboBoxItems;
using ERP.Domain.Extensions;
using ERP.Domain.Helpers;
using ERP.Domain.Utilities.MathExtensions;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MaterialDesignThemes.Wpf;
using Notification.Wpf;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using static ERP.Domain.Helpers.WMSAutoDocHelper;

namespace Jalvovik.WMS.ViewModels.Trips
{
    public class TripLoadViewModel : Jalvovik.WMS.ViewModel.BaseViewModel
    {
        #region private declarations
        private DelegateCommand _confirmLoadingCommand;
        private DelegateCommand _exitLoadingCommand;
        private DelegateCommand _getInformationsCommand;
        private DelegateCommand _refreshInformationsCommand;
        private DelegateCommand _openNotesCommand;
        private DelegateCommand _startTripActivityCommand;
        private DelegateCommand _showDepositLocationsOverEstimatedProductionEndDateCommand;
        private DelegateCommand _createOutboundAndPrintCommand;
        /// <summary>
        /// Cache of pallets that can serve the trip's rows, each entry tagged with the sales or
        /// production order row it was found for. _loadPallets only appends to it, and _getPallets
        /// removes entries whose pallet is now soft-deleted. One physical pallet can appear more
        /// than once when it matches several sales rows, which is why ReadPallet looks at every
        /// entry with the scanned SSCC.
        /// </summary>
        private readonly List<AvailablePallet> _pallets = new();

        public bool _isLoading;
        /// <summary>
        /// The latest pallet-to-row link. It is set when the link is added in memory, before the
        /// database save runs.
        /// </summary>
        private LastReadAction _lastReadAction;
        private TripItemWrapper _trip;
        /// <summary>
        /// The current user's open activity on this trip. Its loading zone decides whether
        /// SetDepositLoadingZone prompts for a zone.
        /// </summary>
        private TripActivity _currentTripActivity;
        /// <summary>
        /// Set when StartTripActivity copied the loading zone from an earlier activity. While it is
        /// true, ManageTripActivity no longer lets the user choose another zone.
        /// </summary>
        private bool _hasInheritedLoadingZone;
        #endregion

        #region properties

        #region commands

        /// <summary>
        /// Created on first get. The command parameter must be the string "True" or "False",
        /// because both delegates pass it to bool.Parse. Execution passes no auto-doc action, so
        /// SaveData moves the trip to the "In Lavorazione" status instead of taking the auto-doc
        /// path.
        /// </summary>
        public DelegateCommand ConfirmLoadingCommand
        {
            get
            {
                if (_confirmLoadingCommand == null)
                {
                    _confirmLoadingCommand = new DelegateCommand(
                        param => ConfirmLoading(bool.Parse((string)param), null),
                        param => CanConfirmLoading(bool.Parse((string)param))
                        );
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
                    _exitLoadingCommand = new DelegateCommand(
                        param => ExitLoading(),
                        param => CanExitLoading()
                        );
                }

                return _exitLoadingCommand;
            }
        }

        /// <summary>
        /// The parameter must be the TripRowItemWrapper of the row whose detail dialog opens.
        /// </summary>
        public DelegateCommand GetInformationsCommand
        {
            get
            {
                if (_getInformationsCommand == null)
                {
                    _getInformationsCommand = new DelegateCommand(
                        param => GetInformations((TripRowItemWrapper)param)
                        );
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
                    _refreshInformationsCommand = new DelegateCommand(
                        param => RefreshInformations()
                        );
                }

                return _refreshInformationsCommand;
            }
        }

        public DelegateCommand OpenNotesCommand
        {
            get
            {
                if (_openNotesCommand == null)
                {
                    _openNotesCommand = new DelegateCommand(
                        param => OpenNotes()
                        );
                }

                return _openNotesCommand;
            }
        }

        public DelegateCommand StartTripActivityCommand
        {
            get
            {
                if (_startTripActivityCommand == null)
                {
                    _startTripActivityCommand = new DelegateCommand(
                        param => ManageTripActivity()
                        );
                }

                return _startTripActivityCommand;
            }
        }

        /// <summary>
        /// The parameter is the row whose location display is toggled. The toggle only happens
        /// while that row is still producing.
        /// </summary>
        public DelegateCommand ShowDepositLocationsOverEstimatedProductionEndDateCommand
        {
            get
            {
                if (_showDepositLocationsOverEstimatedProductionEndDateCommand == null)
                {
                    _showDepositLocationsOverEstimatedProductionEndDateCommand = new DelegateCommand(
                        param => ShowDepositLocationsOverEstimatedProductionEndDateMethod((TripRowItemWrapper)param)
                        );
                }

                return _showDepositLocationsOverEstimatedProductionEndDateCommand;
            }
        }

        /// <summary>
        /// Uses the same enable rule as ConfirmLoadingCommand, so the parameter still has to parse
        /// as a bool. Execution always passes true together with the CreateOutboundAndPrint action,
        /// which sends SaveData down the auto-document path.
        /// </summary>
        public DelegateCommand CreateOutboundAndPrintCommand
        {
            get
            {
                if (_createOutboundAndPrintCommand == null)
                {
                    _createOutboundAndPrintCommand = new DelegateCommand(
                        param => ConfirmLoading(true, WMSAutoDocsActionTypeEnum.CreateOutboundAndPrint),
                        param => CanConfirmLoading(bool.Parse((string)param))
                        );
                }

                return _createOutboundAndPrintCommand;
            }
        }
        #endregion

        /// <summary>
        /// These display flags are read from application settings on every get, so a binding sees
        /// the current value whenever it re-reads the property.
        /// </summary>
        public bool ShowDestinationNameOverHolderName => AppSettings.GetValue<bool>("WMS.WMSTrips.ShowDestinationNameOverHolderName");
        public bool ShowDestinationNameOverHolderNameInTripRows => AppSettings.GetValue<bool>("WMS.WMSTrips.ShowDestinationNameOverHolderNameInTripRows");
        public bool ShowDestinationAndCustomerName => AppSettings.GetValue<bool>("WMS.WMSTrips.ShowDestinationAndCustomerName");
        /// <summary>
        /// True only when auto-docs are active in settings and the loaded trip is marked to create
        /// an outbound automatically. The Trip setter raises this notice because the value depends
        /// on Trip.
        /// </summary>
        public bool IsWMSAutoDocEnabled => AppSettings.GetValue<bool>("WMSAutoDocs.IsActive") && Trip != null && Trip.TripItem.ShouldAutoCreateOutbound;

        public bool IsLoading
        {
            get => _isLoading;
            set { _isLoading = value; NotifyPropertyChanged(nameof(IsLoading)); }
        }
        /// <summary>
        /// ReadPallet sets this on every scan attempt, including rejected ones. It decides whether
        /// EndCurrentActiveTripActivity ends or deletes the activity, and whether
        /// SetDepositLoadingZone asks for a zone.
        /// </summary>
        public bool HasUserReadAnyPallet { get; set; }
        public LastReadAction LastReadAction
        {
            get => _lastReadAction;
            set { _lastReadAction = value; NotifyPropertyChanged(nameof(LastReadAction)); }
        }
        /// <summary>
        /// Replacing the trip re-evaluates both confirm commands, whose CanExecute needs at least
        /// one trip row, and refreshes the auto-doc flag that depends on the trip.
        /// </summary>
        public TripItemWrapper Trip
        {
            get => _trip;
            set
            {
                _trip = value;
                NotifyPropertyChanged(nameof(Trip));
                ConfirmLoadingCommand.RaiseCanExecuteChanged();
                CreateOutboundAndPrintCommand.RaiseCanExecuteChanged();
                NotifyPropertyChanged(nameof(IsWMSAutoDocEnabled));
            }
        }
        /// <summary>
        /// Invoked to close the loading screen after a successful confirmation or exit. Both
        /// constructors assign it.
        /// </summary>
        public Action CloseLoadTrip { get; set; }
        /// <summary>
        /// The moment the latest _updateTrip pass started. A row whose own LastUpdate is later
        /// keeps its local pallet list during that pass.
        /// </summary>
        public DateTime? LastUpdate { get; set; }
        #endregion

        #region constructors
        /// <summary>
        /// Starts InitializeViewModel without awaiting it, so the constructor returns while the
        /// trip is still loading. CloseLoadTrip is assigned after that call has started.
        /// </summary>
        public TripLoadViewModel(int tripId, Action exitLoading) : base(5)
        {
            InitializeViewModel(tripId);
            CloseLoadTrip = exitLoading;
        }

        /// <summary>
        /// Leaves Trip unset. InitializeViewModel has to complete before any command or timer tick
        /// that reads Trip.
        /// </summary>
        public TripLoadViewModel(Action exitLoading) : base(5)
        {
            CloseLoadTrip = exitLoading;
        }
        #endregion

        #region overrides
        /// <summary>
        /// On each validator tick the loaded trip is synchronized with the database through
        /// _updateTrip.
        /// </summary>
        public async override Task OnValidationTickElapsed()
        {
            await _updateTrip();
        }
        #endregion

        #region initialization
        /// <summary>
        /// Order matters here. Trip must be loaded before GetActiveTripActivity, _loadPallets and
        /// StartTripActivity run, because each of them reads Trip.Id or Trip.TripRows. The timer
        /// stays stopped for the whole load so a tick cannot run _updateTrip on a half-built trip,
        /// and it restarts at the end.
        /// </summary>
        public async Task InitializeViewModel(int tripId)
        {
            ValidatorTimer?.Stop();
            Dispatcher.CurrentDispatcher.Invoke(() => { IsLoading = true; });
            var strategy = new WMSExecutionStrategy();
            await strategy.ExecuteAsync(async () => 
            {
                using var dbContext = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString);
                Trip = await TripItemWrapper.GetTrip(dbContext, tripId);
                // Notifies once as soon as the trip arrives, so row figures appear before any
                // pallets are loaded. With the cache still empty, the location strings come out
                // empty at this point.
                _notifyReadChanges();
            });
            CurrentTripActivity = await GetActiveTripActivity(strategy);
            // On a fresh view model the cache is empty, so this first load fetches every matching
            // pallet without excluding any.
            await _loadPallets(strategy, false);
            _notifyReadChanges();

            // Creates a new activity only when GetActiveTripActivity found none open for this user
            // and trip.
            await StartTripActivity();
            Dispatcher.CurrentDispatcher.Invoke(() => { IsLoading = false; });
            ValidatorTimer?.Start();
        }
        #endregion

        /// <summary>
        /// Merges the database copy of the trip into the loaded one instead of replacing it. Bound
        /// wrappers and locally added pallet links therefore survive a refresh.
        /// </summary>
        private async Task _updateTrip()
        {
            // Stamped before the fetch. A row saved by _manageTripRowPallets after this point
            // carries a later LastUpdate and keeps its in-memory pallets in the comparison below.
            LastUpdate = DateTime.Now;
            Application.Current.MainWindow.Dispatcher.Invoke(() => { IsLoading = true; });
            var strategy = new WMSExecutionStrategy();
            await strategy.ExecuteAsync(async () =>
            {
                using var dbContext = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString);
                // Row ids known before this pass. They split the fetched rows into new and
                // existing ones.
                var tripRowIds = Trip.TripRows.Select(z => z.Id).ToList();
                var trip = await TripItemWrapper.GetTrip(dbContext, Trip.Id);
                // A missing trip with a known id means the views no longer return it. A trip that
                // is deleted, or no longer in the status checked by IsTripScheduled, closes the
                // screen. Deletion is checked first, and that check also soft-deletes the trip's
                // rows and links.
                if (trip == null && Trip != null && Trip.Id != 0)
                {
                    if (await IsTripDeleted(Trip.Id))
                    {
                        ExitLoading();
                        return;
                    }
                    if (!await IsTripScheduled(Trip.Id))
                    {
                        ExitLoading();
                        return;
                    }
                }
                if (trip != null)
                {
                    // Only these fields are copied onto the existing wrapper; the other trip
                    // properties keep their loaded values.
                    Trip.CanLoadTrip = trip.CanLoadTrip;
                    Trip.LastCarrierMovementLocation = trip.LastCarrierMovementLocation;
                    Trip.CarrierHasEmptyMovements = trip.CarrierHasEmptyMovements;
                    
                    foreach (var tripRow in trip.TripRows)
                    {
                        // A new row is added, and then the cache is extended for it, because
                        // _getPallets builds its queries from Trip.TripRows and would not
                        // otherwise know the row.
                        if (!tripRowIds.Contains(tripRow.Id))
                        {
                            Trip.TripRows.Add(tripRow);
                            await _loadPallets(strategy, true);
                            _updateTheoreticalUdc(tripRow);
                            _updateLocations(tripRow);
                        }
                        else
                        {
                            var tripRowItem = Trip.TripRows.First(x => x.Id == tripRow.Id);
                            // The fetched pallet list wins when either timestamp is missing or the
                            // row was last saved before this pass started. For example, with the
                            // pass stamped at second 5, a row saved at second 3 takes the fetched
                            // list, while a row saved at second 6 keeps its local list.
                            if (!LastUpdate.HasValue || !tripRowItem.LastUpdate.HasValue || LastUpdate.Value > tripRowItem.LastUpdate.Value)
                            {
                                // The whole pallet list is replaced, so links removed in the
                                // database also disappear locally. The row is then stamped with
                                // this pass's time.
                                tripRowItem.TripRowItem.TripRowPalletItems = tripRow.TripRowItem.TripRowPalletItems;
                                tripRowItem.LastUpdate = LastUpdate;
                            }
                            _updateTheoreticalUdc(tripRowItem);
                            _updateLocations(tripRowItem);
                        }
                    }
                    // Rows held locally but absent from the fetched trip. Their pallet links are
                    // soft-deleted in the database before the wrapper is dropped.
                    var toRemoveTripRows = Trip.TripRows.Select(x => x.Id).Where(y => !trip.TripRows.Select(x => x.Id).Contains(y)).ToList();
                    // Loops over a copy because rows are removed from Trip.TripRows inside the
                    // loop.
                    foreach (var tripRow in Trip.TripRows.ToList())
                    {
                        if (toRemoveTripRows.Contains(tripRow.Id))
                        {
                            await CleanDeletedTripRow(tripRow.Id);
                            Trip.TripRows.Remove(tripRow);
                        }
                    }
                }
                _notifyReadChanges();
            });
            Application.Current.MainWindow.Dispatcher.Invoke(() => { IsLoading = false; });
        }

        /// <summary>
        /// Compares the trip's status with the id of the TripStatus combo item named "Operativo";
        /// if that item is missing, the id used is 0. On a mismatch a warning is shown and the
        /// result is false, which _updateTrip treats as a reason to exit.
        /// </summary>
        public static async Task<bool> IsTripScheduled(int tripId)
        {
            bool isTripScheduled = true;
            using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
            {
                var scheduledStatusId = await dbContext.ComboBoxItems
                    .Where(x => x.Name == "Operativo" && x.ComboBox.Description == "TripStatus" && !x.IsDeleted)
                    .Select(x => x.Id)
                    .FirstOrDefaultAsync();

                var tripStatus = await dbContext.Trips.Where(x => x.Id == tripId).Select(x => x.StatusId).FirstAsync();
                isTripScheduled = tripStatus == scheduledStatusId;
                if (!isTripScheduled)
                {
                    await DialogsManager.PromptYesNoDialog(
                            Application.Current.MainWindow as MetroWindow,
                            Properties.Resources.WMS_ParseBuffer_Warning,
                            Properties.Resources.WMS_TripLoad_TripRemovedFromScheduled_Label
                        );
                }
            }
            return isTripScheduled;
        }

        /// <summary>
        /// Reads the trip's soft-delete flag. When it is set, the user is warned and the trip's
        /// rows and pallet links are soft-deleted through the same context before true is returned.
        /// </summary>
        public static async Task<bool> IsTripDeleted(int tripId)
        {
            bool isTripDeleted = false;
            using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
            {
                isTripDeleted = await dbContext.Trips.Where(x => x.Id == tripId).Select(x => x.IsDeleted).FirstAsync();
                if (isTripDeleted)
                {
                    await DialogsManager.PromptYesNoDialog(
                           Application.Current.MainWindow as MetroWindow,
                           Properties.Resources.WMS_ParseBuffer_Warning,
                           Properties.Resources.WMS_TripLoad_DeletedTrip_Label
                       );
                    await CleanDeletedTrip(tripId, dbContext);
                }
            }
            return isTripDeleted;
        }

        /// <summary>
        /// Soft-deletes the trip's active rows and the active pallet links of all its rows. Links
        /// are found through TripRow.TripId, so links of rows that were already deleted are
        /// included too.
        /// </summary>
        public static async Task CleanDeletedTrip(int tripId, ErpDatabaseContainer dbContext)
        {
            var tripRows = await dbContext.TripRows.Where(x => x.TripId == tripId && !x.IsDeleted).ToListAsync();
            if (tripRows.Any())
            {
                foreach (var tripRow in tripRows)
                {
                    tripRow.IsDeleted = true;
                }
            }
            var tripRowPallets = await dbContext.TripRowPallets.Where(x => x.TripRow.TripId == tripId && !x.IsDeleted).ToListAsync();
            if (tripRowPallets.Any())
            {
                foreach (var tripRowPallet in tripRowPallets)
                {
                    tripRowPallet.IsDeleted = true;
                }
            }
            // Saves only when at least one entity was changed, so an already-clean trip costs no
            // write.
            if (tripRows.Any() || tripRowPallets.Any())
            {
                await dbContext.SaveChangesAsync();
            }
        }

        /// <summary>
        /// Does something only when the row no longer exists or is soft-deleted; an active row
        /// keeps its links. Every still-active link to such a row is soft-deleted in a single save.
        /// </summary>
        public static async Task CleanDeletedTripRow(int tripRowId)
        {
            using var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
            var tripRow = dbContext.TripRows.Where(x => x.Id == tripRowId).FirstOrDefault();
            if (tripRow == null || tripRow.IsDeleted)
            {
                var tripRowPallets = await dbContext.TripRowPallets.Where(x => x.TripRowId == tripRowId && !x.IsDeleted).ToListAsync();
                if (tripRowPallets.Any())
                {
                    foreach(var tripRowPallet in tripRowPallets)
                    {
                        tripRowPallet.IsDeleted = true;
                    }
                }
                if (tripRowPallets.Any())
                {
                    await dbContext.SaveChangesAsync();
                }
            }
        }

        #region pallets
        /// <summary>
        /// Builds the row's location summary and stock totals from cached pallets not yet linked to
        /// any trip row. Pallets are grouped by deposit location, and the groups are ordered by
        /// distinct pallet count, largest first. The first two groups get a line each and the rest
        /// are summed.
        /// </summary>
        private void _updateLocations(TripRowItemWrapper tripRow)
        {
            // Pallet ids already linked to any row of this trip, so a pallet used by one row is
            // not offered again to another.
            var matchedPallets = Trip.TripRows.SelectMany(x => x.TripRowItem.TripRowPalletItems).Select(x => x.PalletId).ToList();
            var locationsString = new StringBuilder();
            var quantityOfUdcs = 0;
            decimal stockQuantity = 0;
            // A row carrying both a sales and a production order row id gets both blocks appended
            // to the same string and added to the same totals.
            if (tripRow.TripRowItem.SalesOrderRowId != null)
            {
                // Cache entries tagged with this row's sales order row and not yet linked, grouped
                // by location.
                var matchingPallets = _pallets.Where(x => x.SalesOrderRowId == tripRow.TripRowItem.SalesOrderRowId && !matchedPallets.Contains(x.Pallet.Id)).GroupBy(x => x.Pallet.DepositLocationId).OrderByDescending(x => x.Select(y => y.Pallet.Id).Distinct().Count());
                var locationIndex = 1;
                var remainingUdcs = 0;
                foreach (var palletGroup in matchingPallets)
                {
                    if (locationIndex <= 2)
                    {
                        // Each line shows the location code and the number of distinct pallets
                        // there.
                        locationsString.AppendLine($"{palletGroup.First().Pallet.DepositLocation.Code} x {palletGroup.Select(y => y.Pallet.Id).Distinct().Count():F0}");
                    }
                    else
                    {
                        remainingUdcs += palletGroup.Select(y => y.Pallet.Id).Distinct().Count();
                    }
                    locationIndex++;
                    quantityOfUdcs += palletGroup.Select(y => y.Pallet.Id).Distinct().Count();
                    // Quantity is summed once per distinct pallet id and quantity pair, because
                    // the same pallet can sit in the cache more than once.
                    stockQuantity += palletGroup.Select(x => new { x.Pallet.Id, x.Pallet.Quantity }).Distinct().Select(x => x.Quantity).DefaultIfEmpty().Sum();
                }
                // For example, groups A with 5, B with 3 and C with 1 pallets give the lines "A x
                // 5", "B x 3" and, since the loop ended with locationIndex 4, "C x 1". Adding a
                // fourth group D with 1 pallet turns the tail into "... x 2".
                if (remainingUdcs > 0)
                {
                    if (locationIndex == 4)
                    {
                        // Exactly three groups: the last group of the descending order is the
                        // third one, so it is named instead of being shown as an ellipsis.
                        locationsString.AppendLine($"{matchingPallets.OrderByDescending(x => x.Select(y => y.Pallet.Id).Distinct().Count()).Last().First().Pallet.DepositLocation.Code} x {matchingPallets.OrderByDescending(x => x.Select(y => y.Pallet.Id).Distinct().Count()).Last().Select(y => y.Pallet.Id).Distinct().Count()}");
                    }
                    else
                    {
                        locationsString.AppendLine($"... x {remainingUdcs:F0}");
                    }
                }
            }
            // The same summary for a production order row, using cache entries tagged with that
            // production order row id.
            if (tripRow.TripRowItem.ProductionOrderRowId != null)
            {
                var matchingPallets = _pallets.Where(x => x.ProductionOrderRowId == tripRow.TripRowItem.ProductionOrderRowId && !matchedPallets.Contains(x.Pallet.Id)).GroupBy(x => x.Pallet.DepositLocationId).OrderByDescending(x => x.Select(y => y.Pallet.Id).Distinct().Count());
                var locationIndex = 1;
                var remainingUdcs = 0;
                foreach (var palletGroup in matchingPallets)
                {
                    if (locationIndex <= 2)
                    {
                        locationsString.AppendLine($"{palletGroup.First().Pallet.DepositLocation.Code} x {palletGroup.Select(y => y.Pallet.Id).Distinct().Count():F0}");
                    }
                    else
                    {
                        remainingUdcs += palletGroup.Select(y => y.Pallet.Id).Distinct().Count();
                    }
                    locationIndex++;
                    quantityOfUdcs += palletGroup.Select(y => y.Pallet.Id).Distinct().Count();
                    stockQuantity += palletGroup.Select(x => new { x.Pallet.Id, x.Pallet.Quantity }).Distinct().Select(x => x.Quantity).DefaultIfEmpty().Sum();
                }
                if (remainingUdcs > 0)
                {
                    if (locationIndex == 4)
                    {
                        locationsString.AppendLine($"{matchingPallets.OrderByDescending(x => x.Select(y => y.Pallet.Id).Distinct().Count()).Last().First().Pallet.DepositLocation.Code} x {matchingPallets.OrderByDescending(x => x.Select(y => y.Pallet.Id).Distinct().Count()).Last().Select(y => y.Pallet.Id).Distinct().Count()}");
                    }
                    else
                    {
                        locationsString.AppendLine($"... x {remainingUdcs:F0}");
                    }
                }
            }
            // Written back to the wrapper, which the row view reads.
            tripRow.LocationsString = locationsString.ToString();
            tripRow.StockUdcNumber = quantityOfUdcs;
            tripRow.StockQuantity = stockQuantity;
        }

        /// <summary>
        /// Runs _getPallets in its own context under the execution strategy and appends the result
        /// to the cache. With shouldAppend false, the query does not exclude pallets that are
        /// already cached.
        /// </summary>
        private async Task _loadPallets(WMSExecutionStrategy strategy, bool shouldAppend = false)
        {
            await strategy.ExecuteAsync(
                    async () =>
                    {
                        using var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
                        _pallets.AddRange(await _getPallets(dbContext, shouldAppend));
                    }
                );
        }

        /// <summary>
        /// Returns candidate pallets for the trip rows, each wrapped in an AvailablePallet tagged
        /// with the sales or production order row it matched. The base query keeps pallets in the
        /// session deposit that are stocked by a non-suspended inbound row dated up to now, have no
        /// outbound row, are not downloaded or deleted, are not linked to an open row of another
        /// trip, and are not tied to a future-dated transaction. As a side effect, cached pallets
        /// that are now soft-deleted are removed from _pallets.
        /// </summary>
        private async Task<List<AvailablePallet>> _getPallets(ErpDatabaseContainer dbContext, bool shouldAppend = false)
        {
            var pallets = new List<AvailablePallet>();

            var depositId = WMSSessionInfos.DepositId;

            // Product ids of all trip rows. Locked sales rows and production rows only accept
            // pallets of these products, apart from the license-specific widening below.
            var productIds = Trip.TripRows.Select(y => y.TripRowItem.ProductId).ToList();
            var loadedPalletIds = new List<int>();
            
            var palletsQueryable = dbContext.Pallets.Where(
                    x => !x.HasBeenDownloaded &&
                    !x.IsDeleted &&
                    x.DepositLocation.DepositId == depositId &&
                    x.OutboundProductTransactionRowId == null &&
                    x.InboundProductTransactionRow != null &&
                    x.InboundProductTransactionRow.ProductTransaction.DocumentDate <= DateTime.Now &&
                    !x.InboundProductTransactionRow.IsSuspended &&
                    !dbContext.TripRowPallets.Where(y => y.PalletId == x.Id && y.TripRow.TripId != Trip.Id && !y.IsDeleted && !y.TripRow.IsClosed).Any() && //les pallets deja charges dans d autres bandeaux
                    !x.ProductTransactionRowPallets.Where(xx => !xx.IsDeleted && xx.ProductTransactionRow.ProductTransaction.DocumentDate > DateTime.Now).Any() //les pallets avec future date
                );

            // In both modes loadedPalletIds ends up holding the cached ids. Append mode sets them
            // here to exclude known pallets from the query, and otherwise the fallback below fills
            // them. Either way, the deleted-pallet check covers the whole cache.
            loadedPalletIds = new();
            if (shouldAppend)
            {
                loadedPalletIds = _pallets.Select(x => x.Pallet.Id).ToList();
                palletsQueryable = palletsQueryable.Where(x => !loadedPalletIds.Contains(x.Id));
            }
            if (!loadedPalletIds.Any())
            {
                loadedPalletIds = _pallets.Select(x => x.Pallet.Id).ToList();
            }

            // Cached pallets that have since been soft-deleted. Their entries are dropped so they
            // are no longer offered or counted.
            var deletedPalletIds = await dbContext.Pallets.Where(x => loadedPalletIds.Contains(x.Id) && x.IsDeleted).Select(x => x.Id).ToListAsync();
            foreach (var pallet in _pallets.Where(x => deletedPalletIds.Contains(x.Pallet.Id)).ToList())
            {
                _pallets.Remove(pallet);
            }

            // Rows are grouped by their sales and production order row pair, but every row inside
            // a group is still processed, so rows sharing an order row each run their own query.
            var tripRowsGroupedByOrderAndProductionOrder = Trip.TripRows.GroupBy(x => new { x.TripRowItem.SalesOrderRowId, x.TripRowItem.ProductionOrderRowId });
            
            foreach (var tripRows in tripRowsGroupedByOrderAndProductionOrder.ToList())
            {
                foreach (var tripRow in tripRows.ToList())
                {
                    if (tripRow.TripRowItem.SalesOrderRowId != null)
                    {
                        // Locked sales row: only pallets of the production order row whose order
                        // id and row number equal the sales order's, limited to trip products.
                        if (tripRow.TripRowItem.IsLocked)
                        {
                            // Ids already gathered in this call, so one locked row does not take
                            // pallets another row just took.
                            var loadedPallets = pallets.Select(ap => ap.Pallet.Id).ToList();
                            var orderPallets = await palletsQueryable
                                .Where(x => productIds.Contains(x.ProductId) && x.ProductionOrderRow != null && x.ProductionOrderRow.ProductionOrderId == tripRow.TripRowItem.OrderId && x.ProductionOrderRow.RowNumber == tripRow.TripRowItem.OrderRowNumber)
                                .Include(x => x.DepositLocation)
                                .AsNoTracking()
                                .Where(x => !loadedPallets.Contains(x.Id))
                                .ToListAsync();
                            pallets.AddRange(orderPallets.Select(x => new AvailablePallet { Pallet = x, SalesOrderRowId = tripRow.TripRowItem.SalesOrderRowId }));
                        }
                        else
                        {
                            // Unlocked sales row: any pallet of the row's product that has no
                            // production order row or whose production order is not locked.
                            // Pallets gathered for other rows are not excluded here, so one pallet
                            // can be tagged for several sales rows.
                            var orderPallets = await palletsQueryable
                                .Where(x => x.ProductionOrderRow == null || (x.ProductionOrderRow != null && !x.ProductionOrderRow.Order.IsLocked))
                                .Where(x => x.ProductId == tripRow.TripRowItem.ProductId)
                                .Include(x => x.DepositLocation)
                                .AsNoTracking()
                                .ToListAsync();
                            pallets.AddRange(orderPallets.Select(x => new AvailablePallet { Pallet = x, SalesOrderRowId = tripRow.TripRowItem.SalesOrderRowId }));
                        }
                    }
                    else
                    {
                        // Production row: pallets of that exact production order row, skipping
                        // those already gathered in this call.
                        var loadedPallets = pallets.Select(ap => ap.Pallet.Id).ToList();
                        var orderPalletsQueryable = palletsQueryable
                            .Where(x => x.ProductionOrderRow != null && x.ProductionOrderRowId == tripRow.TripRowItem.ProductionOrderRowId)
                            .Include(x => x.DepositLocation)
                            .AsNoTracking();
                        // For one company code in the active license, pallets whose product group
                        // material is one of the listed semifinished types are accepted even when
                        // their product is not on the trip.
                        if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "LANDEBEX")
                        {
                            var materials = new List<int>
                            {
                                ProductGroupProductTypes.SemifinishedPieces,
                                ProductGroupProductTypes.SemifinishedPrintedSheets,
                                ProductGroupProductTypes.SemifinishedSheets,
                                ProductGroupProductTypes.PairedSemifinished
                            };
                            orderPalletsQueryable = orderPalletsQueryable.Where(x => materials.Contains(x.Product.ProductGroup.Material.ProductTypeId) || productIds.Contains(x.ProductId));
                        }
                        else
                        {
                            orderPalletsQueryable = orderPalletsQueryable.Where(x => productIds.Contains(x.ProductId));
                        }
                        var orderPallets = await orderPalletsQueryable
                            .Where(x => !loadedPallets.Contains(x.Id))
                            .ToListAsync();
                        pallets.AddRange(orderPallets.Select(x => new AvailablePallet { Pallet = x, ProductionOrderRowId = tripRow.TripRowItem.ProductionOrderRowId }));
                    }
                }
            }
            return pallets;
        }

        /// <summary>
        /// Links a scanned pallet to a trip row. The search tries cached entries with the same SSCC
        /// first, split by sales or production tagging. Next comes a new row from an unused
        /// delivery, then, for one license company code, a copied row for a different product. If
        /// nothing fits, an incompatible-pallet warning is shown and the result is false. True
        /// means a link exists or was written, except in the paths that return a dialog's answer.
        /// </summary>
        public async Task<bool> ReadPallet(Pallet pallet)
        {
            HasUserReadAnyPallet = true;
            var strategy = new WMSExecutionStrategy();
            // On a cache miss the cache is extended first, since the pallet may have become
            // available after the last load.
            if (!_pallets.Where(x => x.Pallet.Sscc == pallet.Sscc).Any())
            {
                await _loadPallets(strategy, true);
            }
            if (_pallets.Where(x => x.Pallet.Sscc == pallet.Sscc).Any())
            {
                // Every entry for this SSCC, possibly one per sales row it was tagged for.
                var availablePallets = _pallets.Where(x => x.Pallet.Sscc == pallet.Sscc).ToList();
                var firstAvailablePallet = availablePallets.First();
                // Several entries, or a sales tag, send the pallet down the sales branch. A single
                // production-tagged entry goes to the production branch.
                if (availablePallets.Count > 1 || firstAvailablePallet.SalesOrderRowId != null)
                {
                    var salesOrderRowIds = availablePallets.Where(x => x.SalesOrderRowId != null).Select(x => x.SalesOrderRowId.Value).ToList();
                    var salesTripRows = Trip.TripRows.Where(x =>
                         x.TripRowItem.SalesOrderRowId != null &&
                         salesOrderRowIds.Contains(x.TripRowItem.SalesOrderRowId.Value) &&
                         x.IsFromCurrentDeposit
                     ).ToList();
                    // No matching sales row in this deposit: the message names the order row and
                    // deposit of a matching row elsewhere, if one exists. The dialog's answer is
                    // returned without linking anything.
                    if (!salesTripRows.Any())
                    {
                        var orderDocumentNumber = string.Empty;
                        var depositName = string.Empty;
                        var unavailableSalesTripRow = Trip.TripRows.Where(x => x.TripRowItem.SalesOrderRowId == salesOrderRowIds.First() && !x.IsFromCurrentDeposit).FirstOrDefault();
                        if (unavailableSalesTripRow != null)
                        {
                            var salesOrderRow = DbContext.SalesOrderRows.Where(x => x.Id == unavailableSalesTripRow.TripRowItem.SalesOrderRowId).Include(x => x.Order).AsNoTracking().First();
                            // The zero-based RowNumber is shown plus one and padded to two digits,
                            // so RowNumber 0 prints as ".01".
                            orderDocumentNumber = salesOrderRow.Order.DocumentNumber + "." + (salesOrderRow.RowNumber + 1).ToString("00");
                            depositName = DbContext.Deposits.Where(x => x.Id == unavailableSalesTripRow.TripRowItem.DepositId).Select(x => x.Description).First();
                        }
                        return await DialogsManager.PromptYesNoDialog(
                            Application.Current.MainWindow as MetroWindow,
                            Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_Warning,
                            string.Format(Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_PalletLoadedInDifferentDeposit, pallet.Sscc, orderDocumentNumber, depositName)
                        );
                    }
                    // First pass: the pallet goes to the first row still short of its theoretical
                    // quantity whose customer is not blocked and whose delivery stays within
                    // tolerance with this pallet added.
                    foreach (var salesTripRow in salesTripRows)
                    {
                        if (salesTripRow.TotalQuantity < salesTripRow.TheoreticalQuantity)
                        {
                            var salesOrderRowId = salesTripRow.TripRowItem.SalesOrderRowId;
                            var isCustomerBlocked = await _isCustomerBlocked(salesOrderRowId.Value);
                            if (!isCustomerBlocked)
                            {
                                var isOutOfTolerance = await _isOutOfTolerance(salesTripRow, pallet.Quantity);
                                if (!isOutOfTolerance)
                                {
                                    return await _manageTripRowPallets(salesTripRow, pallet);
                                }
                            }
                        }
                    }

                    // Fallback when every row is full or was refused: the row with the smallest
                    // loaded quantity. The same block and tolerance checks run, but here they
                    // reject the pallet instead of moving on to another row.
                    var firstSalesOrderRowId = salesTripRows.OrderBy(x => x.TotalQuantity).First().TripRowItem.SalesOrderRowId;
                    if (await _isCustomerBlocked(firstSalesOrderRowId.Value)) return false;
                    if (await _isOutOfTolerance(salesTripRows.OrderBy(x => x.TotalQuantity).First(), pallet.Quantity)) return false;
                    return await _manageTripRowPallets(salesTripRows.OrderBy(x => x.TotalQuantity).First(), pallet);
                }
                else
                {
                    // The production branch matches on the pallet's production order row tag, the
                    // current deposit and the exact product.
                    var tripRows = Trip.TripRows.Where(x => 
                        x.TripRowItem.ProductionOrderRowId == firstAvailablePallet.ProductionOrderRowId && 
                        x.IsFromCurrentDeposit &&
                        x.TripRowItem.ProductId == pallet.ProductId
                    ).ToList();
                    // Warns only when a matching row exists in another deposit. Otherwise
                    // execution falls through to the new-row handling below.
                    if (!tripRows.Any())
                    {
                        var orderDocumentNumber = string.Empty;
                        var depositName = string.Empty;
                        var unavailableProductionTripRow = Trip.TripRows.Where(x => x.TripRowItem.ProductionOrderRowId == firstAvailablePallet.ProductionOrderRowId && !x.IsFromCurrentDeposit && x.TripRowItem.ProductId == pallet.ProductId).FirstOrDefault();
                        if (unavailableProductionTripRow != null)
                        {
                            var productionOrderRow = DbContext.ProductionOrderRows.Where(x => x.Id == unavailableProductionTripRow.TripRowItem.ProductionOrderRowId).Include(x => x.Order).AsNoTracking().First();
                            orderDocumentNumber = productionOrderRow.Order.DocumentNumber + "." + (productionOrderRow.RowNumber + 1).ToString("00");
                            depositName = DbContext.Deposits.Where(x => x.Id == unavailableProductionTripRow.TripRowItem.DepositId).Select(x => x.Description).First();
                            return await DialogsManager.PromptYesNoDialog(
                                Application.Current.MainWindow as MetroWindow,
                                Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_Warning,
                                string.Format(Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_PalletLoadedInDifferentDeposit, pallet.Sscc, orderDocumentNumber, depositName)
                            );
                        }
                    }

                    if (tripRows.Any())
                    {
                        foreach (var tripRow in tripRows)
                        {
                            // For production rows, customer blocks are checked only when the
                            // Trips.CustomerBlocksMustStop setting is on, and only for rows that
                            // also carry a sales order row.
                            if (tripRow.TotalQuantity < tripRow.TheoreticalQuantity)
                            {
                                if (AppSettings.GetValue<bool>("Trips.CustomerBlocksMustStop"))
                                {
                                    var salesOrderRowId = tripRow.TripRowItem.SalesOrderRowId;
                                    if (salesOrderRowId != null)
                                    {
                                        var isCustomerBlocked = await _isCustomerBlocked(salesOrderRowId.Value);
                                        if (isCustomerBlocked) continue;
                                    }
                                }
                                return await _manageTripRowPallets(tripRow, pallet);
                            }
                        }
                        // As in the sales branch, when every row is full the pallet goes to the
                        // row with the smallest loaded quantity.
                        if (AppSettings.GetValue<bool>("Trips.CustomerBlocksMustStop"))
                        {
                            var firstSalesOrderRowId = tripRows.OrderBy(x => x.TotalQuantity).First().TripRowItem.SalesOrderRowId;
                            if (firstSalesOrderRowId != null)
                            {
                                if (await _isCustomerBlocked(firstSalesOrderRowId.Value)) return false;
                            }
                        }
                        return await _manageTripRowPallets(tripRows.OrderBy(x => x.TotalQuantity).First(), pallet);
                    }
                }
            }
            // Reached when no cached row took the pallet.
            using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
            {
                // A delivery id means the trip may gain a new row for this pallet, but the user
                // has to confirm before the row is created.
                var tripRowDelivery = await _newTripRowDelivery(strategy, dbContext, pallet);
                if (tripRowDelivery != null)
                {
                    if (
                        await DialogsManager.PromptYesNoDialog(
                            Application.Current.MainWindow as MetroWindow, 
                            Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_Warning, 
                            Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_NoTripRowsFoundAddTripRow,
                            MessageDialogStyle.AffirmativeAndNegative
                        )
                    )
                    {
                        // The new row is created in the session deposit. It is then read back from
                        // the views database so the wrapper has the same shape as the loaded rows.
                        var tripRow = await _createNewTripRowFromDelivery(strategy, dbContext, tripRowDelivery.Value, WMSSessionInfos.DepositId);
                        using (var viewsDbContext = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString))
                        {
                            var newTripRowItem = await viewsDbContext.WMS_TripRowsEditableList.FirstAsync(x => x.Id == tripRow.Id);
                            Trip.TripRows.Add(new TripRowItemWrapper(newTripRowItem));
                        }
                        // Reads the pallet again against the extended trip. True is returned
                        // whatever that second read returns.
                        await ReadPallet(pallet);
                        return true;
                    }
                    else
                        return false;
                }
                else if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "LANDEBEX")
                {
                    // Copies an existing row for the pallet's product. After the copy is added,
                    // the pallet is read again.
                    if (await _manageDifferentProductRow(strategy, dbContext, pallet))
                    {
                        await ReadPallet(pallet);
                        return true;
                    }
                }
            }
            // Nothing could take the pallet.
            await DialogsManager.PromptYesNoDialog(
                Application.Current.MainWindow as MetroWindow,
                Properties.Resources.WMS_ParseBuffer_Warning,
                Properties.Resources.WMS_ParseBuffer_IncompatiblePallet
            );
            return false;
        }

        /// <summary>
        /// Looks up the customer of the sales order row. A manual block, or a block id equal to
        /// either the blocked or the shipping-block combo item id from settings, shows the
        /// blocked-customer dialog and returns its answer. Any other customer gives false.
        /// </summary>
        private async Task<bool> _isCustomerBlocked(int salesOrderRowId)
        {
            var customer = DbContext.SalesOrderRows.Where(x => x.Id == salesOrderRowId).Select(x => x.Order.Customer).FirstOrDefault();
            if (customer.IsBlockIdManual)
            {
                return await DialogsManager.PromptYesNoDialog(
                    Application.Current.MainWindow as MetroWindow,
                    Properties.Resources.WMS_ParseBuffer_Warning,
                    Properties.Resources.WMS_ParseBuffer_BlockedCustomer
                );
            }
            else if (
                !customer.BlockId.IsNullOrZero() &&
                ((customer.BlockId == AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.CustomerBlocks:Blocked")) ||
                 (customer.BlockId == AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.CustomerBlocks:ShippingsBlock")))
            )
            {
                return await DialogsManager.PromptYesNoDialog(
                    Application.Current.MainWindow as MetroWindow,
                    Properties.Resources.WMS_ParseBuffer_Warning,
                    Properties.Resources.WMS_ParseBuffer_BlockedCustomer
                );
            }
            return false;
        }

        /// <summary>
        /// Checks whether linking this pallet pushes the delivery out of tolerance. The quantity
        /// handed to GetTripRowScheduledToSend is the row's loaded quantity plus the pallet, so 900
        /// loaded and a 200 pallet check 1100. When a warning applies, the user is asked whether to
        /// continue: yes returns false and no returns true. Deliveries that cannot be checked
        /// return false.
        /// </summary>
        private async Task<bool> _isOutOfTolerance(TripRowItemWrapper salesTripRow, decimal currentPalletQuantity)
        {
            if (await ToleranceHelper.CanCheckDelivery(salesTripRow.TripRowItem.DeliveryId, DbContext))
            {
                var sent = await ToleranceHelper.GetTripRowScheduledToSend(salesTripRow.TripRowItem.Id, salesTripRow.TripRowItem.DeliveryId, salesTripRow.TotalQuantity + currentPalletQuantity, DbContext);
                if (await ToleranceHelper.HasDeliveryToleranceWarning(salesTripRow.TripRowItem.DeliveryId, sent, DbContext))
                {
                    // A positive TolerancePercentage selects the over-tolerance text, and anything
                    // else selects the under-tolerance text.
                    var toleranceInformation = await ToleranceHelper.GetDeliveryToleranceWarning(salesTripRow.TripRowItem.DeliveryId, sent, DbContext);
                    return 
                        !await DialogsManager.PromptYesNoDialog(
                            Application.Current.MainWindow as MetroWindow,
                            Properties.Resources.WMS_ParseBuffer_Warning + " (" + Jalvovik.WMS.Properties.Resources.WMS_Buffer_CurrenRead_Bro_Reason_Order + " " + salesTripRow.TripRowItem.OrderFullName + ")",
                            (toleranceInformation.TolerancePercentage > 0 ? Properties.Resources.WMS_ParseBuffer_OverToleranceWarning : Properties.Resources.WMS_ParseBuffer_UnderToleranceWarning) + "\r\n" + Jalvovik.WMS.Properties.Resources.Default_Actions_Continue_Button_Text,
                            MessageDialogStyle.AffirmativeAndNegative
                        );
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the same check as _isOutOfTolerance but without adding a pallet and with the
        /// list-version flag. It returns one line naming the order and the over or under warning,
        /// or an empty string, for _performPreventiveChecks to join.
        /// </summary>
        private async Task<string> _getOutOfToleranceWarning(TripRowItemWrapper salesTripRow)
        {
            if (await ToleranceHelper.CanCheckDelivery(salesTripRow.TripRowItem.DeliveryId, DbContext))
            {
                var sent = await ToleranceHelper.GetTripRowScheduledToSend(salesTripRow.TripRowItem.Id, salesTripRow.TripRowItem.DeliveryId, salesTripRow.TotalQuantity, DbContext);
                if (await ToleranceHelper.HasDeliveryToleranceWarning(salesTripRow.TripRowItem.DeliveryId, sent, DbContext, isOutOfToleranceListVersion:true))
                {
                    var toleranceInformation = await ToleranceHelper.GetDeliveryToleranceWarning(salesTripRow.TripRowItem.DeliveryId, sent, DbContext);
                    return
                        "(" + salesTripRow.TripRowItem.OrderFullName + ") " +
                        (toleranceInformation.TolerancePercentage > 0 ? Properties.Resources.WMS_ParseBuffer_OverToleranceWarning : Properties.Resources.WMS_ParseBuffer_UnderToleranceWarning) + "." + "\r\n";
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Writes the pallet-to-row link. An active link that already exists counts as success with
        /// no change. Otherwise the in-memory item is added and the figures are refreshed before
        /// the save, so the screen updates at once. The save runs off the UI thread and succeeds
        /// only when exactly one row is written.
        /// </summary>
        private async Task<bool> _manageTripRowPallets(TripRowItemWrapper tripRow, Pallet pallet)
        {
            return await new WMSExecutionStrategy()
                .ExecuteAsync(
                    async () =>
                    {
                        using var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
                        // Looked up first so a repeated scan of a pallet already on this row
                        // returns true without writing.
                        var currentTripRowPallet =
                            await dbContext.TripRowPallets.Where(x => x.TripRowId == tripRow.Id && x.PalletId == pallet.Id && !x.IsDeleted).FirstOrDefaultAsync();
                        if (currentTripRowPallet != null)
                            return true;
                        var newTripRowPallet = new TripRowPallet() { TripRowId = tripRow.Id, PalletId = pallet.Id, Quantity = pallet.Quantity };
                        var newTripRowPalletItem = new TripRowPalletItem() { TripRowId = tripRow.Id, PalletId = pallet.Id, Quantity = pallet.Quantity };
                        tripRow.TripRowItem.TripRowPalletItems.Add(newTripRowPalletItem);
                        _updateLastReadAction(pallet, tripRow);
                        _notifyReadChanges();

                        dbContext.TripRowPallets.Add(newTripRowPallet);
                        string message = null;
                        bool result = await Task.Run(
                            () => 
                        {
                            try
                            {
                                // Exactly one inserted TripRowPallet counts as saved. The
                                // LastUpdate stamp lets _updateTrip keep this local list during a
                                // pass that started earlier.
                                var hasSaved = dbContext.UnsafeSaveChanges() == 1;
                                tripRow.LastUpdate = DateTime.Now;
                                return hasSaved;
                            }
                            catch(Exception ex)
                            {
                                // The failed link is detached so the location save below does not
                                // try to insert it again.
                                dbContext.Entry(newTripRowPallet).State = EntityState.Detached;
                                message = _navigateException(ex);
                                // Only the duplicate-pallet index violation, detected in the
                                // innermost exception message, keeps a message and raises the
                                // already-selected notification. Any other failure just returns
                                // false.
                                if (!message.Contains("IX_TripRowPallets_NoDuplicatedPallet"))
                                {
                                    message = null;
                                }
                                return false;
                            }
                        });
                        if (!string.IsNullOrEmpty(message))
                        {
                            Dispatcher.CurrentDispatcher.Invoke(() =>
                            {
                                ERP.Domain.Components.NotificationAlert.NotificationAlertManager.Send(Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_PalletAlreadySelected, string.Empty, NotificationType.Error, "WindowArea");
                            });
                        }
                        // A pallet location for the trip row is created and saved in a second
                        // call, after the link save and whatever its outcome. The user id is 0
                        // when nobody is logged in.
                        pallet.CreatePalletLocation(pallet.DepositLocationId, WMSSessionInfos.UserModel?.Entity?.Id ?? 0, tripRow.Id, dbContext);
                        await dbContext.SaveChangesAsync();
                        return result;
                    }
                );
        }

        private void _updateLastReadAction(Pallet pallet, TripRowItemWrapper tripRowItemWrapper)
        {
            LastReadAction = new LastReadAction()
            {
                Pallet = pallet,
                TripRow = tripRowItemWrapper
            };
        }

        /// <summary>
        /// Returns the message of the innermost exception in the chain.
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
        /// Raises change notices for each row's loaded figures and recomputes its location summary
        /// and theoretical UDC number. It then notifies the trip totals.
        /// </summary>
        private void _notifyReadChanges()
        {
            foreach (var tripRow in Trip.TripRows)
            {
                tripRow.NotifyPropertyChanged(nameof(TripRowItemWrapper.TotalQuantity));
                tripRow.NotifyPropertyChanged(nameof(TripRowItemWrapper.UdcNumber));
                tripRow.NotifyPropertyChanged(nameof(TripRowItemWrapper.PalletsPerQuantity));
                tripRow.NotifyPropertyChanged(nameof(TripRowItemWrapper.HasPerfectPallets));
                tripRow.NotifyPropertyChanged(nameof(TripRowItemWrapper.HasLessPallets));
                tripRow.NotifyPropertyChanged(nameof(TripRowItemWrapper.HasMorePallets));
                _updateLocations(tripRow);
                _updateTheoreticalUdc(tripRow);
            }
            // The activity duration is recomputed from the clock on every read, so it also needs a
            // notice here to move on screen.
            Trip.NotifyPropertyChanged(nameof(TripItemWrapper.TotalTheoreticalUdcNumber));
            Trip.NotifyPropertyChanged(nameof(TripItemWrapper.TotalUdcNumber));
            Trip.NotifyPropertyChanged(nameof(TripItemWrapper.TotalQuantity));
            if (CurrentTripActivity != null)
            {
                NotifyPropertyChanged(nameof(CurrentTripActivityDuration));
            }
        }

        /// <summary>
        /// Estimates how many pallets a row will need and stores the estimate in
        /// ScheduledUdcNumber. It runs only when WMS.ShouldRecalculateTheoreticalUdcs is set, and
        /// only for rows from the current deposit.
        /// </summary>
        private void _updateTheoreticalUdc(TripRowItemWrapper tripRowItemWrapper)
        {
            if (!AppSettings.GetValue<bool>("WMS.ShouldRecalculateTheoreticalUdcs"))
                return;
            if (tripRowItemWrapper.IsFromCurrentDeposit)
            {
                // Pallets linked to any row of the trip are not candidates.
                var usedPalletsIds = Trip.TripItem.TripRowItems.SelectMany(x => x.TripRowPalletItems).Select(x => x.PalletId).ToList();
                var scheduledUdcNumber = tripRowItemWrapper.TripRowItem.TripRowPalletItems.Count;
                // The quantity still missing. At or below zero, the estimate is just the number of
                // pallets already linked.
                var remainingQuantity = tripRowItemWrapper.TripRowItem.ShippingQuantity - tripRowItemWrapper.TotalQuantity;
                if (remainingQuantity <= 0)
                {
                    tripRowItemWrapper.TripRowItem.ScheduledUdcNumber = scheduledUdcNumber;
                    tripRowItemWrapper.NotifyPropertyChanged(nameof(TripRowItemWrapper.TheoreticalUdcNumber));
                    return;
                }
                List<Pallet> availablePallets = null;
                if (tripRowItemWrapper.TripRowItem.SalesOrderRowId != null)
                {
                    availablePallets = _pallets
                        .Where(x =>
                            x.SalesOrderRowId == tripRowItemWrapper.TripRowItem.SalesOrderRowId &&
                            !usedPalletsIds.Contains(x.Pallet.Id)
                        )
                        .Select(x => x.Pallet)
                        .ToList();
                }
                if (tripRowItemWrapper.TripRowItem.ProductionOrderRowId != null)
                {
                    availablePallets = _pallets
                        .Where(x =>
                            x.ProductionOrderRowId == tripRowItemWrapper.TripRowItem.ProductionOrderRowId &&
                            !usedPalletsIds.Contains(x.Pallet.Id)
                        )
                        .Select(x => x.Pallet)
                        .ToList();
                }
                if (availablePallets.Any())
                {
                    // A row that must ship all pallets counts every unlinked candidate.
                    if (tripRowItemWrapper.TripRowItem.MustShipAllPallets)
                    {
                        tripRowItemWrapper.TripRowItem.ScheduledUdcNumber = availablePallets.Count();
                        tripRowItemWrapper.NotifyPropertyChanged(nameof(TripRowItemWrapper.TheoreticalUdcNumber));
                        return;
                    }
                    // Greedy fill, largest first: each pallet that fits the remaining quantity is
                    // taken. For example, with 700 missing, 2 pallets linked and candidates of
                    // 500, 400 and 150: 500 fits (200 left, count 3), 400 does not fit, and 150
                    // fits (50 left, count 4).
                    foreach (var pallet in availablePallets.OrderByDescending(x => x.Quantity).ToList())
                    {
                        if (pallet.Quantity <= remainingQuantity)
                        {
                            availablePallets.Remove(pallet);
                            scheduledUdcNumber++;
                            remainingQuantity -= pallet.Quantity;
                            if (remainingQuantity == 0)
                                break;
                        }
                    }
                    // Any quantity still uncovered counts as one more pallet, so the example above
                    // ends at 5.
                    if (remainingQuantity > 0)
                        scheduledUdcNumber++;
                    tripRowItemWrapper.TripRowItem.ScheduledUdcNumber = scheduledUdcNumber;
                }
                else
                {
                    // With no candidates, a row with no links keeps its current estimate.
                    // Otherwise one extra pallet is assumed for the missing quantity.
                    if (scheduledUdcNumber == 0)
                        return;
                    tripRowItemWrapper.TripRowItem.ScheduledUdcNumber = scheduledUdcNumber + 1;
                }
                tripRowItemWrapper.NotifyPropertyChanged(nameof(TripRowItemWrapper.TheoreticalUdcNumber));
            }
        }
        #endregion

        /// <summary>
        /// Sets the trip status in one save and returns true only when exactly one entity was
        /// written. With an auto-doc action and auto-docs available, empty rows are checked first
        /// and the status becomes the "Chiuso" item. Without an action, it becomes "In
        /// Lavorazione". With an action but auto-docs unavailable, nothing changes and the result
        /// is false.
        /// </summary>
        public async Task<bool> SaveData(bool hasAutoDocAction)
        {
            return await new WMSExecutionStrategy()
            .ExecuteAsync(
                async () =>
                {
                    using var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
                    var trip = dbContext.Trips.First(x => x.Id == Trip.Id);
                    if (hasAutoDocAction)
                    {
                        if (WMSAutoDocHelper.IsWMSAutoDocAvailable)
                        {
                            if (!await _checkEmptyRows(dbContext))
                            {
                                return false;
                            }
                            // If the named status item is missing, the status id is set to 0.
                            trip.StatusId = dbContext.ComboBoxItems.Where(x => x.Name == "Chiuso" && x.ComboBox.Description == "TripStatus" && !x.IsDeleted).Select(x => x.Id).FirstOrDefault();
                        }
                    }
                    else
                    {
                        trip.StatusId = dbContext.ComboBoxItems.Where(x => x.Name == "In Lavorazione" && x.ComboBox.Description == "TripStatus" && !x.IsDeleted).Select(x => x.Id).FirstOrDefault();
                    }
                    return await dbContext.SaveChangesAsync() == 1;
                }
            );
        }

        /// <summary>
        /// Lists rows with no linked pallet and asks whether to continue. Declining returns false
        /// and saves nothing. Accepting soft-deletes those rows in the database and returns true.
        /// With no empty rows it returns true straight away.
        /// </summary>
        private async Task<bool> _checkEmptyRows(ErpDatabaseContainer dbContext)
        {
            string errorString = string.Empty;
            var voidItems = Trip.TripRows.Where(x => !x.TripRowItem.TripRowPalletItems.Any()).ToList();
            if (voidItems != null && voidItems.Any())
            {
                errorString = Properties.Resources.ResourceManager.GetString("Entities.TripRow.Properties.NoPalletsAlert.Label") + ": \n";
                foreach (var row in Trip.TripRows.Where(x => !x.TripRowItem.TripRowPalletItems.Any()))
                {
                    errorString += $"{row.TripRowItem.Sequence}) {row.TripRowItem.OrderFullName} - {row.TripRowItem.ProductDescription1} \n";
                }

                if (!string.IsNullOrWhiteSpace(errorString))
                {
                    if (!await DialogsManager.PromptYesNoDialog(
                        Application.Current.MainWindow as MetroWindow,
                        Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_Warning,
                        errorString + "\n" + Jalvovik.WMS.Properties.Resources.Default_Actions_Continue_Button_Text,
                        MessageDialogStyle.AffirmativeAndNegative
                    ))
                    {
                        return false;
                    }
                    // Rows are soft-deleted in the database only; their wrappers stay in
                    // Trip.TripRows until a later _updateTrip pass drops them.
                    var ids = voidItems.Select(x => x.Id).ToList();
                    foreach (var tripRow in dbContext.TripRows.Where(x => !x.IsDeleted && ids.Contains(x.Id)).ToList())
                    {
                        tripRow.IsDeleted = true;
                    }
                    await dbContext.SaveChangesAsync();
                }
            }
            return true;
        }

        /// <summary>
        /// Looks for a delivery that could become a new trip row for the pallet, and returns the
        /// first such delivery id or null. It applies only when the trip allows adding rows from
        /// WMS.
        /// </summary>
        private async Task<int?> _newTripRowDelivery(WMSExecutionStrategy strategy, ErpDatabaseContainer dbContext, Pallet pallet)
        {
            return await strategy.ExecuteAsync<int?>(
                    async () => 
                    {
                        if (!Trip.TripItem.CanAddRowsFromWMS)
                            return null;

                        var destinationIds = Trip.TripRows.Where(x => x.TripRowItem.SalesOrderRowId != null).Select(x => x.TripRowItem.DestinationId).ToList();
                        // The sales order row is matched to the pallet's production order row by
                        // equal order id and equal row number.
                        var palletSalesOrderRow = await dbContext.SalesOrderRows.Where(x => x.SalesOrderId == pallet.ProductionOrderRow.ProductionOrderId && x.RowNumber == pallet.ProductionOrderRow.RowNumber && !x.IsDeleted).Include(x => x.Deliveries.Select(y => y.ProductTransactionRows)).FirstOrDefaultAsync();
                        if (palletSalesOrderRow != null)
                        {
                            // A candidate delivery goes to a destination already on the trip, and
                            // all of its transaction rows are deleted; a delivery with no
                            // transaction rows passes too.
                            var potentialDeliveries = palletSalesOrderRow.Deliveries.Where(x => !x.IsDeleted && destinationIds.Contains(x.DestinationId) && x.ProductTransactionRows.All(productTransactionRow => productTransactionRow.IsDeleted)).ToList();
                            foreach (var delivery in potentialDeliveries)
                            {
                                // A delivery already used by any active trip row is skipped.
                                if (!await dbContext.TripRows.AnyAsync(tripRow => !tripRow.IsDeleted && tripRow.DeliveryId == delivery.Id))
                                {
                                    return delivery.Id;
                                }
                            }
                        }
                        return null;
                    }
                );
        }

        /// <summary>
        /// Builds the row with TripsHelper inside the strategy, then adds and saves it in the
        /// caller's context so the returned entity carries its new id.
        /// </summary>
        private async Task<TripRow> _createNewTripRowFromDelivery(WMSExecutionStrategy strategy, ErpDatabaseContainer dbContext, int deliveryId, int depositId)
        {
            var tripRow = await strategy.ExecuteAsync(
                    async () =>
                    {
                       return await ERP.Domain.Helpers.TripsHelper.CreateTripRowFromDelivery(dbContext, Trip.Id, deliveryId, depositId);
                    }
                );
            // The row is saved in the context passed in by ReadPallet.
            dbContext.TripRows.Add(tripRow);
            await dbContext.SaveChangesAsync();
            return tripRow;
        }

        /// <summary>
        /// Finds the trip row for the pallet's production order row, or failing that for the
        /// matching sales order row; if neither exists it returns false. After the user confirms,
        /// the row and its delivery are copied untracked, both ids are cleared so they insert as
        /// new, the delivery gets the pallet's product, and the copy is saved. The new row joins
        /// the trip only if it is not already there, and the cache is extended for it.
        /// </summary>
        private async Task<bool> _manageDifferentProductRow(WMSExecutionStrategy strategy, ErpDatabaseContainer dbContext, Pallet pallet)
        {
            var palletProduct = dbContext.Products.First(x => x.Id == pallet.ProductId);

            var tripRowItemWrapper = Trip.TripRows.Where(x => x.TripRowItem.ProductionOrderRowId != null && x.TripRowItem.ProductionOrderRowId == pallet.ProductionOrderRowId).FirstOrDefault();
            if (tripRowItemWrapper == null)
            {
                var palletSalesOrderRow = await dbContext.SalesOrderRows.Where(x => x.SalesOrderId == pallet.ProductionOrderRow.ProductionOrderId && x.RowNumber == pallet.ProductionOrderRow.RowNumber && !x.IsDeleted).FirstOrDefaultAsync();
                if (palletSalesOrderRow != null)
                {
                    tripRowItemWrapper = Trip.TripRows.Where(x => x.TripRowItem.SalesOrderRowId != null && x.TripRowItem.SalesOrderRowId == palletSalesOrderRow.Id).FirstOrDefault();
                }
            }
            
            if (tripRowItemWrapper == null) return false;

            if (
                await DialogsManager.PromptYesNoDialog(
                    Application.Current.MainWindow as MetroWindow,
                    Properties.Resources.WMS_ParseBuffer_Warning,
                    Properties.Resources.WMS_ParseBuffer_NoTripRowsFoundAddTripRow,
                    MessageDialogStyle.AffirmativeAndNegative
                )
            )
            {
                // Loaded untracked so that clearing the ids and adding the entity inserts a copy
                // rather than updating the original.
                var tripRow = dbContext.TripRows.Where(x => x.Id == tripRowItemWrapper.TripRowItem.Id).AsNoTracking().First();
                tripRow.Id = 0;
                var delivery = dbContext.Deliveries.Where(x => x.Id == tripRow.DeliveryId).AsNoTracking().First();
                delivery.Id = 0;
                delivery.ProductId = pallet.ProductId;
                tripRow.DeliveryId = 0;
                tripRow.Delivery = delivery;
                dbContext.TripRows.Add(tripRow);
                if (await dbContext.SaveChangesAsync() != -1)
                {
                    // A copy whose id is already in the trip is not added a second time, and the
                    // method then returns false.
                    if (!Trip.TripRows.ToList().Any(x => x.TripRowItem.Id == tripRow.Id))
                    {
                        using var viewsDbContext = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString);
                        var newTripRowItem = await viewsDbContext.WMS_TripRowsEditableList.FirstAsync(x => x.Id == tripRow.Id);
                        Trip.TripRows.Add(new TripRowItemWrapper(newTripRowItem));
                        await _loadPallets(strategy, true);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Enabled only when a trip with at least one row is loaded.
        /// </summary>
        private bool CanConfirmLoading(bool changeState)
        {
            return Trip != null &&
                    Trip.TripRows != null &&
                    Trip.TripRows.Any();
        }

        /// <summary>
        /// async void because a command calls it. Exceptions are not observed by the caller. The
        /// validator timer is restarted on every path, because _performPreventiveChecks stops it.
        /// </summary>
        private async void ConfirmLoading(bool changeState, WMSAutoDocsActionTypeEnum? wmsAutoDocsActionType)
        {
            // The checks can show several dialogs and ask for a loading zone; when they return
            // false, nothing is saved.
            var canConfirm = await _performPreventiveChecks();
            if (canConfirm)
            {
                // An indeterminate progress dialog covers the save and the optional request, and
                // it is closed on both exit paths.
                var loader = await DialogManager.ShowProgressAsync(Application.Current.MainWindow as MetroWindow, string.Empty, string.Empty);
                loader.SetIndeterminate();
                // An auto-doc confirmation whose trip status was not saved (empty rows kept, or a
                // failed save) sends no request and leaves the trip open.
                if (!await SaveData(wmsAutoDocsActionType != null) && wmsAutoDocsActionType != null)
                {
                    await loader.CloseAsync();
                    ValidatorTimer?.Start();
                    return;
                }
                if (wmsAutoDocsActionType != null)
                {
                    // The request uses the session deposit, and user id 1 when nobody is logged
                    // in. For a confirmation without an action, the SaveData result does not stop
                    // the close below.
                    await WMSAutoDocHelper.SendRequest(Trip.TripItem.Id, wmsAutoDocsActionType.Value, WMSSessionInfos.DepositId, WMSSessionInfos.UserModel?.Entity?.Id ?? 1);
                }
                await loader.CloseAsync();
                CloseLoadTrip.Invoke();
            }
            ValidatorTimer?.Start();
        }

        /// <summary>
        /// Runs the confirmation gates in order and returns false at the first one the user stops.
        /// The gates are a hard stop for must-ship-all rows, an optional warning for rows under
        /// their theoretical quantity, the confirmation itself, a tolerance warning, and finally
        /// the loading-zone step. The row loops look only at current-deposit sales rows.
        /// </summary>
        private async Task<bool> _performPreventiveChecks()
        {
            ValidatorTimer?.Stop();
            var confirmationTextParts = new List<string>();
            if (Trip.TripRows.Where(x => x.TripRowItem.MustShipAllPallets).Any())
            {
                foreach (var item in Trip.TripRows.Where(x => x.TripRowItem.SalesOrderRowId != null && x.IsFromCurrentDeposit && x.TripRowItem.MustShipAllPallets))
                {
                    // A must-ship-all row passes only when its linked pallets equal the cache
                    // entries tagged with its sales order row. For example, 3 links against 4
                    // entries lists the row and blocks confirmation, with only an acknowledgement
                    // dialog.
                    if (
                            item.TripRowItem.TripRowPalletItems.Count !=
                            _pallets.Where(x => x.SalesOrderRowId == item.TripRowItem.SalesOrderRowId).Count()
                       )
                    {
                        confirmationTextParts.Add(item.TripRowItem.OrderFullName + " - " + item.TripRowItem.ProductDescription1 + " \n");
                    }
                }
                if (confirmationTextParts.Any())
                {
                    var lastStringPart = Properties.Resources.WMS_ConfirmTrip_MustShipAllPallets + "\n" + string.Concat(confirmationTextParts);
                    await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_Warning, lastStringPart);
                    ValidatorTimer?.Start();
                    return false;
                }
            }
            // The list is empty when this point is reached, because a non-empty list above has
            // already returned.
            foreach (var item in Trip.TripRows.Where(x => x.TripRowItem.SalesOrderRowId != null && x.IsFromCurrentDeposit))
            {
                if (item.TotalQuantity < item.TheoreticalQuantity)
                {
                    confirmationTextParts.Add(item.TripRowItem.OrderFullName + " - " + item.TripRowItem.ProductDescription1 + " \n");
                }
            }
            if (confirmationTextParts.Any())
            {
                var lastStringPart = Properties.Resources.WMS_ConfirmTrip_TotalQuantity + "\n" + string.Concat(confirmationTextParts) + "\n" + Jalvovik.WMS.Properties.Resources.Default_Actions_Continue_Button_Text;
                if (
                    !await DialogsManager.PromptYesNoDialog(
                        Application.Current.MainWindow as MetroWindow,
                        Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_Warning,
                        lastStringPart,
                        MessageDialogStyle.AffirmativeAndNegative
                   )
                 )
                {
                    ValidatorTimer?.Start();
                    return false;
                }
            }
            // The main confirmation. A no returns false without restarting the timer;
            // ConfirmLoading restarts it.
            if (
                await DialogsManager.PromptYesNoDialog(
                    Application.Current.MainWindow as MetroWindow,
                    Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_Warning,
                    Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_ConfirmTrip,
                    MessageDialogStyle.AffirmativeAndNegative
                )
            )
            {
                var tolerancePart = string.Empty;
                foreach (var salesTripRow in Trip.TripRows.Where(x => x.TripRowItem.SalesOrderRowId != null && x.IsFromCurrentDeposit).ToList())
                {
                    // Each row adds its own line, so one dialog shows every order out of
                    // tolerance.
                    tolerancePart += await _getOutOfToleranceWarning(salesTripRow);
                }
                if (!string.IsNullOrEmpty(tolerancePart))
                {
                    if (
                        !await DialogsManager.PromptYesNoDialog(
                            Application.Current.MainWindow as MetroWindow,
                            Jalvovik.WMS.Properties.Resources.WMS_ParseBuffer_Warning,
                            tolerancePart + "Continuare?",
                            MessageDialogStyle.AffirmativeAndNegative
                        )
                    )
                    {
                        ValidatorTimer?.Start();
                        return false;
                    }
                }
                // The loading-zone step can still stop confirmation if the user cancels the zone
                // choice.
                return await SetDepositLoadingZone();
            }
            return false;
        }

        private bool CanExitLoading()
        {
            return true;
        }
        /// <summary>
        /// Leaving requires the loading-zone step to succeed. Without an open activity,
        /// SetDepositLoadingZone returns false and the screen stays open.
        /// </summary>
        private async void ExitLoading()
        {
            var canSetDepositLoadingZone = await SetDepositLoadingZone();
            if (canSetDepositLoadingZone)
            {
                CloseLoadTrip.Invoke();
            }
        }

        /// <summary>
        /// Opens the row detail in the TripLoadDetail dialog host and hands it _getPallets, so it
        /// can query candidates with the same rules. The detail view model is disposed when the
        /// dialog closes.
        /// </summary>
        private async Task GetInformations(TripRowItemWrapper param)
        {
            var tripRowDetailViewModel = new TripRowDetailViewModel(param, Trip, _getPallets);
            await DialogHost.Show(
                new TripRowDetail() { DataContext = tripRowDetailViewModel},
                "TripLoadDetail",
                (sender, e) =>
                {
                    tripRowDetailViewModel.Dispose();
                }
            );
        }

        /// <summary>
        /// Manual refresh: appends pallets that have become available and recomputes every row.
        /// </summary>
        private async Task RefreshInformations()
        {
            var strategy = new WMSExecutionStrategy();
            await _loadPallets(strategy, true);
            _notifyReadChanges();
        }

        private async Task OpenNotes()
        {
            await DialogHost.Show(
                new TripNotes()
                {
                    DataContext = Trip
                },
                "TripLoadDetail"
            );
        }

        /// <summary>
        /// The setter runs on the current thread's dispatcher and re-evaluates
        /// StartTripActivityCommand together with the property notice.
        /// </summary>
        public TripActivity CurrentTripActivity
        {
            get => _currentTripActivity;
            set
            {
                Dispatcher.CurrentDispatcher.Invoke(() =>
                {
                    _currentTripActivity = value;
                    StartTripActivityCommand.RaiseCanExecuteChanged();
                    NotifyPropertyChanged(nameof(CurrentTripActivity));
                });
            }
        }

        /// <summary>
        /// Elapsed time since the activity started, recomputed on each read. It is null when there
        /// is no activity.
        /// </summary>
        public TimeSpan? CurrentTripActivityDuration
        {
            get
            {
                if (CurrentTripActivity != null)
                {
                    return DateTime.Now - CurrentTripActivity.StartedAt;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns false when there is no open activity. Otherwise it asks for a zone only when the
        /// activity has none and a pallet was read, or when shouldOverride is set, and in every
        /// other case returns true without prompting. Cancelling the choice gives false, and a
        /// deposit with no zones gives true without saving.
        /// </summary>
        public async Task<bool> SetDepositLoadingZone(bool shouldOverride = false)
        {
            return
                CurrentTripActivity != null &&
                (
                    !((CurrentTripActivity.DepositLoadingZoneId == null && HasUserReadAnyPallet) || shouldOverride) ||
                    await new WMSExecutionStrategy()
                        .ExecuteAsync(
                            async () =>
                            {
                                using var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
                                var selectionResult = await SelectDepositLoadingZone(dbContext);
                                if (selectionResult.Success)
                                {
                                    // A chosen zone is stored on the activity row. The local
                                    // activity is updated only when exactly one entity was saved.
                                    if (selectionResult.DepositLoadingZone == null) return true;
                                    dbContext.TripActivities.Where(x => x.Id == CurrentTripActivity.Id).FirstOrDefault().DepositLoadingZoneId = selectionResult.DepositLoadingZone.Id;
                                    var result = await dbContext.SaveChangesAsync();
                                    if (result == 1)
                                    {
                                        CurrentTripActivity.DepositLoadingZoneId = selectionResult.DepositLoadingZone.Id;
                                        CurrentTripActivity.DepositLoadingZone = selectionResult.DepositLoadingZone;

                                        NotifyPropertyChanged(nameof(CurrentTripActivity));
                                    }
                                    return result == 1;
                                }
                                return false;
                            }
                        )
                );
        }

        /// <summary>
        /// The open activity is one that is started, not ended and not deleted, for this trip and
        /// the logged-in user, loaded with its zone. The result is null when there is none.
        /// </summary>
        public async Task<TripActivity> GetActiveTripActivity(WMSExecutionStrategy strategy)
        {
            return await strategy
                .ExecuteAsync(async () =>
                 {
                     using var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
                     return await dbContext.TripActivities
                     .Where(x => 
                        x.TripId == Trip.Id &&
                        x.UserId == WMSSessionInfos.UserModel.Entity.Id &&
                        x.EndedAt == null && !x.IsDeleted && x.StartedAt != null
                     )
                     .Include(x => x.DepositLoadingZone)
                     .FirstOrDefaultAsync();
                 });
        }

        /// <summary>
        /// Behind the start button: starts an activity when none exists, and otherwise reopens the
        /// zone choice unless the zone was inherited.
        /// </summary>
        public async Task ManageTripActivity()
        {
            if (CurrentTripActivity == null)
            {
                await StartTripActivity();
            }
            else if (!_hasInheritedLoadingZone)
            {
                await SetDepositLoadingZone(shouldOverride:true);
            }
        }

        /// <summary>
        /// Success is false only when the deposit has zones and the dialog returned nothing or an
        /// entry with Id -1. A deposit without zones succeeds with no zone.
        /// </summary>
        public async Task<(bool Success, DepositLoadingZone DepositLoadingZone)> SelectDepositLoadingZone(ErpDatabaseContainer dbContext)
        {
            if (await dbContext.DepositLoadingZones.Where(x => !x.IsDeleted && x.DepositId == WMSSessionInfos.DepositId).AnyAsync())
            {
                var result = await DialogsManager.PromptDepositLoadingZoneSelectionDialog(WMSSessionInfos.DepositId, Application.Current.MainWindow as MetroWindow);
                if (result == null || result.Id == -1)
                    return (false, null);
                return (true, result);
            }
            return (true, null);
        }

        /// <summary>
        /// Does nothing while an activity is open. A new activity inherits the zone of the trip's
        /// latest activity, by highest id, that has a zone in the session deposit, so a later
        /// activity on the same trip keeps that zone.
        /// </summary>
        private async Task StartTripActivity()
        {
            if (CurrentTripActivity != null) return;
            var newItemStrategy = new WMSExecutionStrategy();
            var tripActivity = new TripActivity
            {
                TripId = Trip.Id,
                UserId = WMSSessionInfos.UserModel.Entity.Id,
                StartedAt = DateTime.Now
            };
            await newItemStrategy.ExecuteAsync(async () =>
            {
                using var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
                var lastTripActivity = await dbContext.TripActivities
                    .Where(x => x.TripId == Trip.Id && x.DepositLoadingZoneId != null && x.DepositLoadingZone.DepositId == WMSSessionInfos.DepositId &&!x.IsDeleted )
                    .Include(x => x.DepositLoadingZone)
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefaultAsync();
                if (lastTripActivity != null)
                {
                    tripActivity.DepositLoadingZoneId = lastTripActivity.DepositLoadingZoneId;
                }

                dbContext.TripActivities.Add(tripActivity);
                // Local state, including the inherited flag that locks the zone, is set only after
                // the insert saved exactly one row.
                if (await dbContext.SaveChangesAsync() == 1)
                {
                    CurrentTripActivity = tripActivity;
                    if (lastTripActivity != null)
                    {
                        _hasInheritedLoadingZone = true;
                        CurrentTripActivity.DepositLoadingZone = lastTripActivity.DepositLoadingZone;
                    }
                }
            });
        }

        /// <summary>
        /// Ends the activity if a pallet was read during this view model's life, and deletes it
        /// otherwise, so visits without scans leave no activity behind.
        /// </summary>
        private void EndCurrentActiveTripActivity()
        {
            if (CurrentTripActivity != null)
            {
                new WMSExecutionStrategy().Execute(() =>
                {
                    using var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString);
                    var tripActivity = dbContext.TripActivities.Where(x => x.Id == CurrentTripActivity.Id).FirstOrDefault();
                    if (HasUserReadAnyPallet)
                    {
                        tripActivity.EndedAt = DateTime.Now;
                    }
                    else
                    {
                        // Removed rather than ended, because no pallet was read.
                        dbContext.TripActivities.Remove(tripActivity);
                    }
                    return dbContext.SaveChanges() == 1;
                }
               );
            }
        }

        /// <summary>
        /// The toggle applies only to rows that are still producing; a null row is ignored.
        /// </summary>
        public void ShowDepositLocationsOverEstimatedProductionEndDateMethod(TripRowItemWrapper param)
        {
            if (param != null && param.IsStillProducing)
            {
                param.ShowDepositLocationsOverEstimatedProductionEndDate = !param.ShowDepositLocationsOverEstimatedProductionEndDate;
            }
        }

        private bool disposedValue = false;
        /// <summary>
        /// Base disposal runs first. The activity is closed once, and only on explicit disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposedValue)
            {
                if (disposing)
                {
                    EndCurrentActiveTripActivity();
                }
                disposedValue = true;
            }
        }
    }
}

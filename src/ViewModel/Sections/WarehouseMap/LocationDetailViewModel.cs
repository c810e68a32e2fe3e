/*
 * Shows the contents of one warehouse location, found by its code, and keeps that view current by
 * reloading it on each validation tick. The tick picks a loader by the session's WMS type:
 * roll-paper sessions group the location's pallets by paper type and height, and all other
 * sessions group them by production order row. Each loader reads the database through a retrying
 * strategy and sets MaxQuantity along the way. It then merges the fresh groups into the bound
 * collection in place, so existing group objects survive between ticks. A shared cancellation
 * source cancels an unfinished load when the next one starts, and IsLoading and the quantity
 * properties are raised on the main window's dispatcher. Commands toggle a selected order, copy an
 * SSCC to the clipboard and pass the location code to the AddToBuffer callback.
 */
using Jalvovik.WMS.Interfaces;
using ERP.Database;
using ERP.Domain;
using ERP.Domain.Components;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;


namespace Jalvovik.WMS.ViewModel.Sections.WarehouseMap
{
    /// <summary>
    /// LocationCode can be set after construction; each load queries by its value at that moment,
    /// while the merge matches groups only by order number or paper type code.
    /// </summary>
    public class LocationDetailViewModel : BaseViewModel
    {
        #region Command - Move To Order
        DelegateCommand _manageLocationOrderCommand;
        public DelegateCommand ManageLocationOrderCommand
        {
            get
            {
                if (_manageLocationOrderCommand == null)
                {
                    // Built on first read and reused afterwards; the parameter must be a
                    // LocationOrderItem or null, because the cast throws for any other type.
                    _manageLocationOrderCommand = new DelegateCommand(param => ManageLocationOrder((LocationOrderItem)param));
                }
                return _manageLocationOrderCommand;
            }
        }

        /// <summary>
        /// Gives 0 while no order is selected and 1 once one is, derived from
        /// SelectedLocationOrderItem on each read.
        /// </summary>
        public int TransitionIndex
        {
            get => SelectedLocationOrderItem == null ? 0 : 1;
        }
        public LocationOrderItem SelectedLocationOrderItem { get; set; }
        /// <summary>
        /// Toggles the selection: with nothing selected, param becomes selected; with an item
        /// already selected, the selection is cleared whatever param is. TransitionIndex is raised
        /// together with the selection because it is computed from it.
        /// </summary>
        void ManageLocationOrder(LocationOrderItem param)
        {
            if (SelectedLocationOrderItem == null)
            {
                SelectedLocationOrderItem = param;
                NotifyPropertyChanged(nameof(SelectedLocationOrderItem));
                NotifyPropertyChanged(nameof(TransitionIndex));
                return;
            }

            SelectedLocationOrderItem = null;
            NotifyPropertyChanged(nameof(SelectedLocationOrderItem));
            NotifyPropertyChanged(nameof(TransitionIndex));
        }
        #endregion Command - Move To Order

        #region Command - Copy
        DelegateCommand _copyToClipboardCommand;
        public DelegateCommand CopyToClipboardCommand
        {
            get
            {
                if (_copyToClipboardCommand == null)
                {
                    // The parameter is cast to string, so the binding must pass the SSCC text.
                    _copyToClipboardCommand = new DelegateCommand(param => CopyToClipboard((string)param));
                }
                return _copyToClipboardCommand;
            }
        }
        private void CopyToClipboard(string sscc)
        {
            // The copy flag keeps the data on the clipboard after the application exits, and the
            // call retries up to 10 times, 100 ms apart, while the clipboard is busy.
            System.Windows.Forms.Clipboard.SetDataObject(sscc, true, 10, 100);
        }
        #endregion Command - Copy

        string _locationCode;
        public string LocationCode
        {
            get => _locationCode;
            set
            {
                _locationCode = value;
                NotifyPropertyChanged(nameof(LocationCode));
            }
        }

        int _maxQuantity;
        public int MaxQuantity
        {
            get => _maxQuantity;
            set
            {
                _maxQuantity = value;
                NotifyPropertyChanged(nameof(MaxQuantity));
            }
        }
        /// <summary>
        /// Counts the pallets of the order groups and of the paper groups. DefaultIfEmpty makes the
        /// total 0 when there are no groups. For example, groups holding 3 and 5 pallets give 8.
        /// </summary>
        public int CurrentQuantity => LocationOrders.Select(x => x.Pallets.Count).Concat(LocationPapers.Select(x => x.Pallets.Count)).DefaultIfEmpty().Sum();

        /// <summary>
        /// Reads the application setting on every access rather than caching it.
        /// </summary>
        public bool ShowChangeDepositLocationButton => AppSettings.GetValue<bool>("WMS.ShowChangeDepositLocationButtonInLocationDetails");

        #region Command - Move
        DelegateCommand _moveCommand;
        public DelegateCommand MoveCommand
        {
            get
            {
                if (_moveCommand == null)
                {
                    _moveCommand = new DelegateCommand(param => Move());
                }
                return _moveCommand;
            }
        }
        /// <summary>
        /// Passes the current LocationCode to the callback given at construction, so AddToBuffer
        /// must be set before the command runs.
        /// </summary>
        async Task Move()
        {
            await AddToBuffer(LocationCode);
        }
        #endregion Command - Move

        /// <summary>
        /// Source of the token for the current load. The getter creates a new source whenever the
        /// field is null, so a loader can cancel, dispose and null it, then read the property again
        /// to get a fresh one.
        /// </summary>
        CancellationTokenSource _cancellationTokenSource;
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
            set
            {
                _cancellationTokenSource = value;
            }
        }
        /// <summary>
        /// None means no load is in progress. A loader sets this to the live token after its start
        /// delay and back to None only when the merge finishes. A failed load leaves it set, so the
        /// next call also replaces the source.
        /// </summary>
        CancellationToken _currentCancellationToken = CancellationToken.None;
        bool _isLoading;
        public bool IsLoading
        {
            get => _isLoading;
            set
            {
                _isLoading = value;
                NotifyPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// Created lazily and never replaced, so a bound view keeps the same instance; the loaders
        /// change it only through Remove and Add.
        /// </summary>
        ObservableCollection<LocationOrderItem> _locationOrders;
        public ObservableCollection<LocationOrderItem> LocationOrders
        {
            get
            {
                if (_locationOrders == null)
                {
                    _locationOrders = new ObservableCollection<LocationOrderItem>();
                }
                return _locationOrders;
            }
        }

        /// <summary>
        /// Uses the same lazy, never-replaced pattern as LocationOrders, and only PaperRoll
        /// sessions fill it.
        /// </summary>
        ObservableCollection<LocationPaperItem> _locationPapers;
        public ObservableCollection<LocationPaperItem> LocationPapers
        {
            get
            {
                if (_locationPapers == null)
                {
                    _locationPapers = new ObservableCollection<LocationPaperItem>();
                }
                return _locationPapers;
            }
        }

        /// <summary>
        /// Receives a location code; the caller supplies what moving to the buffer does.
        /// </summary>
        public Func<string, Task> AddToBuffer { get; set; }

        /// <summary>
        /// Sets the code and callback before PerformFirstTick, so anything that call starts already
        /// sees them.
        /// </summary>
        public LocationDetailViewModel(string code, Func<string, Task> addToBuffer) : base(10)
        {
            LocationCode = code;
            AddToBuffer = addToBuffer;
            PerformFirstTick();
        }

        /// <summary>
        /// PaperRoll sessions load paper groups and every other WMSType loads order groups, so a
        /// session fills only one of the two collections.
        /// </summary>
        public async override Task OnValidationTickElapsed()
        {
            switch (WMSSessionInfos.WMSType)
            {
                case WMSType.PaperRoll:
                    await LoadLocationPapers();
                    break;
                default:
                    await LoadLocationOrders();
                    break;
            }

            return;
        }

        public async Task LoadLocationOrders()
        {
            // A token other than None means an earlier load has not finished, so its source is
            // cancelled and disposed. Setting the property to null makes the next read create a
            // new source.
            if (_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                CancellationTokenSource = null;
            }

            if (Application.Current.MainWindow != null)
            {
                // Invoke with Send priority runs the setter on the UI thread ahead of queued work
                // and waits for it. With no main window, IsLoading is left unchanged.
                Application.Current.MainWindow.Dispatcher.Invoke(() => IsLoading = true,System.Windows.Threading.DispatcherPriority.Send);
            }

            await Task.Delay(200);
            // The token is read after the 200 ms pause, from whichever source the property holds
            // at that moment.
            _currentCancellationToken = CancellationTokenSource.Token;

            try
            {
                // An exception from the fetch or the merge goes to the catch below, which clears
                // IsLoading.
                var locationOrderItems = await _loadLocationOrders(_currentCancellationToken);

                // Removes groups whose order number is missing from the fresh result; ToList
                // copies the matches so the collection is not changed while it is being
                // enumerated.
                foreach (var locationOrderItem in LocationOrders.Where(x => !locationOrderItems.Select(y => y.OrderNumber).Contains(x.OrderNumber)).ToList())
                {
                    LocationOrders.Remove(locationOrderItem);
                }

                // Fresh groups are visited largest first. A group already shown keeps its object
                // and position and only has its pallets reconciled by SSCC. A new group is
                // appended, so only newly added groups follow the descending order. For example,
                // shown pallets S1,S2 and fresh pallets S2,S3 leave S2,S3.
                foreach (var locationOrderItem in locationOrderItems.OrderByDescending(x => x.Pallets.Count))
                {
                    if (LocationOrders.Select(x => x.OrderNumber).Contains(locationOrderItem.OrderNumber))
                    {
                        var orderItem = LocationOrders.First(x => x.OrderNumber == locationOrderItem.OrderNumber);

                        foreach (var pallet in orderItem.Pallets.Where(x => !locationOrderItem.Pallets.Select(y => y.Sscc).Contains(x.Sscc)).ToList())
                        {
                            orderItem.Pallets.Remove(pallet);
                        }

                        foreach (var pallet in locationOrderItem.Pallets)
                        {
                            if (!orderItem.Pallets.Select(x => x.Sscc).Contains(pallet.Sscc))
                            {
                                orderItem.Pallets.Add(pallet);
                            }
                        }

                        // Raised after each group because CurrentQuantity is computed from the
                        // collections and MaxQuantity was set during the fetch.
                        if (Application.Current.MainWindow != null)
                        {
                            Application.Current.MainWindow.Dispatcher.Invoke(() =>
                            {
                                NotifyPropertyChanged(nameof(MaxQuantity));
                                NotifyPropertyChanged(nameof(CurrentQuantity));
                            },System.Windows.Threading.DispatcherPriority.Send);
                        }
                    }
                    else
                    {
                        // "introduco" un delay per dare la possibilità alla lista di ordini di poter scrollare
                        await Task.Delay(1);
                        LocationOrders.Add(locationOrderItem);

                        if (Application.Current.MainWindow != null)
                        {
                            Application.Current.MainWindow.Dispatcher.Invoke(() =>
                            {
                                NotifyPropertyChanged(nameof(MaxQuantity));
                                NotifyPropertyChanged(nameof(CurrentQuantity));
                            },System.Windows.Threading.DispatcherPriority.Normal );
                        }
                    }
                }

                // Reached only when the merge completes; marking no load in progress keeps the
                // next call from cancelling.
                _currentCancellationToken = CancellationToken.None;

                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        NotifyPropertyChanged(nameof(LocationOrders));
                    },System.Windows.Threading.DispatcherPriority.Send);
                }
            }
            catch (Exception ex)
            {
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Dispatcher.Invoke(() => IsLoading = false,System.Windows.Threading.DispatcherPriority.Send);
                }
            }
        }

        async Task<List<LocationOrderItem>> _loadLocationOrders(CancellationToken cancellationToken)
        {
            // Each attempt opens its own context. The strategy gets at most 10 retries with delays
            // up to 10 seconds, and the same token goes to the strategy and to every query.
            return await new WMSExecutionStrategy(maxRetryCount: 10, maxDelay: TimeSpan.FromSeconds(10.0)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    var pallets = await dbContext.WMS_GetLocationPalletsAsync(WMSSessionInfos.DepositId, LocationCode, cancellationToken);

                    // MaxQuantity comes from the first pallet row when the location holds pallets,
                    // otherwise from the location's PalletCapacity. FirstAsync throws when no
                    // location has that code in the session's deposit.
                    if (pallets.Any())
                    {
                        MaxQuantity = pallets.First().MaxPalletNumber;
                    }
                    else
                    {
                        MaxQuantity = await dbContext.DepositLocations.Where(y => y.Code == LocationCode).Where(y => y.DepositId == WMSSessionInfos.DepositId)
                            .Select(x => x.PalletCapacity).FirstAsync(cancellationToken);
                    }

                    // Rows are grouped by production order row. The label joins the document
                    // number and a two-digit row number, so document 1234 row 5 gives "1234.05".
                    // Customer and product fields come from the group's first row.
                    return pallets
                        .GroupBy(x => x.ProductionOrderRowId)
                        .ToList()
                        .Select(x => new LocationOrderItem(
                            $"{x.First().DocumentNumber}.{x.First().RowNumber:00}",
                            x.First().CustomerCode,
                            x.First().CustomerName1,
                            x.First().ProductCode,
                            x.First().ProductDescription,
                            x.Select(y => new Pallet()
                            {
                                Sscc = y.Sscc,
                                ExternalReference = y.ExternalReference,
                                Quantity = y.Quantity,
                                Sequence = y.Sequence,
                                ProductionDateTime = y.ProductionDateTime
                            }).ToList()
                            )).ToList();
                }

            }, cancellationToken);
        }

        public async Task LoadLocationPapers()
        {
            // Uses the same cancellation, delay and merge steps as LoadLocationOrders, applied to
            // LocationPapers and keyed by PaperTypeCode.
            if (_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                CancellationTokenSource = null;
            }

            if (Application.Current.MainWindow != null)
            {
                Application.Current.MainWindow.Dispatcher.Invoke(() => IsLoading = true,System.Windows.Threading.DispatcherPriority.Send);
            }

            await Task.Delay(200);
            _currentCancellationToken = CancellationTokenSource.Token;

            try
            {
                var locationPaperItems = await _loadLocationPapers(_currentCancellationToken);

                foreach (var locationPaperItem in LocationPapers.Where(x => !locationPaperItems.Select(y => y.PaperTypeCode).Contains(x.PaperTypeCode)).ToList())
                {
                    LocationPapers.Remove(locationPaperItem);
                }

                // Groups with a matching PaperTypeCode keep their object and have their pallets
                // reconciled by SSCC; unmatched groups are appended, largest first.
                foreach (var locationPaperItem in locationPaperItems.OrderByDescending(x => x.Pallets.Count))
                {
                    if (LocationPapers.Select(x => x.PaperTypeCode).Contains(locationPaperItem.PaperTypeCode))
                    {
                        var paperItem = LocationPapers.First(x => x.PaperTypeCode == locationPaperItem.PaperTypeCode);

                        foreach (var pallet in paperItem.Pallets.Where(x => !locationPaperItem.Pallets.Select(y => y.Sscc).Contains(x.Sscc)).ToList())
                        {
                            paperItem.Pallets.Remove(pallet);
                        }

                        foreach (var pallet in locationPaperItem.Pallets)
                        {
                            if (!paperItem.Pallets.Select(x => x.Sscc).Contains(pallet.Sscc))
                            {
                                paperItem.Pallets.Add(pallet);
                            }
                        }

                        if (Application.Current.MainWindow != null)
                        {
                            Application.Current.MainWindow.Dispatcher.Invoke(() =>
                            {
                                NotifyPropertyChanged(nameof(MaxQuantity));
                                NotifyPropertyChanged(nameof(CurrentQuantity));
                            },System.Windows.Threading.DispatcherPriority.Send);
                        }
                    }
                    else
                    {
                        // "introduco" un delay per dare la possibilità alla lista di papers di poter scrollare
                        await Task.Delay(1);
                        LocationPapers.Add(locationPaperItem);

                        if (Application.Current.MainWindow != null)
                        {
                            Application.Current.MainWindow.Dispatcher.Invoke(() =>
                            {
                                NotifyPropertyChanged(nameof(MaxQuantity));
                                NotifyPropertyChanged(nameof(CurrentQuantity));
                            },System.Windows.Threading.DispatcherPriority.Normal);
                        }
                    }
                }

                // Reset only after a complete merge, as in the order loader.
                _currentCancellationToken = CancellationToken.None;

                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Dispatcher.Invoke(() =>
                    {
                        IsLoading = false;
                        NotifyPropertyChanged(nameof(LocationOrders));
                    },System.Windows.Threading.DispatcherPriority.Send);
                }
            }
            catch (Exception ex)
            {
                if (Application.Current.MainWindow != null)
                {
                    Application.Current.MainWindow.Dispatcher.Invoke(() => IsLoading = false,System.Windows.Threading.DispatcherPriority.Send);
                }
            }
        }

        async Task<List<LocationPaperItem>> _loadLocationPapers(CancellationToken cancellationToken)
        {
            return await new WMSExecutionStrategy(maxRetryCount: 10, maxDelay: TimeSpan.FromSeconds(10.0)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    // Unlike the order loader, capacity always comes from the location record and
                    // deleted locations are skipped. FirstAsync throws when no location matches.
                    MaxQuantity = await dbContext.DepositLocations
                        .Where(y => y.Code == LocationCode && !y.IsDeleted)
                        .Where(y => y.DepositId == WMSSessionInfos.DepositId)
                        .Select(x => x.PalletCapacity).FirstAsync(cancellationToken);
                    // Only pallets that are not deleted and not yet downloaded are counted. Each
                    // pallet's paper type is the first non-deleted range entry for its product.
                    // Pallets are grouped by paper type and product height. A type coded ABC with
                    // height 1500 is labelled "ABC - 1,500", with the group separator following
                    // the current culture; with no live range entry the label is " - 1,500".
                    return (await dbContext.Pallets
                        .Where(y => y.DepositLocation.Code == LocationCode)
                        .Where(y => y.DepositLocation.DepositId == WMSSessionInfos.DepositId)
                        .Where(y => !y.IsDeleted && !y.HasBeenDownloaded)
                        .Where(y => y.Product.ProductGroup.Material.ProductTypeIdComboBoxItem.Name == "Carta in Bobina")
                        .Select(x => new
                        {
                            PaperType = dbContext.PaperTypeProductRanges.FirstOrDefault(y => y.ProductId == x.ProductId && !y.IsDeleted)
                            .PaperType,
                            Height = x.Product.Dimension1,
                            Pallet = x
                        })
                        .GroupBy(x => new { x.PaperType, x.Height })
                        .ToListAsync(cancellationToken))
                        .Select(x => new LocationPaperItem(
                            $"{x.First().PaperType?.Code} - {x.First().Height:N0}",
                            x.Select(y => y.Pallet).ToList()
                            )).ToList();
                }

            }, cancellationToken);
        }
    }
}

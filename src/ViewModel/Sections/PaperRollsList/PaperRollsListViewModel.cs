/*
 * Periodically reloads the current deposit's paper-roll pallets from the ERP database and merges
 * them into a bound tree of paper types, heights and pallets. Each validation tick runs
 * LoadPaperRollListItem inside a retrying execution strategy; a load cancels any earlier load
 * whose token is still set, queries and groups the pallets, then reconciles the existing
 * collections in place by removing missing entries, adding new ones and raising total-property
 * changes. Item objects already in the tree are kept across refreshes rather than replaced.
 * Commands switch between the list and a detail view, choose a paper type and copy a string to the
 * clipboard.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

using ERP.Database; using Jalvovik.WMS.Interfaces; using ERP.Domain;
using Jalvovik.WMS.ViewModel.Sections.Buffer;

namespace Jalvovik.WMS.ViewModel.Sections.PaperRollsList
{
    public class PaperRollsListViewModel : BaseContentViewModel
    {
        #region DelegateCommands

        private DelegateCommand _openDetailsCommand;
        public DelegateCommand OpenDetailsCommand
        {
            get
            {
                // Created on first access and then reused; the lambda casts the command parameter,
                // so a non-null parameter of another type throws InvalidCastException when the
                // command runs.
                if (_openDetailsCommand == null)
                    _openDetailsCommand = new DelegateCommand((param) => OpenDetails((PaperRollHeightItem)param));
                return _openDetailsCommand;
            }
        }

        private DelegateCommand _openListCommand;
        public DelegateCommand OpenListCommand
        {
            get
            {
                if (_openListCommand == null)
                    _openListCommand = new DelegateCommand((param) => OpenList((PaperRollPaperTypeItem)param));
                return _openListCommand;
            }
        }

        private DelegateCommand _copyToClipboardCommand;
        public DelegateCommand CopyToClipboardCommand
        {
            get
            {
                if (_copyToClipboardCommand == null)
                    _copyToClipboardCommand = new DelegateCommand((param) => CopyToClipboard((string)param));
                return _copyToClipboardCommand;
            }
        }

        #endregion

        public PaperRollsListViewModel(Func<BufferViewModel> getBufferViewModel) : base(10)
        {
            PerformFirstTick();
        }

        private bool _isLoading;

        private CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// None means no load is in flight; a load sets it to the current source's token and resets
        /// it to None only when it completes without an exception.
        /// </summary>
        private CancellationToken _currentCancellationToken = CancellationToken.None;

        /// <summary>
        /// The token is read when the tick starts, so it is None unless an earlier load is still
        /// running or ended in an exception.
        /// </summary>
        public override async Task OnValidationTickElapsed()
        {
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                await LoadPaperRollListItem();
            }, _currentCancellationToken);
        }

        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; NotifyPropertyChanged(nameof(IsLoading)); }
        }

        public CancellationTokenSource CancellationTokenSource
        {
            // Lazily creates a source when the field is null; LoadPaperRollListItem nulls the
            // field after cancelling, so the next access yields a fresh, uncancelled source.
            get { if (_cancellationTokenSource == null) _cancellationTokenSource = new CancellationTokenSource(); return _cancellationTokenSource; }
            set { _cancellationTokenSource = value; }
        }

        private ObservableCollection<PaperRollPaperTypeItem> _paperRollPaperTypeItems;

        public ObservableCollection<PaperRollPaperTypeItem> PaperRollPaperTypeItems
        {
            get { if (_paperRollPaperTypeItems == null) _paperRollPaperTypeItems = new ObservableCollection<PaperRollPaperTypeItem>(); return _paperRollPaperTypeItems; }
        }

        public PaperRollHeightItem SelectedItem { get; set; }
        public PaperRollPaperTypeItem SelectedPaperType { get; set; }

        /// <summary>
        /// 0 while no height item is selected and 1 otherwise; it has no setter of its own, so
        /// every change to SelectedItem must also raise this property.
        /// </summary>
        public int TransitionIndex => SelectedItem == null ? 0 : 1;

        public async Task LoadPaperRollListItem()
        {
            // A token still set here belongs to a load that is running or that failed; cancelling
            // stops that load's ToListAsync, and the source is dropped so a new one is created
            // below.
            if (_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            // Property changes go through the main window's dispatcher; with no main window the
            // null-conditional call skips the update.
            Application.Current.MainWindow?.Dispatcher.Invoke(() =>
            {
                IsLoading = true;
            });
            await Task.Delay(200);

            _currentCancellationToken = CancellationTokenSource.Token;

            try
            {
                // Returns types ordered by code, each with heights ordered by height and pallets
                // ordered by location code.
                var paperRollListItems = await _loadPaperRollListItems(_currentCancellationToken);

                // ToList materialises the stale items before any removal, so the collection is not
                // modified while it is being enumerated.
                PaperRollPaperTypeItems.Where(x => !paperRollListItems.Select(y => y.PaperTypeCode).Contains(x.PaperTypeCode)).ToList().ForEach(item => PaperRollPaperTypeItems.Remove(item));

                // Example: saved heights 100 and 120, fresh heights 120 and 140, so 100 is
                // removed, the fresh 140 object is added whole, and 120 keeps its object while its
                // pallets are merged by Pallet.Id.
                foreach (var paperRollPaperTypeItem in paperRollListItems.OrderBy(x => x.PaperTypeCode))
                {
                    if (PaperRollPaperTypeItems.Select(x => x.PaperTypeCode).Contains(paperRollPaperTypeItem.PaperTypeCode))
                    {
                        var savedPaperRollPaperTypeItem = PaperRollPaperTypeItems.First(x => x.PaperTypeCode == paperRollPaperTypeItem.PaperTypeCode);

                        savedPaperRollPaperTypeItem.Heights.Where(x => !paperRollPaperTypeItem.Heights.Select(y => y.Height).Contains(x.Height)).ToList().ForEach(item => savedPaperRollPaperTypeItem.Heights.Remove(item));

                        paperRollPaperTypeItem.Heights.Where(x => !savedPaperRollPaperTypeItem.Heights.Select(y => y.Height).Contains(x.Height)).ToList().ForEach(item => savedPaperRollPaperTypeItem.Heights.Add(item));


                        foreach (var item in paperRollPaperTypeItem.Heights)
                        {
                            // First cannot fail because the previous step added every fresh height
                            // that was missing from the saved list.
                            var savedPaperRollHeightItem = savedPaperRollPaperTypeItem.Heights.First(x => x.Height == item.Height);

                            savedPaperRollHeightItem.Pallets.Where(x => !item.Pallets.Select(y => y.Pallet.Id).Contains(x.Pallet.Id)).ToList().ForEach(palletItem => savedPaperRollHeightItem.Pallets.Remove(palletItem));

                            item.Pallets.Where(x => !savedPaperRollHeightItem.Pallets.Select(y => y.Pallet.Id).Contains(x.Pallet.Id)).ToList().ForEach(palletItem => savedPaperRollHeightItem.Pallets.Add(palletItem));


                            // The total strings are not raised by the pallet changes themselves,
                            // so they are raised here for each merged height.
                            Application.Current.MainWindow?.Dispatcher.Invoke(() =>
                            {
                                savedPaperRollHeightItem.NotifyPropertyChanged(nameof(PaperRollHeightItem.TotalCertificationPaperRollsString));
                                savedPaperRollHeightItem.NotifyPropertyChanged(nameof(PaperRollHeightItem.TotalNoCertificationPaperRollsString));
                                savedPaperRollHeightItem.NotifyPropertyChanged(nameof(PaperRollHeightItem.TotalNoCertificationPaperRollsByLocationString));
                                savedPaperRollHeightItem.NotifyPropertyChanged(nameof(PaperRollHeightItem.TotalCertificationPaperRollsByLocationString));
                            });
                        }

                        Application.Current.MainWindow?.Dispatcher.Invoke(() =>
                        {
                            savedPaperRollPaperTypeItem.NotifyPropertyChanged(nameof(PaperRollPaperTypeItem.TotalCertificationPaperRollsString));
                            savedPaperRollPaperTypeItem.NotifyPropertyChanged(nameof(PaperRollPaperTypeItem.TotalNoCertificationPaperRollsString));
                        });
                    }
                    else
                    {
                        // A paper type not yet shown is appended as the fresh object, including
                        // all its heights and pallets.
                        await Task.Delay(1);
                        PaperRollPaperTypeItems.Add(paperRollPaperTypeItem);
                    }
                }

                // Reached only after a complete merge, which marks that no load is in flight.
                _currentCancellationToken = CancellationToken.None;

                Application.Current.MainWindow?.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    NotifyPropertyChanged(nameof(PaperRollPaperTypeItems));
                });
            }
            catch (Exception)
            {
                // Any exception, including cancellation, only clears IsLoading; the token stays
                // set, so the next load cancels and disposes the old source first.
                Application.Current.MainWindow?.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                });
            }
        }

        /// <summary>
        /// The query and the retry strategy use the token passed in by the caller.
        /// </summary>
        private async Task<List<PaperRollPaperTypeItem>> _loadPaperRollListItems(CancellationToken cancellationToken)
        {
            // Each attempt opens its own context on the selected connection string and disposes it
            // when the attempt ends.
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var context = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    var productGroupProductTypesPaperRoll = ERP.Domain.ComboBoxItems.ProductGroupProductTypes.PaperRoll;

                    // Keeps pallets that are not deleted and not downloaded, lie in the session's
                    // deposit, are paper-roll products and have at least one non-deleted
                    // paper-type range.
                    var palletsQuery = context.Pallets.Where(y => !y.IsDeleted && !y.HasBeenDownloaded)
                        .Where(y => y.DepositLocation.DepositId == WMSSessionInfos.DepositId)
                        .Where(y => y.Product.ProductGroup.Material.ProductTypeId == productGroupProductTypesPaperRoll)
                        .Where(y => y.Product.PaperTypeProductRanges.Any(x => !x.IsDeleted));

                    // The projection runs in the database; grouping and ordering run in memory.
                    // The paper type code comes from the first non-deleted range, and a null
                    // height becomes 0.
                    return (await palletsQuery.Select(x => new
                    {
                        PaperTypeCode = x.Product.PaperTypeProductRanges.Where(y => !y.IsDeleted).Select(y => y.PaperType.Code).FirstOrDefault(),
                        Height = x.Product.Dimension1,
                        Pallet = x,
                        ProductCode = x.Product.Code,
                        DepositLocationCode = x.DepositLocation.Code
                    }).ToListAsync(cancellationToken))
                    .GroupBy(x => x.PaperTypeCode)
                    .Select(x => new PaperRollPaperTypeItem(x.First().PaperTypeCode, x.GroupBy(y => y.Height)
                        .Select(y => new PaperRollHeightItem(y.Key.GetValueOrDefault(0), y.Select(z => new PaperRollPalletItem(z.Pallet, z.ProductCode, z.DepositLocationCode)).OrderBy(z => z.DepositLocationCode).ToList()))
                            .OrderBy(z => z.Height).ToList())).OrderBy(z => z.PaperTypeCode).ToList();
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Works as a toggle: the parameter is used only when nothing is selected, and any later
        /// call clears the selection and returns to the list. There is no await, so it completes
        /// synchronously.
        /// </summary>
        private async Task OpenDetails(PaperRollHeightItem param)
        {
            if (SelectedItem == null)
            {
                SelectedItem = param;
                NotifyPropertyChanged(nameof(SelectedItem));
                NotifyPropertyChanged(nameof(TransitionIndex));
            }
            else
            {
                SelectedItem = null;
                NotifyPropertyChanged(nameof(SelectedItem));
                NotifyPropertyChanged(nameof(TransitionIndex));
            }
        }

        /// <summary>
        /// Selecting a paper type also clears the selected height, which sets TransitionIndex back
        /// to 0.
        /// </summary>
        private async Task OpenList(PaperRollPaperTypeItem param)
        {
            SelectedPaperType = param;
            SelectedItem = null;
            NotifyPropertyChanged(nameof(SelectedItem));
            NotifyPropertyChanged(nameof(SelectedPaperType));
            NotifyPropertyChanged(nameof(TransitionIndex));
        }


        private void CopyToClipboard(string sscc)
        {
            // copy set to true keeps the text on the clipboard after the application exits; the
            // call retries up to 10 times, 100 ms apart, if the clipboard is busy.
            System.Windows.Forms.Clipboard.SetDataObject(sscc, true, 10, 100);
        }

        #region Dispose

        private bool disposedValue;

        /// <summary>
        /// Base disposal runs first on every call; the flag only records that disposal happened and
        /// releases nothing of its own.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (!disposedValue)
            {
                disposedValue = true;
            }
        }

        #endregion

    }
}

/*
 * Holds the pallets scanned for a transfer, shows them grouped by product, and writes the transfer
 * to the database. AddToList puts a pallet into BufferPalletList and calls LoadInfos, which
 * reloads every buffered pallet through _loadInfos and merges the product groups into
 * ReadPalletList. ConfirmTransfer asks for confirmation and runs SaveData. It then removes only
 * the pallets that SaveData reports as transferred, through ExitTransfer, _clearLists and
 * RemoveFromList, so the rest stay listed. LoadInfos, RemoveFromList and Dispose all change both
 * lists, and a running load is tracked through _currentCancellationToken and the lazily created
 * CancellationTokenSource.
 */
using Jalvovik.WMS.Interfaces;
using ERP.Database;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Jalvovik.WMS.Extensions;
using Jalvovik.WMS.Properties;
using ERP.Domain;
using ERP.Domain.Components;
using ERP.Domain.Components.NotificationAlert;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Dialogs;
using Notification.Wpf;
using Clipboard = System.Windows.Forms.Clipboard;

namespace Jalvovik.WMS.ViewModel.Sections.Transfers
{
    public class TransfersViewModel : BaseContentViewModel
    {
        private DelegateCommand _copyToClipboardCommand;
        public DelegateCommand CopyToClipboardCommand
        {
            get
            {
                if (_copyToClipboardCommand == null)
                {
                    _copyToClipboardCommand = new DelegateCommand(param => CopyToClipboard((string)param));
                }
                return _copyToClipboardCommand;
            }
        }
        private DelegateCommand _confirmTransferCommand;
        public DelegateCommand ConfirmTransferCommand
        {
            get
            {
                if (_confirmTransferCommand == null)
                {
                    _confirmTransferCommand = new DelegateCommand(param => ConfirmTransfer());
                }
                return _confirmTransferCommand;
            }
        }
        private DelegateCommand _exitTransferCommand;
        public DelegateCommand ExitTransferCommand
        {
            get
            {
                if (_exitTransferCommand == null)
                {
                    // Passes a snapshot of BufferPalletList because _clearLists enumerates this
                    // list while RemoveFromList removes items from BufferPalletList. Enumerating
                    // the live collection would throw as soon as it changed.
                    _exitTransferCommand = new DelegateCommand(param => ExitTransfer(true, BufferPalletList.ToList()));
                }
                return _exitTransferCommand;
            }
        }
        private DelegateCommand _removeFromListCommand;
        public DelegateCommand RemoveFromListCommand
        {
            get
            {
                if (_removeFromListCommand == null)
                {
                    _removeFromListCommand = new DelegateCommand(param => RemoveFromList((BufferPallet)param));
                }
                return _removeFromListCommand;
            }
        }

        /// <summary>
        /// CancellationToken.None means no load is running. LoadInfos sets this field to the
        /// current source's token while it loads and resets it to None when a load succeeds.
        /// </summary>
        private CancellationToken _currentCancellationToken = CancellationToken.None;
        public TransfersViewModel(Func<BufferViewModel> getBufferViewModel = null) : base(10)
        {
            PerformFirstTick();
        }
        private bool _isLoading;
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
        /// Created on first read. LoadInfos cancels, disposes and nulls it so that the next read
        /// creates a fresh source.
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
            set
            {
                _cancellationTokenSource = value;
            }
        }

        private ObservableCollection<BufferPallet> _bufferPalletList;
        public ObservableCollection<BufferPallet> BufferPalletList
        {
            get
            {
                if (_bufferPalletList == null)
                {
                    _bufferPalletList = new ObservableCollection<BufferPallet>();
                }
                return _bufferPalletList;
            }
        }
        private ObservableCollection<PalletToTransferItem> _readPalletList;
        public ObservableCollection<PalletToTransferItem> ReadPalletList
        {
            get
            {
                if (_readPalletList == null)
                {
                    _readPalletList = new ObservableCollection<PalletToTransferItem>();
                }
                return _readPalletList;
            }
        }

        /// <summary>
        /// Passed as the first deposit argument of TransferTo in SaveData, with the session's
        /// deposit as the second argument.
        /// </summary>
        public int HolderDepositId { get; set; }

        /// <summary>
        /// Returns false without reloading when the pallet is null or its Id is already buffered.
        /// Otherwise it adds the pallet and waits for LoadInfos to rebuild the grouped view.
        /// </summary>
        public async Task<bool> AddToList(Pallet pallet)
        {
            if (pallet != null && !BufferPalletList.Any(x => x.ScannedPallet.Id == pallet.Id))
            {
                BufferPalletList.Add(new BufferPallet(pallet));
                await LoadInfos();
                return true;
            }
            return false;
        }

        /// <summary>
        /// After a Yes, SaveData runs behind an indeterminate progress dialog. ExitTransfer(false,
        /// ...) then removes only the pallets that SaveData returned, so any pallet not transferred
        /// stays in both lists.
        /// </summary>
        private async void ConfirmTransfer()
        {
            if (await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow,
                                                                   Resources.WMS_ParseBuffer_Warning,
                                                                   Resources.WMS_ParseBuffer_ConfirmTransfer,
                                                                   MessageDialogStyle.AffirmativeAndNegative))
            {
                var loader = await DialogManager.ShowProgressAsync(Application.Current.MainWindow as MetroWindow, "",
                    Resources.WMS_Transfers_CreatingOrAddingToTransferDocument, settings: null);
                loader.SetIndeterminate();
                var transferredList = await SaveData();
                await loader.CloseAsync();
                await ExitTransfer(false, transferredList);
            }
        }

        /// <summary>
        /// Transfers the buffered pallets in list order inside one database context and collects
        /// those that succeed. The first failure ends the loop, whether TransferTo returns false or
        /// any step throws, so the pallets after it are not attempted.
        /// </summary>
        public async Task<List<BufferPallet>> SaveData()
        {
            var strategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));

            var transferredSuccessfully = new List<BufferPallet>();
            await strategy.ExecuteAsync(async () =>
            {
                var shouldEnumerateDocument = AppSettings.GetValue<bool>("WMS.ShouldEnumerateDocument");
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    foreach (var bufferPallet in BufferPalletList)
                    {
                        try
                        {
                            // First throws when no pallet with that Id exists, and the catch
                            // treats that the same as a failed transfer.
                            var transferSucceeded = await dbContext.Pallets.First(x => x.Id == bufferPallet.ScannedPallet.Id)
                                .TransferTo(HolderDepositId, WMSSessionInfos.DepositId, dbContext, shouldEnumerateDocument);
                            if (!transferSucceeded)
                            {
                                // Sends a false result down the same path as an exception.
                                throw new Exception();
                            }

                            transferredSuccessfully.Add(bufferPallet);
                        }
                        catch (Exception)
                        {
                            // Returns from the lambda only, so SaveData still returns the pallets
                            // added before the failure.
                            return;
                        }
                    }
                }
            }, CancellationToken.None);
            return transferredSuccessfully;
        }

        /// <summary>
        /// Starts a fresh load, cancelling any load still running, and merges the result into
        /// ReadPalletList instead of replacing it. Groups already shown keep their items and their
        /// order.
        /// </summary>
        public async Task LoadInfos()
        {
            // A token other than None means an earlier load has not finished. Cancelling its
            // source lets that load's query end with an OperationCanceledException, which the
            // catch below ignores. Nulling the source lets the getter create a new one below.
            if (_currentCancellationToken != CancellationToken.None)
            {
                //a task is already running, cancel it
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                CancellationTokenSource = null;
            }

            //show loading screen
            Application.Current.MainWindow?.Dispatcher.Invoke(() => IsLoading = true);

            //add a small delay for user to see loading
            await Task.Delay(200);

            //get new cancellation token
            _currentCancellationToken = CancellationTokenSource.Token;

            try
            {
                // Example merge: group "A" is shown with pallet 1, and the reload returns "A" with
                // pallets 1 and 2 plus a new group "B". Pallet 2 is appended to the shown "A", and
                // "B" is added whole.
                foreach (var item in await _loadInfos(_currentCancellationToken))
                {
                    if (ReadPalletList.Any())
                    {
                        var match = ReadPalletList.FirstOrDefault(x => x.ProductName == item.ProductName);
                        if (match == null)
                        {
                            ReadPalletList.Add(item);
                        }
                        else
                        {
                            // New items are appended in Sequence order after the items already in
                            // the group. Any pallet Id already found in a shown group is skipped.
                            foreach (var innerItem in item.PalletToTransferInnerItems.OrderBy(x => x.Pallet.Sequence))
                            {
                                if (!ReadPalletList.Any(x =>
                                    x.PalletToTransferInnerItems.Any(y => y.Pallet.Id == innerItem.Pallet.Id)))
                                {
                                    match.PalletToTransferInnerItems.Add(innerItem);
                                }
                            }

                            // This notification is needed because changing the inner collection
                            // does not update the group's quantity by itself.
                            match.NotifyPropertyChanged(nameof(match.PalletToTransferInnerItemsQuantity));
                        }
                    }
                    else
                    {
                        ReadPalletList.Add(item);
                    }
                }

                // This line runs only on success. After a failure the token stays set, so the next
                // call still cancels and replaces the source.
                _currentCancellationToken = CancellationToken.None;
                Application.Current.MainWindow?.Dispatcher.Invoke(new Action(() =>
                {
                    IsLoading = false;
                    NotifyPropertyChanged(nameof(ReadPalletList));
                }));

            }
            catch (Exception ex)
            {
                // Clears the loading state on every failure, including cancellation.
                Application.Current.MainWindow?.Dispatcher.Invoke(() => IsLoading = false);
                // A load cancelled by a newer one is not an error.
                if (!(ex is OperationCanceledException))
                    NotificationAlertManager.Send("", ex.Message, NotificationType.Error);
            }

        }

        /// <summary>
        /// Reloads every buffered pallet, keeping only those that are not deleted, not downloaded
        /// and located in the session's deposit. A scanned pallet that fails these checks gets no
        /// row in the view. Rows are sorted by Sequence and then grouped by "Code - Description1",
        /// and GroupBy keeps that order inside each group. Each inner item is labelled "Customer -
        /// Order.RR" with a one-based row number, so order row 0 gives ".01".
        /// </summary>
        private async Task<List<PalletToTransferItem>> _loadInfos(CancellationToken cancellationToken)
        {
            var strategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
            return await strategy.ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    // Reduced to a list of plain Ids so that Contains can be translated into the
                    // database query.
                    var palletIds = BufferPalletList.Select(x => x.ScannedPallet.Id).ToList();
                    var pallets = await dbContext.Pallets.Where(x => !x.IsDeleted
                                                              && x.DepositLocation.DepositId == WMSSessionInfos.DepositId
                                                              && !x.HasBeenDownloaded
                                                              && palletIds.Contains(x.Id))
                        .Select(x => new
                        {
                            ProductDesc1 = x.Product.Code + " - " + x.Product.Description1,
                            Pallet = x,
                            Order = x.ProductionOrderRow.Order.DocumentNumber,
                            RowNumber = x.ProductionOrderRow.RowNumber + 1,
                            Customer = x.ProductionOrderRow.Order.Customer.Name1,
                        }).OrderBy(x => x.Pallet.Sequence).ToListAsync(cancellationToken);

                    return pallets.GroupBy(x => x.ProductDesc1).Select(x => new PalletToTransferItem(x.First().ProductDesc1, x.Select(y => new PalletToTransferInnerItem($"{y.Customer} - {y.Order}.{y.RowNumber:00}", y.Pallet)).ToList())).ToList();
                }
            }, cancellationToken);
        }

        private void CopyToClipboard(string sscc)
        {
            // Passes copy as true so the text stays on the clipboard after the application exits.
            // The call retries up to 10 times, 100 ms apart, while the clipboard is busy.
            Clipboard.SetDataObject(sscc, true, 10, 100);
        }

        /// <summary>
        /// With showDialog set, the user must confirm before anything is removed; without it,
        /// removal happens at once. Only the pallets in transferred are removed, and a null or
        /// empty list removes nothing.
        /// </summary>
        private async Task ExitTransfer(bool showDialog = true, List<BufferPallet> transferred = null)
        {
            if (showDialog)
            {
                if (await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow,
                                                                                       Resources.WMS_ParseBuffer_Warning,
                                                                                       Resources.Default_Actions_CancelAction_Button_Text,
                                                                                       MessageDialogStyle.AffirmativeAndNegative))
                {
                    await _clearLists(transferred);
                }
            }
            else
            {
                await _clearLists(transferred);
            }
        }

        private async Task _clearLists(List<BufferPallet> transferred)
        {
            if (transferred != null && transferred.Any())
            {
                foreach (var bufferPallet in transferred)
                {
                    await RemoveFromList(bufferPallet);
                }
            }
        }

        /// <summary>
        /// Removes the pallet from the buffer and removes its inner item from the group holding the
        /// same pallet Id. A group is dropped once it is empty, and a null item is ignored.
        /// </summary>
        private async Task RemoveFromList(BufferPallet item)
        {
            if (item != null)
            {
                BufferPalletList.Remove(item);

                foreach (var palletToTransferItem in ReadPalletList)
                {
                    if (palletToTransferItem.PalletToTransferInnerItems.Any(x => x.Pallet.Id == item.ScannedPallet.Id))
                    {
                        palletToTransferItem.PalletToTransferInnerItems.Remove(
                            palletToTransferItem.PalletToTransferInnerItems
                                .Where(x => x.Pallet.Id == item.ScannedPallet.Id).FirstOrDefault());
                        palletToTransferItem.NotifyPropertyChanged(nameof(palletToTransferItem.PalletToTransferInnerItemsQuantity));
                        // The break is required because ReadPalletList has just been modified, and
                        // continuing the foreach would throw.
                        if (!palletToTransferItem.PalletToTransferInnerItems.Any())
                        {
                            ReadPalletList.Remove(palletToTransferItem);
                            break;
                        }
                    }
                }

                NotifyPropertyChanged(nameof(BufferPalletList));
                NotifyPropertyChanged(nameof(ReadPalletList));
            }

        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Calls the base first. The disposedValue guard stops a repeated call from clearing again,
        /// and the lists and command fields are cleared only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (!disposedValue)
            {
                if (disposing)
                {
                    BufferPalletList.Clear();
                    ReadPalletList.Clear();
                    _copyToClipboardCommand = null;
                    _confirmTransferCommand = null;
                    _exitTransferCommand = null;
                    _removeFromListCommand = null;
                }

                disposedValue = true;
            }
        }
        #endregion
    }
}

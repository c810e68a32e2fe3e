/*
 * Drives a screen that records pallet scans against one inventory and keeps its list of reads in
 * step with the database. The constructor starts a load of the inventory from the views database
 * and then fills AvailablePallets from the ERP database. OnValidationTickElapsed reloads the reads
 * and merges them into the held collection by Id. A scan goes through ReadPallet, which removes an
 * existing read, inserts a new one, or in paper-roll load mode holds the first of two barcodes
 * until the second arrives; a successful scan triggers the same refresh. Shared state is
 * Inventory.InventoryReadItems, ValidatorTimer and the pending
 * CurrentSscc/CurrentProductInformations pair; each database step opens its own context inside a
 * new WMSExecutionStrategy.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using Jalvovik.WMS.UserControls.Sections.Utility;
using Jalvovik.WMS.ViewModel;
using Jalvovik.WMS.ViewModel.Dialogs;
using Jalvovik.WMS.Properties;
using ERP.Database;
using ERP.Database.Views;
using ERP.Domain;
using ERP.Domain.Components.NotificationAlert;
using ERP.Domain.Helpers;
using MahApps.Metro.Controls.Dialogs;
using Notification.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace Jalvovik.WMS.ViewModels.Inventory
{
    public class InventoryReadsViewModel : BaseViewModel
    {
        #region Public Properties
        private DelegateCommand _confirmLoadingCommand;
        public DelegateCommand ConfirmLoadingCommand
        {
            get
            {
                // The command parameter must be a string that bool.Parse accepts, such as "True"
                // or "False" in any letter case; any other string or a null parameter throws when
                // the command runs or is queried for CanExecute.
                if (_confirmLoadingCommand == null)
                    _confirmLoadingCommand = new DelegateCommand((param) => ConfirmLoading(bool.Parse((string)param)), (param) => CanConfirmLoading(bool.Parse((string)param)));
                return _confirmLoadingCommand;
            }
        }
        private DelegateCommand _exitLoadingCommand;
        public DelegateCommand ExitLoadingCommand
        {
            get
            {
                if (_exitLoadingCommand == null)
                    _exitLoadingCommand = new DelegateCommand((param) => ExitLoading(), (param) => CanExitLoading());
                return _exitLoadingCommand;
            }
        }
        private DelegateCommand _openKeyPadCommand;
        public DelegateCommand OpenKeyPadCommand
        {
            get
            {
                if (_openKeyPadCommand == null)
                    _openKeyPadCommand = new DelegateCommand((param) => OpenKeyPad((InventoryReadItem)param));
                return _openKeyPadCommand;
            }
        }
        public bool _isLoading = false;
        /// <summary>
        /// Set to true and false through the main window dispatcher at the start and end of each
        /// load and refresh.
        /// </summary>
        public bool IsLoading { get => _isLoading; set { _isLoading = value; this.NotifyPropertyChanged(nameof(IsLoading)); } }
        private InventoryItem _inventory;
        private List<AvailableInventoryPallet> _savedAvailablePallets;
        private ObservableCollection<AvailableInventoryPallet> _availablePallets;

        public InventoryItem Inventory
        {
            get => _inventory; set
            {
                _inventory = value;
                this.NotifyPropertyChanged(nameof(Inventory));
                // UserScansCount is derived from Inventory, so it is re-announced whenever a new
                // inventory is assigned.
                this.NotifyPropertyChanged(nameof(UserScansCount));
            }
        }
        public ObservableCollection<AvailableInventoryPallet> AvailablePallets
        {
            get
            {
                // Created on first access and never replaced; loading clears and refills this same
                // instance.
                if (_availablePallets == null) _availablePallets = new ObservableCollection<AvailableInventoryPallet>();
                return _availablePallets;
            }
        }
        public Action CloseInventoryReads { get; set; }
        private DepositLocation _selectedDepositLocation;
        public DepositLocation SelectedDepositLocation
        {
            get => _selectedDepositLocation;
            set
            {
                // Invoke runs the assignment on the UI thread and blocks the calling thread until
                // it has run, so the setter can be called from any thread.
                System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    _selectedDepositLocation = value;
                    this.NotifyPropertyChanged(nameof(SelectedDepositLocation));
                });
            }
        }
        public bool IsPaperRollWMSType
        {
            get
            {
                // Read from the session on every access; no change notification is raised for it.
                return WMSSessionInfos.WMSType == WMSType.PaperRoll;
            }
        }
        private string _currentSscc;
        public string CurrentSscc { get => _currentSscc; set { _currentSscc = value; this.NotifyPropertyChanged(nameof(CurrentSscc)); } }
        private string _currentProductInformations;
        public string CurrentProductInformations { get => _currentProductInformations; set { _currentProductInformations = value; this.NotifyPropertyChanged(nameof(CurrentProductInformations)); } }
        public bool _showOnlyUserScans = true;
        public bool ShowOnlyUserScans { 
            get => _showOnlyUserScans;
            set 
            { 
                _showOnlyUserScans = value; 
                if (this.Inventory != null )
                {
                    // The items are copied, the collection is cleared, and the same items are
                    // added back in the same order. Listeners on the collection get a fresh set of
                    // change notifications, while the reads themselves are not altered.
                    if (this.Inventory.InventoryReadItems.Any())
                    {
                        var inventoryReads = this.Inventory.InventoryReadItems.ToList();
                        this.Inventory.InventoryReadItems.Clear();
                        foreach (var item in inventoryReads)
                        {
                            this.Inventory.InventoryReadItems.Add(item);
                        }
                    }
                }

                this.NotifyPropertyChanged(nameof(ShowOnlyUserScans)); 
            } 
        }

        public int UserScansCount
        {
            get
            {
                if (this.Inventory == null)
                    return 0;
                // Counts the reads whose UserId equals the session user's Id. For example, five
                // reads of which two carry that Id give 2; no inventory gives 0.
                return this.Inventory.InventoryReadItems.Count(x => x.UserId == WMSSessionInfos.UserModel.Entity.Id);
            }
        }
        #endregion

        #region Ctors
        public InventoryReadsViewModel(int inventoryId, Action exitLoading) : base(5)
        {
            // The returned task is not awaited. The constructor returns at the load's first await,
            // and the load then continues on its own; its failures are handled inside it.
            // CloseInventoryReads is assigned after this call.
            this._initializeViewModel(inventoryId);
            CloseInventoryReads = exitLoading;
        }
        #endregion

        public override Task OnValidationTickElapsed()
        {
            // Each call runs one refresh; the task is handed back, so a failure of the refresh
            // surfaces in the returned task.
            return _updateReads();
        }
        private async Task _initializeViewModel(int inventoryId)
        {
            System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() =>
            {
                this.IsLoading = true;
            });
            // _updateReads dereferences this.Inventory without a null check, so the timer is held
            // stopped while Inventory is being replaced.
            this.ValidatorTimer?.Stop();
            try
            {
                var strategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
                await strategy.ExecuteAsync(async () =>
                {
                    using (var viewsContext = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString))
                    {
                        // GetInventory can yield null; the steps below each check for that instead
                        // of failing.
                        this.Inventory = await InventoryItemWrapper.GetInventory(viewsContext, inventoryId);
                        // The deposit location is only accepted if it belongs to the session's deposit
                        // and is not deleted. Otherwise SelectedDepositLocation becomes null and new
                        // reads are saved without a location. An inventory that is not found loads
                        // nothing.
                        if (this.Inventory != null && this.Inventory.DepositLocationId.HasValue)
                        {
                            using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                            {
                                var depositLocation = await dbContext.DepositLocations.Where(x => x.Id == this.Inventory.DepositLocationId
                                                                                                && x.DepositId == WMSSessionInfos.DepositId
                                                                                                && !x.IsDeleted).FirstOrDefaultAsync();
                                this.SelectedDepositLocation = depositLocation;
                            }
                        }
                        if (this.Inventory != null)
                        {
                            foreach (var item in this.Inventory.InventoryReadItems)
                            {
                                // Every loaded read is stamped with the session user's Id; reads
                                // added later by _updateReads get the same stamp.
                                item.CurrentUserId = WMSSessionInfos.UserModel.Entity.Id;
                            }
                        }
                        _notifyReadChanges();
                    }
                }, CancellationToken.None);
                // The list is cleared even when no inventory was found, so an empty pallet list is
                // left in that case.
                AvailablePallets.Clear();
                if (this.Inventory != null)
                {
                    // The pallet query reuses the strategy instance created for the inventory
                    // load.
                    foreach (var pallet in await _loadPallets(strategy))
                    {
                        AvailablePallets.Add(pallet);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures of both the inventory load and the pallet load; only the
                // exception message is shown, with an empty title.
                NotificationAlertManager.Send("", ex.Message, NotificationType.Error);
            }
            finally
            {
                // Restarted only once an inventory is held, for the reason above.
                if (this.Inventory != null)
                    this.ValidatorTimer?.Start();
                System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    this.IsLoading = false;
                });
            }
        }
        private async Task _updateReads()
        {
            System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() =>
            {
                this.IsLoading = true;
            });
            var strategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
            await strategy.ExecuteAsync(async () =>
            {
                using (var viewsContext = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString))
                {
                    // Ids held before the reload, used to tell which fetched reads are new.
                    var inventoryReadIds = this.Inventory.InventoryReadItems.Select(z => z.Id).ToList();
                    var inventory = await InventoryItemWrapper.GetInventory(viewsContext, this.Inventory.Id);
                    if (inventory != null)
                    {
                        foreach (var read in inventory.InventoryReadItems)
                        {
                            // New reads are appended with the user stamp. Reads already held are
                            // matched by Id only and kept as the same objects, so field changes on
                            // the server do not replace them here.
                            if (!inventoryReadIds.Contains(read.Id))
                            {
                                read.CurrentUserId = WMSSessionInfos.UserModel.Entity.Id;
                                this.Inventory.InventoryReadItems.Add(read);
                                this.NotifyPropertyChanged(nameof(UserScansCount));
                            }
                        }
                        // Ids held locally that no longer come back from the server. Example: held
                        // {1,2,3}, fetched {2,3,4}; read 4 is added first, giving {1,2,3,4}, and
                        // this yields {1}, so read 1 is removed. When the fetched inventory is
                        // null, nothing is added or removed.
                        var inventoryReadIdsToRemove = this.Inventory.InventoryReadItems.Select(x => x.Id).Where(y => !inventory.InventoryReadItems.Select(x => x.Id).Contains(y)).ToList();
                        // ToList takes a copy, so the loop below enumerates the copy while items
                        // are removed from the live collection.
                        var toRemove = this.Inventory.InventoryReadItems.ToList().Where(x => inventoryReadIdsToRemove.Contains(x.Id));
                        foreach (var item in toRemove)
                        {
                            this.Inventory.InventoryReadItems.Remove(item);
                            this.NotifyPropertyChanged(nameof(UserScansCount));
                        }
                    }
                    _notifyReadChanges();
                }
            }, CancellationToken.None);
            System.Windows.Application.Current.MainWindow.Dispatcher.Invoke(() =>
            {
                this.IsLoading = false;
            });
        }

        private async Task<List<AvailableInventoryPallet>> _loadPallets(WMSExecutionStrategy strategy)
        {
            return await strategy.ExecuteAsync(async () =>
             {
                 using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                 {
                     // Needs a non-null Inventory; pallets are filtered by the session deposit and
                     // the inventory's customer, product, deposit location and production order
                     // row. The first ToList materialises the projected rows, so the
                     // AvailableInventoryPallet constructor runs in memory over rows that already
                     // hold the product, the order row, its order and the order's customer.
                     return InventoryHelper.LoadPallets(dbContext, WMSSessionInfos.DepositId, Inventory.CustomerId, Inventory.ProductId, Inventory.DepositLocationId, Inventory.ProductionOrderRowId)
                    .Select(read => new
                    {
                        read.Id,
                        read.Sscc,
                        read.Product,
                        read.ProductionOrderRow,
                        ProductionOrder = read.ProductionOrderRow.Order,
                        read.ProductionOrderRow.Order.Customer
                    }).ToList().Select(x => new AvailableInventoryPallet(x.Id, x.Sscc, x.Product, x.Customer, x.ProductionOrderRow, x.ProductionOrder)).ToList();
                 }
             }, CancellationToken.None);
        }
        /// <summary>
        /// Returns the scan result. Only on true are the reads refreshed, with ValidatorTimer
        /// stopped during the refresh and started again afterwards.
        /// </summary>
        public async Task<bool> ReadPallet(string sscc, Pallet pallet)
        {
            var res = await this._readPallet(sscc, pallet);
            if (res)
            {
                this.ValidatorTimer?.Stop();
                await _updateReads();
                this.ValidatorTimer?.Start();
            }
            return res;
        }
        private async Task<bool> _readPallet(string sscc, Pallet pallet)
        {
            var strategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
            // A scanned code that matches the Sscc of any held read is treated as a request to
            // remove that read, whichever user made it.
            if (Inventory.InventoryReadItems.Any(x => x.Sscc == sscc))
            {
                // The yes/no prompt uses the scanned code as its title. Because of the &&, the
                // database is touched only on a yes; a no returns false and nothing is refreshed.
                return (await DialogsManager.PromptYesNoDialog(System.Windows.Application.Current.MainWindow as MahApps.Metro.Controls.MetroWindow, sscc, "Già presente: rimuovere?", MahApps.Metro.Controls.Dialogs.MessageDialogStyle.AffirmativeAndNegative) && await strategy.ExecuteAsync(async () =>
                {
                    using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                    {
                        // The first held read with this Sscc is the one removed; the row is marked
                        // IsDeleted, not deleted.
                        var inventoryReadId = Inventory.InventoryReadItems
                                .Where(x => x.Sscc == sscc)
                                .Select(x => x.Id)
                                .First();
                        var currentInventoryRead = dbContext.InventoryReads
                        .Where(x => x.Id == inventoryReadId)
                        .First();
                        currentInventoryRead.IsDeleted = true;
                        // True only if exactly one row was written.
                        return await dbContext.SaveChangesAsync() == 1;
                    }
                }, CancellationToken.None));
            }
            else
            {
                // In paper-roll load mode a read needs two scans, told apart by length: 18
                // characters fill CurrentProductInformations and 14 characters fill CurrentSscc. A
                // second code for a slot that is already filled returns false and leaves the
                // pending values unchanged.
                if (Inventory.IsModeLoad && IsPaperRollWMSType)
                {
                    if (sscc.Length == 18)
                    {
                        if (string.IsNullOrEmpty(CurrentProductInformations))
                            CurrentProductInformations = sscc;
                        else
                            return false;
                    }

                    if (sscc.Length == 14)
                    {
                        if (string.IsNullOrEmpty(CurrentSscc))
                            CurrentSscc = sscc;
                        else
                            return false;
                    }
                    // While either value is still empty, the method returns true without saving,
                    // so ReadPallet still refreshes. Example: an 18-character scan fills
                    // CurrentProductInformations and returns true; a following 14-character scan
                    // fills CurrentSscc, and the read is inserted with both. A code of any other
                    // length fills neither slot and is only saved if both were already set.
                    return (string.IsNullOrEmpty(CurrentSscc) || string.IsNullOrEmpty(CurrentProductInformations) || await strategy.ExecuteAsync(async () =>
                    {
                        using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                        {
                            // Sscc holds the 14-character code and ProductInformationsBarcode the
                            // 18-character one, not the last scanned value. When no user model is
                            // in the session, UserId is stored as 0.
                            InventoryRead read = new InventoryRead()
                            {
                                InventoryId = this.Inventory.Id,
                                DateTime = DateTime.Now,
                                Sscc = this.CurrentSscc,
                                ProductInformationsBarcode = this.CurrentProductInformations,
                                PalletId = pallet?.Id,
                                DepositLocationId = SelectedDepositLocation?.Id,
                                Status = 0,
                                UserId = WMSSessionInfos.UserModel?.Entity.Id ?? 0,
                            };
                            dbContext.InventoryReads.Add(read);
                            var res = await dbContext.SaveChangesAsync() == 1;
                            if (res)
                            {
                                // The pair is cleared only after a successful save; on a failed
                                // save both values are kept.
                                this.CurrentProductInformations = null;
                                this.CurrentSscc = null;
                            }
                            return res;
                        }
                    }, CancellationToken.None));
                }
                else
                {
                    // Any other mode inserts the scanned code directly as the read's Sscc, with
                    // the optional pallet and the current deposit location.
                    return await strategy.ExecuteAsync(async () =>
                    {
                        using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                        {
                            InventoryRead read = new InventoryRead()
                            {
                                InventoryId = this.Inventory.Id,
                                DateTime = DateTime.Now,
                                Sscc = sscc,
                                PalletId = pallet?.Id,
                                DepositLocationId = SelectedDepositLocation?.Id,
                                Status = 0,
                                UserId = WMSSessionInfos.UserModel?.Entity.Id ?? 0,
                            };
                            dbContext.InventoryReads.Add(read);
                            return await dbContext.SaveChangesAsync() == 1;
                        }
                    }, CancellationToken.None);
                }
            }
        }
        private void _notifyReadChanges()
        {
        }


        public async Task<bool> SaveData(bool changeState)
        {
            return await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    // FirstAsync throws when the inventory row no longer exists; the strategy's
                    // result is then an exception, not false.
                    var inventory = await dbContext.Inventories.Where(x => x.Id == this.Inventory.Id).FirstAsync();
                    // Writes the status value 1 to the inventory row; the result is true only if
                    // exactly one row was saved.
                    inventory.Status = 1;
                    return await dbContext.SaveChangesAsync() == 1;
                }
            }, CancellationToken.None);
        }

        private bool CanConfirmLoading(bool changeState)
        {
            return true;
        }

        private async void ConfirmLoading(bool changeState)
        {
            // The progress dialog stays open until the save has finished. The screen is closed
            // whatever the save returned; a save that throws is reported and the screen stays.
            var loader = await (System.Windows.Application.Current.MainWindow as MahApps.Metro.Controls.MetroWindow).ShowProgressAsync("", "Tryna reach Db..");
            // No progress is reported during the save, so the dialog shows an indeterminate bar.
            loader.SetIndeterminate();
            try
            {
                await this.SaveData(changeState);
            }
            catch (Exception)
            {
                NotificationAlertManager.Send("", Resources.Default_Messages_SaveError_Snackbar, NotificationType.Error);
                // The finally block still runs on this return, so the dialog is closed before the
                // method leaves without calling CloseInventoryReads.
                return;
            }
            finally
            {
                await loader.CloseAsync();
            }
            // Calls the callback given to the constructor.
            this.CloseInventoryReads();
        }

        private bool CanExitLoading()
        {
            return true;
        }

        private async void ExitLoading()
        {
            // Leaves without saving anything; relies on the callback set in the constructor.
            this.CloseInventoryReads();
        }
        private async Task OpenKeyPad(InventoryReadItem inventoryReadItem)
        {
            // The KeyPad starts from the read's current quantity and is shown in the dialog host
            // named "KeyPad".
            var result = await MaterialDesignThemes.Wpf.DialogHost.Show(new KeyPad(inventoryReadItem.Quantity), "KeyPad");
            if (result != null)
            {
                // Parsed with the current culture. A closed dialog with no result, or text that
                // does not parse, clears the quantity to null instead of keeping the old value.
                if (decimal.TryParse(result.ToString(), out decimal inputValue))
                    inventoryReadItem.Quantity = inputValue;
                else
                    inventoryReadItem.Quantity = null;
            }
            else
                inventoryReadItem.Quantity = null;

            // The item is notified before the database write, so the screen shows the new quantity
            // even if the write later fails.
            inventoryReadItem.NotifyPropertyChanged(nameof(inventoryReadItem.Quantity));
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    // The row is looked up by the read's Id; First throws if it is gone. The
                    // result of the save is not used.
                    var inventoryRead = dbContext.InventoryReads.Where(x => x.Id == inventoryReadItem.Id).First();
                    inventoryRead.Quantity = inventoryReadItem.Quantity;
                    return await dbContext.SaveChangesAsync() == 1;
                }
            }, CancellationToken.None);
        }
    }
}

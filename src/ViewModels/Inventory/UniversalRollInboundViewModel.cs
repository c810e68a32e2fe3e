/*
 * Builds a list of inbound paper rolls from barcode scans and books them into stock in one save.
 * Each roll needs two scans, an 18-character product code and a 14-character SSCC, which may
 * arrive in either order. The view model holds each scan in CurrentProductInformations or
 * CurrentSscc until its partner arrives, then parses the pair into a row. It keeps every row to
 * the supplier of the first row, and a row can be linked to an open purchase order row.
 * ConfirmLoading calls SaveData, which groups the rows into transaction rows, saves once, and on
 * success clears the screen for the next load.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DynaConnect.UniversalRollInformations;
using ERP.Database;
using ERP.Database.DynaSearchs;
using ERP.Domain;
using ERP.Domain.Components;
using ERP.Domain.Extensions;
using ERP.Domain.Utilities.MathExtensions;
using Jalvovik.WMS.Extensions;
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.UserControls.Sections.UniversalRollInbound;
using Jalvovik.WMS.ViewModel;
using Jalvovik.WMS.ViewModel.Dialogs;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MaterialDesignThemes.Wpf;
using Meziantou.Framework.Win32;

namespace Jalvovik.WMS.ViewModels.Inventory
{
    public class UniversalRollInboundViewModel : BaseViewModel
    {
        #region Constructor

        public UniversalRollInboundViewModel(Func<BufferViewModel> getBufferViewModel)
            : base(-1)
        {
        }

        #endregion


        #region Commands

        private DelegateCommand _confirmLoadingCommand;
        /// <summary>
        /// Created on first access and reused afterwards. The parameter must be the string "True"
        /// or "False", in any letter case, because bool.Parse throws on anything else.
        /// CanConfirmLoading returns true, so the command is always enabled.
        /// </summary>
        public DelegateCommand ConfirmLoadingCommand
        {
            get
            {
                if (_confirmLoadingCommand == null)
                    _confirmLoadingCommand = new DelegateCommand(
                        (param) =>
                            ConfirmLoading(bool.Parse((string)param)),
                        (param) =>
                            CanConfirmLoading(bool.Parse((string)param)));
                return _confirmLoadingCommand;
            }
        }

        private DelegateCommand _assignPurchaseOrderRowCommand;
        /// <summary>
        /// The parameter is cast straight to UniversalRollInboundRow, so the binding must pass the
        /// row itself.
        /// </summary>
        public DelegateCommand AssignPurchaseOrderRowCommand
        {
            get
            {
                if (_assignPurchaseOrderRowCommand == null)
                    _assignPurchaseOrderRowCommand = new DelegateCommand(
                        (param) =>
                            AssignPurchaseOrderRow((UniversalRollInboundRow)param));
                return _assignPurchaseOrderRowCommand;
            }
        }

        #endregion
        
        #region Observable Properties

        string _supplierCode;
        string _supplierName1;
        public bool _isLoading;

        public bool IsLoading
        {
            get { return _isLoading; }
            set { _isLoading = value; NotifyPropertyChanged("IsLoading"); }
        }

        /// <summary>
        /// Created on first read and never replaced, so bindings always see the same instance.
        /// Clear, Remove and Add change its contents in place.
        /// </summary>
        private ObservableCollection<UniversalRollInboundRow> _universalRollInboundRows;
        public ObservableCollection<UniversalRollInboundRow> UniversalRollInboundRows
        {
            get
            {
                if (_universalRollInboundRows == null)
                {
                    _universalRollInboundRows = new ObservableCollection<UniversalRollInboundRow>();
                }
                return _universalRollInboundRows;
            }
        }

        /// <summary>
        /// Holds a 14-character scan until the matching product code arrives. It is reset to null
        /// after every parse attempt.
        /// </summary>
        string _currentSscc;
        public string CurrentSscc
        {
            get { return _currentSscc; }
            set { _currentSscc = value;NotifyPropertyChanged("CurrentSscc"); }
        }

        int _supplierId;
        public int SupplierId
        {
            get { return _supplierId; }
            set { _supplierId = value; NotifyPropertyChanged("SupplierId"); }
        }

        public string SupplierCode
        {
            get { return _supplierCode; }
            set { _supplierCode = value; NotifyPropertyChanged("SupplierCode"); }
        }

        public string SupplierName1
        {
            get { return _supplierName1; }
            set { _supplierName1 = value; NotifyPropertyChanged("SupplierName1"); }
        }

        /// <summary>
        /// Holds an 18-character product scan until its SSCC arrives. It is cleared together with
        /// CurrentSscc.
        /// </summary>
        string _currentProductInformations;
        public string CurrentProductInformations
        {
            get { return _currentProductInformations; }
            set { _currentProductInformations = value; NotifyPropertyChanged("CurrentProductInformations"); }
        }

        /// <summary>
        /// When this is empty, SaveData names a new document from the supplier code, an underscore
        /// and today in dd/MM/yyyy form, for example ABC_ followed by the date.
        /// </summary>
        string _customDocumentNumber;
        public string CustomDocumentNumber
        {
            get { return _customDocumentNumber; }
            set { _customDocumentNumber = value; NotifyPropertyChanged("CustomDocumentNumber"); }
        }

        #endregion
        #region Public Methods

        /// <summary>
        /// The scan is handled by _readPallet. Only an accepted scan stops and restarts
        /// ValidatorTimer, so its countdown begins again from the latest good scan. Without a
        /// timer, both calls do nothing.
        /// </summary>
        public async Task<bool> ReadPallet(string sscc)
        {
            var retVal = await _readPallet(sscc);
            if (retVal)
            {
                ValidatorTimer?.Stop();
                ValidatorTimer?.Start();
            }
            return retVal;
        }

        /// <summary>
        /// Returns true when the scan was taken: it was stored while waiting for its partner, it
        /// completed a pair, or it removed a duplicate. Returns false when it was refused.
        /// </summary>
        private async Task<bool> _readPallet(string sscc)
        {
            var executionStrategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
            // A code that matches the Sscc of a listed row is treated as a request to remove that
            // row, not as a new scan.
            if (UniversalRollInboundRows.Any(x=>x.Sscc==sscc))
            {

                        // Answering no returns false. Answering yes removes only the first row
                        // with that Sscc, inside the retry strategy, and returns true.
                        if (await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow,sscc, "Già presente: rimuovere?", MessageDialogStyle.AffirmativeAndNegative) == true)
                            if (await executionStrategy.ExecuteAsync(async () =>
                            {
                                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                                {

                                    UniversalRollInboundRows.Remove(UniversalRollInboundRows.Where(x => x.Sscc == sscc).First());
                                    return true;
                                }
                            }, CancellationToken.None))
                                return true;
                        return false;
            }

            // Route single operations
            if (sscc.Length == 18)
            {
                // An 18-character code fills the product slot only when it is empty. A second
                // product code before the pairing completes returns false and is dropped. Codes of
                // any other length fill neither slot.
                if (string.IsNullOrEmpty(CurrentProductInformations))
                    CurrentProductInformations = sscc;
                else
                    return false;
            }
            // A 14-character code fills the SSCC slot under the same rule: a second SSCC while one
            // is waiting is refused.
            if (sscc.Length == 14)
            {
                if (string.IsNullOrEmpty(CurrentSscc))
                    CurrentSscc = sscc;
                else
                    return false;
            }

            // Only if we have all values we can parse the model
            if (string.IsNullOrEmpty(CurrentSscc) || string.IsNullOrEmpty(CurrentProductInformations))
            {
                // Returning true here means the scan was accepted but no row exists yet. For
                // example, scanning the 18-character code first leaves CurrentSscc empty, so the
                // method returns here.
                return true;
            }

            return await executionStrategy.ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    var newRow = new UniversalRollInboundRow();
                    newRow.Sscc = CurrentSscc;
                    newRow.ProductInformationsBarcode = CurrentProductInformations;
                    // Parse returns the pallet together with the decoded roll data through its out
                    // values. When it yields null, no row is added, and any error text is shown
                    // further down.
                    Pallet pallet = UniversalRollInformations.Parse(dbContext, CurrentSscc, CurrentProductInformations, out var supplierCode, out var paperCode, out var grammage, out var height, out var weight, out var linearMeters, out var error);

                    if (pallet != null)
                    {
                        newRow.Pallet = pallet;
                        newRow.SupplierCode = supplierCode;
                        newRow.PaperCode = paperCode;
                        // The description comes from the first non-deleted paper type whose
                        // ExternalCode equals the parsed paper code. It stays null when there is
                        // no such paper type.
                        newRow.PaperDescription = await dbContext.PaperTypes.Where(x => x.ExternalCode == paperCode && !x.IsDeleted).Select(x => x.Description).FirstOrDefaultAsync();
                        newRow.Grammage = grammage;
                        newRow.Height = height;
                        newRow.Weight = weight;
                        newRow.LinearMeters = linearMeters;


                        // SupplierCode comes from the first row. On a mismatch both slots are
                        // cleared, the new row is dropped and false is returned, so the list keeps
                        // a single supplier.
                        if (UniversalRollInboundRows.Any() && SupplierCode != newRow.SupplierCode)
                        {
                            await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, "", "Please keep the same supplier");
                            CurrentProductInformations = null;
                            CurrentSscc = null;
                            return false;
                        }
                        // SupplierId is set only when the first roll is added: to the matching,
                        // non-deleted supplier, or to zero when none exists. While it is zero,
                        // AssignPurchaseOrderRow does nothing.
                        if (!UniversalRollInboundRows.Any())
                        {
                            this.SupplierCode = newRow.SupplierCode;
                            var supplier = await dbContext.Suppliers.Where(x => x.ExternalCode == supplierCode && !x.IsDeleted).FirstOrDefaultAsync();
                            if (supplier != null)
                            {
                                SupplierId = supplier.Id;
                                SupplierName1 = supplier.Name1;
                            }
                            else
                            {
                                SupplierId = 0;
                                SupplierName1 = null;
                            }
                        }
                        UniversalRollInboundRows.Add(newRow);

                    }
                    // The error is shown even when a pallet was parsed. Either way both slots are
                    // then cleared and true is returned, so a failed parse still counts as an
                    // accepted scan.
                    if (!string.IsNullOrEmpty(error))
                    {
                        await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, "", error);
                    }

                    CurrentProductInformations = null;
                    CurrentSscc = null;
                    return true;
                }
            }, CancellationToken.None);
        }
      
        /// <summary>
        /// Returns false when the setting is missing or the supplier cannot be found, after showing
        /// a message. Otherwise it returns whether SaveChangesAsync wrote anything. It reads
        /// UniversalRollInboundRows.First(), so it needs at least one row; ConfirmLoading checks
        /// for that.
        /// </summary>
        public async Task<bool> SaveData()
        {
            var executionStrategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
            return await executionStrategy.ExecuteAsync(async () =>
             {
                 using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                 {
                     // The inbound transaction type setting must be configured and non-zero before
                     // anything is booked.
                     if (MathExtensions.IsNullOrZero(AppSettings.GetValue<int>("DynaConnect.UniversalRollInformations.InboundTransactionTypeId")))
                     {
                         await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, Properties.Resources.Default_Messages_SaveError_Snackbar, "DynaConnect.UniversalRollInformations.InboundTransactionTypeId setting not set", MessageDialogStyle.Affirmative);
                         return false;
                     }
                     // The deposit's default inbound location is used first. Without one, the
                     // first non-deleted location of the session deposit is used, and 0 when the
                     // deposit has no locations.
                     var defaultLocationId = dbContext.Deposits.Where(x => x.Id == WMSSessionInfos.DepositId).Select(x => x.DefaultInboundLocationId).FirstOrDefault() ?? 0;
                     if (MathExtensions.IsNullOrZero(defaultLocationId))
                     {
                         defaultLocationId = dbContext.DepositLocations.Where(x => x.DepositId == WMSSessionInfos.DepositId && !x.IsDeleted).Select(x => x.Id).FirstOrDefault();
                     }
                     // The supplier is looked up again from the first row's code. This works
                     // because _readPallet keeps every row to the same supplier.
                     var supplierCode = UniversalRollInboundRows.First().SupplierCode;
                     var supplierId = await dbContext.Suppliers.Where(x => x.ExternalCode == supplierCode && !x.IsDeleted).Select(x => x.Id).FirstOrDefaultAsync();
                     if (MathExtensions.IsNullOrZero(supplierId))
                     {
                         await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, Properties.Resources.Default_Messages_SaveError_Snackbar, "Missing Supplier", MessageDialogStyle.Affirmative);
                         return false;
                     }
                     // Each group becomes one transaction row, keyed by product and purchase order
                     // row id, with 0 for unlinked rows. For example, three rolls of product 5,
                     // two linked to order row 12 and one unlinked, give two groups: (5, 12) and
                     // (5, 0).
                     foreach (var group in UniversalRollInboundRows.GroupBy(x => new { x.Pallet.ProductId,PurchaseOrderRowId = x.PurchaseOrderRow?.Id??0 }))
                     {
                         // The transaction is looked up by supplier, session deposit and today.
                         // When none is found, one is created under the custom or generated
                         // document number and added to the context.
                         var productTransaction = await UniversalRollInformations.GetProductTransaction(dbContext, supplierId, WMSSessionInfos.DepositId, DateTime.Today);
                         if (productTransaction == null)
                         {
                             productTransaction = await UniversalRollInformations.AddProductTransaction(dbContext, supplierId, WMSSessionInfos.DepositId, string.IsNullOrEmpty(CustomDocumentNumber) ? string.Format("{0}_{1:dd/MM/yyyy}", supplierCode, DateTime.Today) : CustomDocumentNumber, DateTime.Today);
                             dbContext.ProductTransactions.Add(productTransaction);
                         }            
                         var productTransactionRow = await UniversalRollInformations.GetProductTransactionRow(productTransaction, group.Key.ProductId, dbContext, group.Key.PurchaseOrderRowId);
                         foreach (var row in group)
                         {
                             var pallet = row.Pallet;
                             pallet.ChangeLocation(defaultLocationId);
                             pallet.AddToTransformation(productTransactionRow, dbContext, true);
                             // Invoice quantity and value are copied after each pallet is added,
                             // so once the loop ends they match the row's final main quantity and
                             // unit value.
                             productTransactionRow.InvoiceQuantity = productTransactionRow.MainQuantity;
                             productTransactionRow.InvoiceValuePerUnit = productTransactionRow.ValuePerUnit;
                             pallet.InboundProductTransactionRow = productTransactionRow;
                         }
                         // The order link is taken from the group's first row. This holds for the
                         // whole group because the order row id is part of the grouping key.
                         if (group.First().PurchaseOrderRow != null)
                         {
                             productTransactionRow.PurchaseOrderRowId = group.First().PurchaseOrderRow.Id;
                             // When the quantity still missing on the order row is at most what
                             // this row books, both the transaction row and the purchase order row
                             // are closed. For example, 3 missing and 3 booked closes them.
                             if (group.First().MissingPurchaseOrderRowDelivered <= productTransactionRow.MainQuantity)
                             {
                                 productTransactionRow.IsClosed = true;
                                 var correspondingPurchaseOrderRow = await dbContext.PurchaseOrderRows.Where(x => x.Id == productTransactionRow.PurchaseOrderRowId).FirstAsync();
                                 correspondingPurchaseOrderRow.IsClosed = true;
                             }
                         }
                     }
                     // The result is true when the booking saved its entries.
                     return await dbContext.SaveChangesAsync() > 0;
                 }
             }, CancellationToken.None);
        }

        #endregion
        #region Private Methods
        /// <summary>
        /// Always returns true, so ConfirmLoading can always be run.
        /// </summary>
        private bool CanConfirmLoading(bool changeState)
        {
            return true;
        }

        /// <summary>
        /// Shows an indeterminate progress dialog while SaveData runs. Only after a successful save
        /// are the header fields and the rows cleared; a failed save keeps the list so the booking
        /// can be retried. SupplierId is left unchanged, and the next first row sets it again.
        /// </summary>
        private async void ConfirmLoading(bool changeState)
        {
                // With no roll listed there is nothing to book.
                if (!UniversalRollInboundRows.Any()) return;
                var loader = await DialogManager.ShowProgressAsync(Application.Current.MainWindow as MetroWindow, "", "Tryna reach Db..", false);
                loader.SetIndeterminate();
                if (await SaveData())
                {
                    SupplierCode = null;
                    SupplierName1 = null;
                CustomDocumentNumber = null;
                UniversalRollInboundRows.Clear();
                }
                await loader.CloseAsync();
        }

        /// <summary>
        /// Does nothing when the row has no pallet, the pallet has no product, or no supplier was
        /// resolved. Otherwise it loads the open purchase order rows for that product and supplier
        /// from the search database and lets the user pick one.
        /// </summary>
        private async Task AssignPurchaseOrderRow(UniversalRollInboundRow param)
        {
            if (param.Pallet == null) return;
            if (MathExtensions.IsNullOrZero(param.Pallet.ProductId)) return;
            if (MathExtensions.IsNullOrZero(SupplierId)) return;
            var executionStrategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));
            var orders = await executionStrategy.ExecuteAsync(async () =>
            {
                using (var dbContext = new DynaSearchsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedDynaSearchsConnectionString))
                {
                    return await dbContext.Set<PurchaseOrderRowDynaSearchItem>().Where(x => x.ProductId == param.Pallet.ProductId).Where(x=>x.SupplierId==SupplierId).Where(x=>!x.IsClosed).ToListAsync();
                }
            }, CancellationToken.None);

            // Both a null result and an empty list show the same "No Orders" warning, and the row
            // is left unchanged.
            if (orders == null)
            {
                await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, Properties.Resources.WMS_ParseBuffer_Warning, "No Orders");
                return;
            }
            if (!orders.Any())
            {
                await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, Properties.Resources.WMS_ParseBuffer_Warning, "No Orders");
                return;
            }

            // The row takes whatever the dialog closes with. A close without an item sets
            // PurchaseOrderRow to null, which removes any earlier link.
            param.PurchaseOrderRow = (PurchaseOrderRowDynaSearchItem)await DialogHost.Show(new PurchaseOrderRowSelection(orders), "PurchaseOrderRowSelection");
            // Removing and re-adding the row raises collection-change notifications so the bound
            // list shows the new order link. As a result, the row moves to the end of the list.
            UniversalRollInboundRows.Remove(param);
            UniversalRollInboundRows.Add(param);
        }

        #endregion
    }
}

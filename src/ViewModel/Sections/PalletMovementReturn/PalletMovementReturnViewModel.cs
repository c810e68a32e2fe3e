/*
 * Drives the pallet return screen. Once a document is scanned, LoadInfosAndPallets lists each
 * pallet product the customer has moved, with its balance at the document's destination, and
 * keypad commands set the returned and scrap quantities. SaveAsync then writes an inbound return
 * document linked to the scanned one, plus an outbound scrap document on a configured machine when
 * any scrap is entered. The constructor resolves the transaction type and machine ids from
 * settings once, and a periodic validation tick refreshes whether saving is allowed. A new load
 * cancels the token source of an earlier load that is still running.
 */
using ERP.Database;
using ERP.Database.Helpers;
using ERP.Domain.Components;
using ERP.Domain.Components.NotificationAlert;
using ERP.Domain.Utilities.MathExtensions;
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Properties;
using Jalvovik.WMS.UserControls.Sections.Utility;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using MaterialDesignThemes.Wpf;
using Notification.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Jalvovik.WMS.ViewModel.Sections.PalletMovementReturn
{
    public class PalletMovementReturnViewModel : BaseContentViewModel
    {
        // <<-- Commands -->>

        private DelegateCommand _changeQuantityCommand;
        /// <summary>
        /// Created on first access and reused afterwards. The parameter is cast directly, so it
        /// must be a PalletMovementReturnItem or the command throws.
        /// </summary>
        public DelegateCommand ChangeQuantityCommand
        {
            get
            {
                if (_changeQuantityCommand == null)
                {
                    _changeQuantityCommand = new DelegateCommand((param) =>
                    {
                        // The task from _changeQuantity is not awaited, so the command returns
                        // while the keypad dialog is still open.
                        _changeQuantity((PalletMovementReturnItem)param);
                    });
                }

                return _changeQuantityCommand;
            }
        }

        private DelegateCommand _changeQuantityToThrowAwayCommand;
        public DelegateCommand ChangeQuantityToThrowAwayCommand
        {
            get
            {
                if (_changeQuantityToThrowAwayCommand == null)
                {
                    _changeQuantityToThrowAwayCommand = new DelegateCommand((param) =>
                    {
                        // Same pattern as ChangeQuantityCommand, but it edits the scrap quantity
                        // instead.
                        _changeQuantityToThrowAway((PalletMovementReturnItem)param);
                    });
                }

                return _changeQuantityToThrowAwayCommand;
            }
        }

        private DelegateCommand _cancelCommand;
        public DelegateCommand CancelCommand
        {
            get
            {
                if (_cancelCommand == null)
                {
                    _cancelCommand = new DelegateCommand((param) =>
                    {
                        Cancel();
                    });
                }

                return _cancelCommand;
            }
        }
        private DelegateCommand _saveCommand;
        public DelegateCommand SaveCommand
        {
            get
            {
                if (_saveCommand == null)
                {
                    _saveCommand = new DelegateCommand(async (param) =>
                    {
                        // The result of SaveAsync is discarded, so a failure shows up only through
                        // the notification it sends, or the one below when it throws.
                        try
                        {
                            await SaveAsync();
                        }
                        catch (Exception)
                        {
                            NotificationAlertManager.Send("", Resources.Default_Messages_SaveError_Snackbar, NotificationType.Error);
                        }
                    }, (param) =>
                    {
                        // Re-evaluated whenever RaiseCanExecuteChanged is called, which
                        // OnValidationTickElapsed does on each tick.
                        return CanSave();
                    });
                }

                return _saveCommand;
            }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get { return _isLoading; }
            set
            {
                _isLoading = value;
                NotifyPropertyChanged(nameof(IsLoading));
            }
        }

        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Created lazily, so nulling the field after a cancel, as LoadInfosAndPallets does, makes
        /// the next read hand out a fresh, uncancelled source.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get { if (_cancellationTokenSource == null) _cancellationTokenSource = new CancellationTokenSource(); return _cancellationTokenSource; } set { _cancellationTokenSource = value; } }



        private ProductTransaction _scannedProductTransaction;
        public ProductTransaction ScannedProductTransaction
        {
            get { return _scannedProductTransaction; }
            set
            {
                _scannedProductTransaction = value;
                NotifyPropertyChanged(nameof(ScannedProductTransaction));
                // Title is computed from the scanned document, so it must be re-announced whenever
                // that document changes.
                NotifyPropertyChanged(nameof(Title));
            }
        }


        private ObservableCollection<PalletMovementReturnItem> _palletMovementReturnItems;
        /// <summary>
        /// Created on first read, so bindings and Clear calls never meet null.
        /// </summary>
        public ObservableCollection<PalletMovementReturnItem> PalletMovementReturnItems
        {
            get
            {
                if (_palletMovementReturnItems == null)
                    _palletMovementReturnItems = new ObservableCollection<PalletMovementReturnItem>();
                return _palletMovementReturnItems;
            }
            set
            {
                _palletMovementReturnItems = value;
                NotifyPropertyChanged(nameof(PalletMovementReturnItems));
            }
        }

        public string Title
        {
            get
            {
                if (ScannedProductTransaction != null)
                {
                    // Needs TransactionType and Customer to be loaded on the scanned document. The
                    // date part is rendered as day/month/year with two-digit day and month.
                    return $"{ScannedProductTransaction.TransactionType.Description} - {ScannedProductTransaction.DocumentNumber} - {ScannedProductTransaction.DocumentDate:dd/MM/yyyy} - " +
                        $"{ScannedProductTransaction.Customer.Code} {ScannedProductTransaction.Customer.Name1}";
                }
                return string.Empty;
            }
        }



        /// <summary>
        /// Resolved once in the constructor; each stays 0 when its configured code has no
        /// non-deleted match.
        /// </summary>
        private int _quantityTransactionTypeId { get; set; }
        private int _quantityToWasteTransactionTypeId { get; set; }
        private int _quantityToWasteMachineId { get; set; }



        /// <summary>
        /// None means no load is running. A real token is held only while LoadInfosAndPallets
        /// fetches and adds results.
        /// </summary>
        private CancellationToken _currentCancellationToken = CancellationToken.None;

        private bool disposedValue;

        /// <summary>
        /// Each setting holds a code rather than an id, so the matching non-deleted transaction
        /// type or machine is looked up here. FirstOrDefault gives 0 when nothing matches, and
        /// CanSave checks these ids with IsNullOrZero.
        /// </summary>
        public PalletMovementReturnViewModel(Func<BufferViewModel> getBufferViewModel) : base(2)
        {
            PerformFirstTick();
            var quantityTransactionTypeCode = AppSettings.GetValue<string>("DepositInformations.ReturnedPallet");
            _quantityTransactionTypeId = DbContext.TransactionTypes.Where(x => !x.IsDeleted && x.Code == quantityTransactionTypeCode).Select(x => x.Id).FirstOrDefault();

            var quantityToWasteTransactionTypeCode = AppSettings.GetValue<string>("DepositInformations.ReturnedPalletToThrowAway");
            _quantityToWasteTransactionTypeId = DbContext.TransactionTypes.Where(x => !x.IsDeleted && x.Code == quantityToWasteTransactionTypeCode).Select(x => x.Id).FirstOrDefault();

            var quantityToWasteMachineCode = AppSettings.GetValue<string>("DepositInformations.ReturnedPalletToThrowAwayMachineCode");
            _quantityToWasteMachineId = DbContext.Machines.Where(x => !x.IsDeleted && x.Code == quantityToWasteMachineCode).Select(x => x.Id).FirstOrDefault();
        }

        public override async Task OnValidationTickElapsed()
        {
            // Runs on each validation tick, so the save button follows quantity edits without
            // every setter having to raise the change.
            SaveCommand.RaiseCanExecuteChanged();
        }


        public async Task<bool> LoadInfosAndPallets(ProductTransaction productTransaction)
        {
            ScannedProductTransaction = productTransaction;
            PalletMovementReturnItems.Clear();

            // A token other than None means an earlier load has not finished. Cancelling it and
            // nulling the field lets the lazy property supply a new source for this load.
            if (_currentCancellationToken != CancellationToken.None)
            {
                CancellationTokenSource.Cancel();
                CancellationTokenSource.Dispose();
                _cancellationTokenSource = null;
            }

            // The flag is set through the main window's dispatcher. Without a main window, the
            // flag is left as it was.
            if (Application.Current.MainWindow != null) Application.Current.MainWindow.Dispatcher.Invoke(() => { IsLoading = true; });
            await Task.Delay(200); // Delay to show loading indicator

            _currentCancellationToken = CancellationTokenSource.Token;
            try
            {
                // Items are added one at a time with a 1 ms delay between them, yielding between
                // additions so the list can fill progressively.
                foreach (var item in await _loadPalletMovements(_currentCancellationToken))
                {
                    await Task.Delay(1);
                    PalletMovementReturnItems.Add(item);
                }
                // Reset to None so the next call does not try to cancel a load that already
                // finished.
                _currentCancellationToken = CancellationToken.None;

                if (Application.Current.MainWindow != null) Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                    NotifyPropertyChanged(nameof(PalletMovementReturnItems));
                });
                return true;
            }
            catch (Exception e)
            {
                // Any exception ends here: the spinner is hidden and the caller gets false.
                if (Application.Current.MainWindow != null) Application.Current.MainWindow.Dispatcher.Invoke(() =>
                {
                    IsLoading = false;
                });
                return false;
            }
        }

        private async Task<List<PalletMovementReturnItem>> _loadPalletMovements(CancellationToken cancellationToken)
        {
            var result = new List<PalletMovementReturnItem>();

            // Takes every distinct product found in a non-deleted pallet movement of any
            // transaction for the scanned document's customer. A null CustomerId is compared as 0.
            var products = await DbContext.PalletMovements.Where(x => !x.IsDeleted && x.ProductTransaction.CustomerId == (ScannedProductTransaction.CustomerId ?? 0))
                .Select(x => x.Product).Distinct().ToListAsync();

            // Balances are recorded against subjects identified by table and record, so the id of
            // the table named Destinations is needed to match the scanned destination.
            var destinationTableId = await DbContext.Tables.Where(x => x.Name == "Destinations").Select(x => x.Id).FirstOrDefaultAsync();

            foreach (var product in products)
            {
                var item = new PalletMovementReturnItem();
                item.PalletMovement = new PalletMovement();
                item.PalletMovement.ProductId = product.Id;
                item.PalletMovement.Product = product;

                // Sums the signed quantities for this product at the destination;
                // DefaultIfEmpty(0m) makes an empty set give 0. For example, movements of 10 and
                // -4 give a balance of 6.
                item.Balance = await DbContext.PalletMovements
                                            .Where(x => !x.IsDeleted && x.Subject.TableId == destinationTableId && x.Subject.TableRecordId == (ScannedProductTransaction.DestinationId ?? 0) && x.ProductId == product.Id)
                                            .Select(x => x.Quantity).DefaultIfEmpty(0m).SumAsync();

                // Both quantities start at 0 and are set through the clamping setters.
                item.Quantity = 0;
                item.QuantityToThrowAway = 0;

                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Copies the scanned document's header onto the new inbound document in place and returns
        /// that same instance. A missing issue date or time falls back to now, and missing
        /// discounts fall back to 0.
        /// </summary>
        private async Task<ProductTransaction> _populateInbound(ProductTransaction inboundProductTransaction, ErpDatabaseContainer dbContext)
        {
            inboundProductTransaction.DocumentNumber = ScannedProductTransaction.DocumentNumber;
            inboundProductTransaction.DocumentDate = ScannedProductTransaction.DocumentDate;
            inboundProductTransaction.IssueDate = ScannedProductTransaction.IssueDate ?? DateTime.Now.Date;
            inboundProductTransaction.IssueDateTime = ScannedProductTransaction.IssueDateTime ?? DateTime.Now;
            inboundProductTransaction.CustomerId = ScannedProductTransaction.CustomerId;
            inboundProductTransaction.PaymentMethodId = ScannedProductTransaction.PaymentMethodId;
            inboundProductTransaction.DeadlineId = ScannedProductTransaction.DeadlineId;
            inboundProductTransaction.CarriageTypeId = ScannedProductTransaction.CarriageTypeId;
            inboundProductTransaction.TransportTypeId = ScannedProductTransaction.TransportTypeId;
            inboundProductTransaction.Discount1 = ScannedProductTransaction.Discount1 ?? 0;
            inboundProductTransaction.Discount2 = ScannedProductTransaction.Discount2 ?? 0;
            inboundProductTransaction.DepositId = WMSSessionInfos.DepositId;
            inboundProductTransaction.DestinationId = ScannedProductTransaction.DestinationId;
            inboundProductTransaction.DepositId = ScannedProductTransaction.DepositId;
            inboundProductTransaction.CarrierId = ScannedProductTransaction.CarrierId;
            inboundProductTransaction.LicensePlate = ScannedProductTransaction.LicensePlate;
            inboundProductTransaction.TrailerLicensePlate = ScannedProductTransaction.TrailerLicensePlate;
            inboundProductTransaction.PaymentMethodId = ScannedProductTransaction.PaymentMethodId;
            inboundProductTransaction.CarriageTypeId = ScannedProductTransaction.CarriageTypeId;
            inboundProductTransaction.TransportTypeId = ScannedProductTransaction.TransportTypeId;
            inboundProductTransaction.DeadlineId = ScannedProductTransaction.DeadlineId;
            inboundProductTransaction.CurrencyId = ScannedProductTransaction.CurrencyId;

            // Uses the newest rate by Date for the copied currency. When no rate exists, the value
            // is set to 0.
            var exchangeRates = dbContext.ExchangeRates.Where(x => !x.IsDeleted && x.CurrencyId == inboundProductTransaction.CurrencyId).OrderByDescending(x => x.Date);
            if (exchangeRates.Any())
                inboundProductTransaction.ExchangeRateValue = exchangeRates.First().ExchangeRateValue;
            else
                inboundProductTransaction.ExchangeRateValue = 0;

            // Links the return to the scanned document; the scrap document in SaveAsync carries
            // the same link.
            inboundProductTransaction.LinkedProductTransactionId = ScannedProductTransaction.Id;

            return inboundProductTransaction;
        }


        public bool CanSave()
        {
            // The inbound document must have a resolved type and a scanned document; scrap
            // quantities additionally need the scrap type and machine, plus at least one returned
            // quantity.
            if (_quantityTransactionTypeId.IsNullOrZero() || ScannedProductTransaction == null)
                return false;
            // For example, a single item with returned 0 and scrap 2 gives false, because scrap
            // also requires some returned quantity.
            if (PalletMovementReturnItems.Any(x => x.QuantityToThrowAway != 0))
            {
                return PalletMovementReturnItems.Any(x => x.Quantity != 0) && !_quantityToWasteMachineId.IsNullOrZero() && !_quantityToWasteTransactionTypeId.IsNullOrZero();
            }
            else
            {
                return PalletMovementReturnItems.Any(x => x.Quantity != 0);
            }
        }

        /// <summary>
        /// Runs in stages, each saved before the next: duplicate check, inbound header, its default
        /// pallet movements, movements per returned item, then an optional scrap document with its
        /// rows. On the first failing stage it sends an error notification and returns false, and
        /// the stages already saved are kept.
        /// </summary>
        public async Task<bool> SaveAsync()
        {
            var inboundTreatmentId = AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.TransactionTypeTreatments:Inbound");

            // A document counts as already created when an inbound-treatment transaction exists
            // with the same number, the same customer and the same document year. This refuses
            // saving the same scan twice.
            if (await DbContext.ProductTransactions.AsNoTracking().FirstOrDefaultAsync(x => !x.IsDeleted && x.DocumentNumber == ScannedProductTransaction.DocumentNumber && x.CustomerId == (ScannedProductTransaction.CustomerId ?? 0)
                    && x.DocumentDate.Year == ScannedProductTransaction.DocumentDate.Year && x.TransactionType.TreatmentId == inboundTreatmentId) != null)
            {
                NotificationAlertManager.Send("", Resources.WMS_BaseFunctionality_DocumentAlreadyCreated_Text, NotificationType.Error);
                return false;
            }

            // The inbound document is created in the Printed state taken from settings.
            var inboundProductTransaction = new ProductTransaction
            {
                TransactionTypeId = _quantityTransactionTypeId,
                StateId = AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.ProductTransactionStates:Printed")
            };
            await _populateInbound(inboundProductTransaction: inboundProductTransaction, DbContext);

            DbContext.ProductTransactions.Add(inboundProductTransaction);
            // The header is saved first so that its generated Id exists before
            // PalletMovementHelper.Build uses it.
            if (await DbContext.SaveChangesAsync() == -1)
            {
                NotificationAlertManager.Send("", Resources.Default_Messages_SaveError_Snackbar, NotificationType.Error);
                return false;
            }

            // Default pallet movements are built only when the document has neither non-deleted
            // movements nor non-deleted pallet-movement rows.
            if (!inboundProductTransaction.PalletMovements.Any(x => !x.IsDeleted))
            {
                if (!inboundProductTransaction.ProductTransactionRows.Any(x => x.IsPalletMovement && !x.IsDeleted))
                {
                    PalletMovementHelper.Build(inboundProductTransaction.Id, DbContext);
                }
            }

            if (await DbContext.SaveChangesAsync() == -1)
            {
                NotificationAlertManager.Send("", Resources.Default_Messages_SaveError_Snackbar, NotificationType.Error);
                return false;
            }

            // The pallet rules of the inbound type, in Sequence order, are passed along for each
            // returned item.
            var transactionTypePalletRule = DbContext.TransactionTypePalletRules.Where(x => x.TransactionTypeId == inboundProductTransaction.TransactionTypeId && !x.IsDeleted)
                        .OrderBy(x => x.Sequence).ToList();

            // Iterates over a copy because rows with no returned quantity are removed from the
            // bound collection, which also takes them off the screen.
            foreach (var item in PalletMovementReturnItems.ToList())
            {
                if (item.Quantity.IsNullOrZero())
                {
                    PalletMovementReturnItems.Remove(item);
                }
                else
                {
                    PalletMovementHelper.ForceBuildPalletMovements(productTransaction: inboundProductTransaction, transactionTypePalletRule, item.PalletMovement, DbContext);
                }
            }

            // Only -1 is reported as a save error, as for the other saves below.
            if (await DbContext.SaveChangesAsync() != -1)
            {
                if (PalletMovementReturnItems.Any(x => x.QuantityToThrowAway > 0))
                {
                    // The scrap document starts in the Editing state, has all three dates set to
                    // the scanned document date, is tied to the configured machine and has no
                    // customer.
                    var outProductTransaction = new ProductTransaction
                    {
                        DocumentNumber = ScannedProductTransaction.DocumentNumber,
                        DocumentDate = ScannedProductTransaction.DocumentDate,
                        IssueDate = ScannedProductTransaction.DocumentDate,
                        IssueDateTime = ScannedProductTransaction.DocumentDate,
                        TransactionTypeId = _quantityToWasteTransactionTypeId,
                        StateId = AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.ProductTransactionStates:Editing"),
                        LinkedProductTransactionId = ScannedProductTransaction.Id,

                        DepositId = ScannedProductTransaction.DepositId,
                        MachineId = _quantityToWasteMachineId,
                    };
                    DbContext.ProductTransactions.Add(outProductTransaction);

                    if (await DbContext.SaveChangesAsync() == -1)
                    {
                        NotificationAlertManager.Send("", Resources.Default_Messages_SaveError_Snackbar, NotificationType.Error);
                        return false;
                    }

                    // Lists every item still in the collection after the removal above, so only
                    // items with a returned quantity, each with its scrap quantity, which may be
                    // 0.
                    List<(int productId, decimal quantity)> quantitiesToThrowAway = new List<(int productId, decimal quantity)>();
                    foreach (var item in PalletMovementReturnItems)
                    {
                        quantitiesToThrowAway.Add((item.PalletMovement.ProductId, item.QuantityToThrowAway));
                    }

                    PalletMovementHelper.ForceBuildPalletMovementRows(productTransaction: outProductTransaction, palletMovementReturnItems: quantitiesToThrowAway, DbContext);
                    // By this point both documents are already saved.
                    if (await DbContext.SaveChangesAsync() == -1)
                    {
                        NotificationAlertManager.Send("", Resources.Default_Messages_SaveError_Snackbar, NotificationType.Error);
                        return false;
                    }
                }

                // Clearing the scanned document empties Title and makes CanSave false until the
                // next load.
                ScannedProductTransaction = null;
                return true;
            }
            NotificationAlertManager.Send("", Resources.Default_Messages_SaveError_Snackbar, NotificationType.Error);
            return false;
        }

        private async Task _changeQuantity(PalletMovementReturnItem palletMovementReturnItem)
        {
            // The setter turns a negative entry into 0, and a dismissed keypad gives 0 as well.
            palletMovementReturnItem.Quantity = await OpenKeyPad(palletMovementReturnItem.Quantity);
            palletMovementReturnItem.NotifyPropertyChanged(nameof(PalletMovementReturnItem.Quantity));
        }

        private async Task _changeQuantityToThrowAway(PalletMovementReturnItem palletMovementReturnItem)
        {
            palletMovementReturnItem.QuantityToThrowAway = await OpenKeyPad(palletMovementReturnItem.QuantityToThrowAway);
            palletMovementReturnItem.NotifyPropertyChanged(nameof(PalletMovementReturnItem.QuantityToThrowAway));
        }

        /// <summary>
        /// Shows the keypad in the DialogHost identified as KeyPad, starting from the current
        /// value, and parses its result with the current culture.
        /// </summary>
        public async Task<decimal> OpenKeyPad(decimal number)
        {
            object result = await DialogHost.Show(new KeyPad(number), "KeyPad");
            // A null result, from a dismissed dialog, or text that does not parse gives 0 rather
            // than the previous value.
            if (result != null)
            {
                if (decimal.TryParse(result.ToString(), out decimal arg))
                {
                    number = arg;
                }
                else { number = 0; }
            }
            else { number = 0; }
            return number;
        }

        private void Cancel()
        {
            // Resets the screen to wait for a new scan, which also makes CanSave false.
            ScannedProductTransaction = null;
            PalletMovementReturnItems.Clear();
        }

        #region IDisposable Support
        /// <summary>
        /// Only records the flag after the base class disposes; nothing else is released here.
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

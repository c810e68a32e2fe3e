/*
 * Provides the shared base for scanner-driven warehouse screens. ReadBuffer hands a non-empty
 * buffer of readings to the subclass's ParseBuffer while IsReading is raised, and subclasses
 * resolve each scanned code through the helpers here. A pallet code goes through TryGetPallet,
 * which searches by Sscc and then by external reference, and then through a chain of checks on
 * suspension, trips, reservations, deposits and outbound documents. Most refusals show a dialog
 * through ShouldPerform and return null. A document barcode is split into customer, type, year and
 * number and matched to an outbound transaction that has no inbound counterpart yet. Description
 * changes and dialogs go through the main window, and a location can be highlighted through the
 * GetWarehouseMapViewModel delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Jalvovik.WMS.Extensions;
using Jalvovik.WMS.Properties;
using Jalvovik.WMS.UserControls.Sections.Functionalities;
using Jalvovik.WMS.ViewModel.Dialogs;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.WarehouseMap;
using ERP.Database;
using ERP.Domain;
using ERP.Domain.Components;
using ERP.Domain.Extensions;
using ERP.Domain.Helpers;
using ERP.Domain.Utilities.MathExtensions;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using MaterialDesignThemes.Wpf;
using Notification.Wpf;

namespace Jalvovik.WMS.ViewModel.Sections.Functionalities
{
    public abstract class BaseFunctionalityViewModel : BaseViewModel, IFunctionalityViewModel
    {
        /// <summary>
        /// Backing field for IsReading; it is set only through the property so that every change
        /// raises a notification.
        /// </summary>
        private bool _isReading;
        private string _description;

        /// <summary>
        /// Each subclass restores its own default Description text. It is called on the main
        /// window's dispatcher by InvokeResetDescription and AddToDescription.
        /// </summary>
        public abstract void ResetDescription();

        /// <summary>
        /// Each subclass implements the parsing of buffered readings here and reports each handled
        /// reading through onBufferRead. It is reached only through ReadBuffer.
        /// </summary>
        public abstract Task ParseBuffer(ObservableCollection<BufferReading> buffer,
            Action<BufferReading> onBufferRead);

        public bool IsReading
        {
            get => _isReading;
            set
            {
                _isReading = value;
                NotifyPropertyChanged(nameof(IsReading));
            }
        }

        public string Description
        {
            get => _description;
            set
            {
                _description = value;
                NotifyPropertyChanged(nameof(Description));
            }
        }

        /// <summary>
        /// Supplies the map view model lazily, so TryLightUpLocation resolves the current instance
        /// at each call. When it is null, or it returns null, lighting up is skipped.
        /// </summary>
        public Func<WarehouseMapViewModel> GetWarehouseMapViewModel { get; set; }

        public async Task ReadBuffer(ObservableCollection<BufferReading> bufferReadings, Action<BufferReading> onBufferRead)
        {
            // An empty buffer never reaches ParseBuffer. IsReading holds while it runs.
            if (bufferReadings.Any())
            {
                IsReading = true;
                try
                {
                    // The finally block clears IsReading even when ParseBuffer throws, so the
                    // reading flag cannot stay raised after a failed parse.
                    await ParseBuffer(bufferReadings, onBufferRead);
                }
                finally
                {
                    IsReading = false;
                }
            }
        }

        /// <summary>
        /// The derived ResetDescription override runs here, before the derived constructor body has
        /// run, because it is invoked from the base constructor.
        /// </summary>
        public BaseFunctionalityViewModel() : base(2)
        {
            InvokeResetDescription();
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the reset is complete on the UI thread before this
        /// method returns, whatever thread calls it.
        /// </summary>
        public void InvokeResetDescription() => Application.Current.MainWindow.Dispatcher.Invoke(() => ResetDescription());

        /// <summary>
        /// ResetDescription runs before the append, so the added value follows whatever the reset
        /// leaves in Description and not earlier additions. For example, two calls with "A" and
        /// then "B" end with the reset text followed by " B".
        /// </summary>
        public void AddToDescription(string value) => Application.Current.MainWindow.Dispatcher.Invoke(() =>
        {
            ResetDescription();
            Description += $" {value}";
        });

        public async Task<ProductTransaction> ParseBufferReadAndGetProductTransaction(ErpDatabaseContainer dbContext,
            string barcodeRead) => await _parseBufferReadAndGetProductTransaction(dbContext, barcodeRead);

        /// <summary>
        /// The pallet is returned only when the core checks accept it; each rejection path yields
        /// null.
        /// </summary>
        public async Task<Pallet> ParseBufferReadAndGetPallet(ErpDatabaseContainer dbContext, string sscc, int? tripId = null,
            int? transferHolderDepositId = null, int? reservationId = null, bool onlySuspended = false)
        {
            Pallet pallet = await _parseBufferReadAndGetPallet(dbContext, sscc, tripId, transferHolderDepositId, 
                reservationId, onlySuspended);

            // A pallet in a drive-in location with a non-zero DriveInIndex is taken out of its
            // slot right after it is accepted.
            if (pallet != null && pallet.DepositLocation.IsDriveIn && !pallet.DriveInIndex.IsNullOrZero())
            {
                //take without checking
                await pallet.DriveInTake(dbContext);
            }

            return pallet;
        }

        /// <summary>
        /// It is returned as an expression tree, so Entity Framework can translate it into the SQL
        /// of the pallet queries. In PaperRoll mode only pallets whose product type name equals the
        /// literal are kept; otherwise exactly those pallets are excluded.
        /// </summary>
        public static System.Linq.Expressions.Expression<System.Func<Pallet, bool>> WMSTypeWhereExpression
        {
            get
            {
                return WMSSessionInfos.WMSType != WMSType.PaperRoll
                    ? (x) => x.Product.ProductGroup.Material.ProductTypeIdComboBoxItem.Name != "Carta in Bobina"
                    : (x) => x.Product.ProductGroup.Material.ProductTypeIdComboBoxItem.Name == "Carta in Bobina";
            }
        }

        /// <summary>
        /// Returns the newest matching pallet, or null. By default it tries four queries and stops
        /// at the first hit. With onlyLookForDownloaded it searches downloaded pallets only, by
        /// Sscc and then by external reference, and loads fewer related rows.
        /// </summary>
        public static async Task<Pallet> TryGetPallet(ErpDatabaseContainer dbContext, string sscc, bool onlyLookForDownloaded = false)
        {
            // The scanned code is normalised first, and every query below compares against the
            // normalised value.
            sscc = await WMSPalletHelper.ParseStrangeSscc(dbContext, sscc);
            if (!onlyLookForDownloaded)
            {
                // Not-yet-downloaded pallets by Sscc come first. OrderByDescending on Id makes the
                // newest row win among duplicates; for example, rows with Id 10 (downloaded) and
                // Id 7 (not downloaded) return 7 here.
                var pallet = await dbContext.Pallets
                    .Where(x => x.Sscc == sscc && !x.IsDeleted && !x.HasBeenDownloaded)
                    .Where(WMSTypeWhereExpression)
                    .Include(x => x.Product)
                    .Include("DepositLocation.Deposit")
                    .Include("InboundProductTransactionRow.ProductTransaction.TransactionType")
                    .Include("OutboundProductTransactionRow.ProductTransaction.TransactionType")
                    .Include(x => x.ProductionOrderRow.Order)
                    .Include(x => x.PalletLocations)
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefaultAsync();

                if (pallet == null)
                {
                    // Second try: same Sscc including downloaded pallets, so a downloaded pallet
                    // is found only when no live one exists.
                    pallet = await dbContext.Pallets
                            .Where(x => x.Sscc == sscc && !x.IsDeleted)
                            .Where(WMSTypeWhereExpression)
                            .Include(x => x.Product)
                            .Include("DepositLocation.Deposit")
                            .Include("InboundProductTransactionRow.ProductTransaction.TransactionType")
                            .Include("OutboundProductTransactionRow.ProductTransaction.TransactionType")
                            .Include(x => x.ProductionOrderRow.Order)
                            .Include(x => x.PalletLocations)
                            .OrderByDescending(x => x.Id)
                            .FirstOrDefaultAsync();

                }

                if (pallet == null)
                {
                    // Third and fourth tries repeat the same pair of queries against
                    // ExternalReference instead of Sscc.
                    pallet = await dbContext.Pallets
                            .Where(x => x.ExternalReference == sscc && !x.IsDeleted && !x.HasBeenDownloaded)
                            .Where(WMSTypeWhereExpression)
                            .Include(x => x.Product)
                            .Include("DepositLocation.Deposit")
                            .Include("InboundProductTransactionRow.ProductTransaction.TransactionType")
                            .Include("OutboundProductTransactionRow.ProductTransaction.TransactionType")
                            .Include(x => x.ProductionOrderRow.Order)
                            .Include(x => x.PalletLocations)
                            .OrderByDescending(x => x.Id)
                            .FirstOrDefaultAsync();
                }

                if (pallet == null)
                {
                    pallet = await dbContext.Pallets
                            .Where(x => x.ExternalReference == sscc && !x.IsDeleted)
                            .Where(WMSTypeWhereExpression)
                            .Include(x => x.Product)
                            .Include("DepositLocation.Deposit")
                            .Include("InboundProductTransactionRow.ProductTransaction.TransactionType")
                            .Include("OutboundProductTransactionRow.ProductTransaction.TransactionType")
                            .Include(x => x.ProductionOrderRow.Order)
                            .Include(x => x.PalletLocations)
                            .OrderByDescending(x => x.Id)
                            .FirstOrDefaultAsync();
                }

                return pallet;
            }

            // The ?? runs the ExternalReference query only when no downloaded pallet matches by
            // Sscc. These queries do not load the production order row.
            return await dbContext.Pallets
                    .Where(x => x.Sscc == sscc && !x.IsDeleted && x.HasBeenDownloaded)
                    .Where(WMSTypeWhereExpression)
                    .Include(x => x.Product)
                    .Include("DepositLocation.Deposit")
                    .Include("OutboundProductTransactionRow.ProductTransaction.TransactionType")
                    .Include(x => x.PalletLocations)
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefaultAsync()
                ?? await dbContext.Pallets
                    .Where(x => x.ExternalReference == sscc && !x.IsDeleted && x.HasBeenDownloaded)
                    .Where(WMSTypeWhereExpression)
                    .Include(x => x.Product)
                    .Include("DepositLocation.Deposit")
                    .Include("OutboundProductTransactionRow.ProductTransaction.TransactionType")
                    .Include(x => x.PalletLocations)
                    .OrderByDescending(x => x.Id)
                    .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Expects a barcode of four dash-separated parts: customer code, transaction type code,
        /// year and document number. For example, "A-B-5-9" gives customer "A", type "B", year 5
        /// and number "9". Every failure shows a dialog and returns null, so a null result means
        /// the user has already been told.
        /// </summary>
        public async Task<ProductTransaction> _parseBufferReadAndGetProductTransaction(ErpDatabaseContainer dbContext, string barcodeRead)
        {
            if (string.IsNullOrWhiteSpace(barcodeRead) || !barcodeRead.Contains("-"))
            {
                await ShouldPerform(Resources.WMS_BaseFunctionality_WrongBarcodeFormat_Text, MessageDialogStyle.Affirmative);
                return null;
            }

            var comps = barcodeRead.Split('-');

            // A document number containing a dash produces more than four parts and is rejected. A
            // non-numeric year, as in "A-B-C-D", is rejected too.
            if (comps.Count() != 4 || !int.TryParse(comps[2], out var year))
            {
                await ShouldPerform(Resources.WMS_BaseFunctionality_WrongBarcodeFormat_Text, MessageDialogStyle.Affirmative);
                return null;
            }

            var item = new { CustomerCode = comps[0], TransactionTypeCode = comps[1], Year = year, DocumentNumber = comps[3] };

            var outboundTreatmentId = AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.TransactionTypeTreatments:Outbound");

            // The match must be a non-deleted outbound transaction with at least one non-deleted
            // pallet movement. Documents without movements are reported as not found.
            var productTransaction = await dbContext.ProductTransactions
                .Include(nameof(ProductTransaction.Customer))
                .Include(nameof(ProductTransaction.Carrier))
                .Include(nameof(ProductTransaction.Destination))
                .Include(nameof(ProductTransaction.PalletMovements))
                .Include(nameof(ProductTransaction.TransactionType))
                .FirstOrDefaultAsync(x => !x.IsDeleted
                    && x.DocumentNumber == item.DocumentNumber
                    && x.DocumentDate.Year == item.Year
                    && x.Customer.Code == item.CustomerCode
                    && x.TransactionType.Code == item.TransactionTypeCode
                    && x.PalletMovements.Any(xx => !xx.IsDeleted)
                    && x.TransactionType.TreatmentId == outboundTreatmentId);

            if (productTransaction == null)
            {
                await ShouldPerform(Resources.WMS_BaseFunctionality_DocumentNotFound_Text, MessageDialogStyle.Affirmative);
                return null;
            }

            var inboundTreatmentId = AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.TransactionTypeTreatments:Inbound");

            // This checks whether an inbound document with the same number, customer and year
            // already exists. A transaction without a customer is compared against customer id 0.
            var inboundProductTransaction = await dbContext.ProductTransactions
                .Include(nameof(ProductTransaction.TransactionType))
                .FirstOrDefaultAsync(x => !x.IsDeleted
                    && x.DocumentNumber == productTransaction.DocumentNumber
                    && x.CustomerId == productTransaction.CustomerId.GetValueOrDefault(0)
                    && x.DocumentDate.Year == productTransaction.DocumentDate.Year
                    && x.TransactionType.TreatmentId == inboundTreatmentId);

            if (inboundProductTransaction != null)
            {
                // The refusal names the existing inbound document by type, number and date.
                await ShouldPerform($"{Resources.WMS_BaseFunctionality_DocumentAlreadyCreated_Text} ({inboundProductTransaction.TransactionType.Description} - {inboundProductTransaction.DocumentNumber} - {inboundProductTransaction.DocumentDate:dd/MM/yyyy})", MessageDialogStyle.Affirmative);
                return null;
            }

            return productTransaction;
        }

        /// <summary>
        /// Resolves a scanned Sscc to a pallet that the current operation may use, and may change
        /// the database on the way: it confirms suspended pallets, removes trip or reservation
        /// links, transfers between deposits and records back-in-stock entries. Only the paths that
        /// end with the pallet ready for use return it; everything else returns null.
        /// </summary>
        public async Task<Pallet> _parseBufferReadAndGetPallet(ErpDatabaseContainer dbContext, string sscc, int? tripId = null, 
            int? transferHolderDepositId = null, int? reservationId = null, bool onlySuspended = false)
        {
            // These dialogs are closed before the checks. Any exception, such as one thrown when
            // the host is not open, is ignored so the scan can continue.
            try
            {
                DialogHost.Close("LocationDetail");
            }
            catch (Exception)
            {
            }
            try
            {
                DialogHost.Close("TripLoadDetail");
            }
            catch (Exception)
            {
            }

            // The location type read from the Quarantine setting is used below both to reject
            // pallets already there and to pick the target location for returned goods.
            var locationTypeId = AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.DepositLocationTypes:Quarantine");

            var pallet = await TryGetPallet(dbContext, sscc);

            // First throws when the setting row is missing, and Convert.ToDateTime parses it with
            // the current culture. Both happen before the pallet null check, so even an unknown
            // code requires the setting.
            var lastDate = Convert.ToDateTime(dbContext.Settings.First(x => x.Name == "LastProductsValues" 
                    && x.SettingCategory.Name == "DepositInformations").Value);

            if (pallet != null)
            {
                // In suspended-only mode, a pallet whose inbound row is already confirmed is
                // refused.
                if (onlySuspended && !pallet.InboundProductTransactionRow.IsSuspended)
                {
                    await ShouldPerform(Properties.Resources.Views_MainWindow_Menu_Items_ConfirmedPalletsReport_Text, MessageDialogStyle.Affirmative);
                    return null;
                }

                // Suspended pallets are confirmed automatically unless the licence's company code
                // is one of the three listed.
                if (pallet.InboundProductTransactionRow.IsSuspended 
                    && ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") != "LPZ" 
                    && ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") != "LPSA" 
                    && ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") != "LPCH")
                {
                    // IssueDate takes precedence over DocumentDate. The check is inclusive, so a
                    // document dated on the same day as lastDate is refused.
                    var docDate = pallet.InboundProductTransactionRow.ProductTransaction.IssueDate.HasValue
                        ? pallet.InboundProductTransactionRow.ProductTransaction.IssueDate.Value
                        : pallet.InboundProductTransactionRow.ProductTransaction.DocumentDate;

                    if (docDate <= lastDate)
                    {
                        var message = string.Format(Resources.WMS_ParseBuffer_SuspendedPallet_LastProductsValuesWarning,
                            pallet.InboundProductTransactionRow.ProductTransaction.DocumentNumber,
                            $"{docDate:dd/MM/yyyy}", $"{lastDate:dd/MM/yyyy}");

                        await ShouldPerform(message, MessageDialogStyle.Affirmative);
                        return null;
                    }
                    else
                    {
                        if (!await pallet.ConfirmPallet(dbContext))
                        {
                            await ShouldPerform(Resources.Default_Notifications_ErrorSaving_Text,
                                MessageDialogStyle.Affirmative);
                            return null;
                        }
                    }
                }

                // A pallet already in a location of that type is refused. The message is built
                // from its outbound document.
                if (pallet.DepositLocation.LocationTypeId == locationTypeId)
                {
                    await ShouldPerform(string.Format(Resources.WMS_ParseBuffer_ShippedPallet, pallet.Sscc,
                            Environment.NewLine, pallet.OutboundProductTransactionRow.ProductTransaction.TransactionType.Description,
                            pallet.OutboundProductTransactionRow.ProductTransaction.DocumentNumber, Environment.NewLine),
                        MessageDialogStyle.Affirmative);
                    return null;
                }

                // Every path inside this block returns, because the two deposit comparisons below
                // cover both cases. The downloaded checks further down are therefore reached only
                // by downloaded pallets.
                if (!pallet.HasBeenDownloaded)
                {
                    // Only trip rows whose trip has no non-deleted product transaction count as
                    // loads that have not yet been documented.
                    var tripRowPallet = await dbContext.TripRowPallets
                        .Where(x => x.PalletId == pallet.Id && !x.IsDeleted && !x.TripRow.Trip.ProductTransactions
                            .Any(y => !y.IsDeleted))
                        .Include(x => x.TripRow)
                        .FirstOrDefaultAsync();
                    if (tripRowPallet != null)
                    {
                        // A rescan of a pallet on the same trip returns null. The warning is shown
                        // only when the setting asks for it.
                        if (tripRowPallet.TripRow.TripId == tripId)
                        {
                            if (AppSettings.GetValue<bool>("WMS.ShouldWarnIfScanningAnSsccAlreadyLoadedInTrip"))
                            {
                                await ShouldPerform(Resources.WMS_ParseBuffer_PallerAlreadyLoadedInTrip,
                                    MessageDialogStyle.Affirmative);
                            }
                            return null;
                        }

                        if (await ShouldPerform(Resources.WMS_ParseBuffer_TripLoadedPallet,
                            MessageDialogStyle.AffirmativeAndNegative))
                        {
                            // When the user agrees, the trip row is soft-deleted and a location
                            // entry is recorded at the unchanged location, with user id 0 when no
                            // user is logged in, before saving.
                            tripRowPallet.IsDeleted = true;
                            pallet.CreatePalletLocation(pallet.DepositLocationId, WMSSessionInfos.UserModel?.Entity?.Id ?? 0, null, dbContext);
                            await dbContext.SaveChangesAsync();

                            await TryLightUpLocation(dbContext, pallet.DepositLocationId);

                            return pallet;
                        }

                        return null;
                    }

                    //check if pallet is in a reservation
                    var ReservationRowPallet = await dbContext.ReservationRowPallets
                        .Where(x => x.PalletId == pallet.Id && !x.IsDeleted)
                        .Include(x => x.ReservationRow)
                        .FirstOrDefaultAsync();
                    if (ReservationRowPallet != null)
                    {
                        // A pallet already in the same reservation is ignored silently. One in
                        // another reservation can be detached after confirmation.
                        if (ReservationRowPallet.ReservationRow.ReservationId == reservationId)
                        {
                            return null;
                        }

                        if (await ShouldPerform("Già in un impegno, rimuovere?",
                            MessageDialogStyle.AffirmativeAndNegative))
                        {
                            ReservationRowPallet.IsDeleted = true;
                            await dbContext.SaveChangesAsync();

                            await TryLightUpLocation(dbContext, pallet.DepositLocationId);

                            return pallet;
                        }

                        return null;
                    }

                    if (transferHolderDepositId.HasValue)
                    {
                        // The customer comes from the pallet's production order. Zero means the
                        // pallet has no order row, and the check is skipped.
                        var palletCustomerid = pallet.ProductionOrderRow?.Order.CustomerId ?? 0;
                        if (!palletCustomerid.IsNullOrZero())
                        {
                            var customerDeposit = dbContext.Customers
                                .Where(x => x.Id == palletCustomerid)
                                .Select(x => x.DepositId)
                                .FirstOrDefault();
                            // Every listed customer already has DepositId equal to the holder
                            // deposit. The test is therefore true when another active customer
                            // uses that deposit and it differs from the pallet customer's own
                            // deposit. For example, a holder deposit 5 used by another customer
                            // and a pallet customer on deposit 3 is refused, while a pallet
                            // customer on deposit 5 passes.
                            if ((await dbContext.Customers.Where(x => !x.IsDeleted && x.IsActive)
                                    .Where(x => x.DepositId == transferHolderDepositId)
                                    .Where(x => x.Id != palletCustomerid).ToListAsync())
                                .Any(x => x.DepositId != customerDeposit))
                            {
                                await ShouldPerform(Resources.WMS_ParseBuffer_CannotTrasferCustomerDeposit, MessageDialogStyle.Affirmative);
                                return null;
                            }
                        }
                    }

                    // A pallet in the session's deposit is accepted as it is.
                    if (pallet.DepositLocation.DepositId == WMSSessionInfos.DepositId)
                    {
                        await TryLightUpLocation(dbContext, pallet.DepositLocationId);

                        return pallet;
                    }

                    // The pallet is already in the target holder deposit. The message reads
                    // ProductionOrderRow, and the row number is shown one-based with two digits,
                    // e.g. RowNumber 4 on order 123 gives "123.05"; a pallet with no order row
                    // shows an empty order.
                    if (transferHolderDepositId.HasValue && pallet.DepositLocation.DepositId == transferHolderDepositId.Value)
                    {
                        // FirstAsync throws if the holder deposit id has no matching row.
                        var holderDepositDescription = await dbContext.Deposits.Where(x => x.Id == transferHolderDepositId.Value).Select(x => x.Description).FirstAsync();
                        await ShouldPerform(
                                string.Format(Resources.WMS_ParseBuffer_PalletAlreadyLoadedInHolderDeposit, pallet.Sscc, pallet.ProductionOrderRow == null ? string.Empty : pallet.ProductionOrderRow.Order.DocumentNumber + "." + (pallet.ProductionOrderRow.RowNumber + 1).ToString("00"), Environment.NewLine, holderDepositDescription),
                                MessageDialogStyle.Affirmative);
                        return null;
                    }

                    if (pallet.DepositLocation.DepositId != WMSSessionInfos.DepositId)
                    {
                        // A pallet in another deposit can be moved into the session's deposit only
                        // after confirmation. A failed transfer shows the saving error.
                        if (await ShouldPerform(
                                string.Format(Resources.WMS_ParseBuffer_ToTransferPallet, pallet.DepositLocation.Deposit.Code, pallet.DepositLocation.Deposit.Description),
                                MessageDialogStyle.AffirmativeAndNegative))
                        {
                            if (!await pallet.TransferTo(WMSSessionInfos.DepositId, pallet.DepositLocation.DepositId, dbContext))
                            {
                                await ShouldPerform(Resources.Default_Notifications_ErrorSaving_Text,
                                    MessageDialogStyle.Affirmative);
                                return null;
                            }

                            await TryLightUpLocation(dbContext, pallet.DepositLocationId);

                            return pallet;
                        }

                        return null;
                    }
                }

                if (pallet.HasBeenDownloaded)
                {
                    // Downloaded pallets are handled by the treatment of their outbound document.
                    // Treatments other than transformation and outbound fall through to the final
                    // null.
                    if (pallet.OutboundProductTransactionRow.ProductTransaction.TransactionType.TreatmentId ==
                        AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.TransactionTypeTreatments:Transformation"))
                    {
                        // The same inclusive date check applies here: a transformation dated on or
                        // before lastDate cannot be undone.
                        if (pallet.OutboundProductTransactionRow.ProductTransaction.DocumentDate <= lastDate)
                        {
                            var message = string.Format(Resources.WMS_ParseBuffer_DownloadedPallet_LastProductsValuesWarning,
                                $"{pallet.OutboundProductTransactionRow.ProductTransaction.DocumentDate:dd/MM/yyyy}",
                                pallet.OutboundProductTransactionRow.ProductTransaction.DocumentNumber, Environment.NewLine,
                                $"{lastDate:dd/MM/yyyy}", Environment.NewLine);

                            await ShouldPerform(message, MessageDialogStyle.Affirmative);

                            return null;
                        }

                        if (await ShouldPerform(string.Format(Resources.WMS_ParseBuffer_DownloadedPallet, pallet.Sscc,
                                pallet.OutboundProductTransactionRow.ProductTransaction.TransactionType.Description,
                                pallet.OutboundProductTransactionRow.ProductTransaction.DocumentNumber,
                                Environment.NewLine),
                            MessageDialogStyle.AffirmativeAndNegative))
                        {
                            // Saving is deferred, so the removal is stored by the single
                            // SaveChangesAsync below.
                            pallet.RemoveFromTransformation(pallet.OutboundProductTransactionRow, dbContext,
                                skipSaveChanges: true);
                            await dbContext.SaveChangesAsync();
                            await Task.Delay(100);

                            await TryLightUpLocation(dbContext, pallet.DepositLocationId);

                            return pallet;
                        }

                        return null;
                    }

                    if (pallet.OutboundProductTransactionRow.ProductTransaction.TransactionType.TreatmentId ==
                        AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.TransactionTypeTreatments:Outbound"))
                    {
                        // Even when the prompt returns true, the method still returns null, so the
                        // caller never receives a shipped pallet. It only records it as back in
                        // stock.
                        if (await ShouldPerform(string.Format(Resources.WMS_ParseBuffer_ShippedPallet, pallet.Sscc,
                                Environment.NewLine,
                                pallet.OutboundProductTransactionRow.ProductTransaction.TransactionType.Description,
                                pallet.OutboundProductTransactionRow.ProductTransaction.DocumentNumber,
                                Environment.NewLine),
                            MessageDialogStyle.Affirmative))
                        {
                            // The first location of the quarantine-setting type in the session's
                            // deposit receives the pallet. If the deposit has none, nothing is
                            // recorded.
                            var depositLocation = await dbContext.DepositLocations.Where(
                                x => x.DepositId == WMSSessionInfos.DepositId && x.LocationTypeId == locationTypeId)
                                .FirstOrDefaultAsync();
                            if (depositLocation != null)
                            {
                                // The entry links the pallet to the outbound row it left with.
                                // Managed starts false.
                                var insertedPallet = new BackInStockPallet()
                                {
                                    PalletId = pallet.Id,
                                    OutboundProductTransactionRowId = pallet.OutboundProductTransactionRowId.Value,
                                    Managed = false
                                };

                                dbContext.BackInStockPallets.Add(insertedPallet);
                                pallet.ChangeLocation(depositLocation.Id);

                                await TryLightUpLocation(dbContext, pallet.DepositLocationId);

                                await dbContext.SaveChangesAsync();
                            }
                        }

                        return null;
                    }
                }
            }
            else
            {
                // An unknown code is reported only for one licensed company code; for any other it
                // yields null silently.
                if (ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "ZALDAREN")
                {
                    await ShouldPerform(string.Format(Resources.WMS_ParseBuffer_MissingPallet, sscc), MessageDialogStyle.Affirmative);
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Shows a prompt over the main window with the warning title from the resources. The
        /// AffirmativeAndNegative style is used where the returned bool decides whether to go on.
        /// </summary>
        public async Task<bool> ShouldPerform(string message, MessageDialogStyle messageDialogStyle) =>
            await DialogsManager.PromptYesNoDialog(Application.Current.MainWindow as MetroWindow, Resources.WMS_ParseBuffer_Warning, message, messageDialogStyle);

        /// <summary>
        /// Looks up a location by code among the non-deleted locations of the session's deposit. It
        /// returns null when there is no match. It is protected for use by subclasses.
        /// </summary>
        protected Task<DepositLocation> _getDepositLocation(string code, ErpDatabaseContainer dbContext)
        {
            return dbContext.DepositLocations.Where(x => x.Code == code 
            && x.DepositId == WMSSessionInfos.DepositId && !x.IsDeleted)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Highlights the location with the given id on the warehouse map. It does nothing when
        /// there is no map, or when the id has no location or its code is null or empty.
        /// </summary>
        public async Task TryLightUpLocation(ErpDatabaseContainer dbContext, int depositLocationId)
        {
            if (GetWarehouseMapViewModel != null)
            {
                var vm = GetWarehouseMapViewModel();
                if (vm != null)
                {
                    var locationCode = await dbContext.DepositLocations.Where(x => x.Id == depositLocationId).Select(x => x.Code).FirstOrDefaultAsync();

                    if (!string.IsNullOrEmpty(locationCode)) vm.LightUpLocation(locationCode);
                }
            }
        }
    }
}

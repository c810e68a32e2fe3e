/*
 * Puts pallets that have already gone out back into stock. Each scanned value is taken as a pallet
 * code. A pallet that was downloaded on an outbound-treatment transaction gets a BackInStockPallet
 * record and is moved to the session deposit's quarantine location. All non-Waiting readings share
 * one context inside the execution strategy. Each reading goes Processing, then Processed or
 * Failed, and is then passed to onBufferRead. Changes are saved per pallet, so pallets already
 * returned stay returned when a later reading fails.
 */
using Jalvovik.WMS.Extensions;
using Jalvovik.WMS.Properties;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using ERP.Database;
using ERP.Domain;
using ERP.Domain.Components;
using MahApps.Metro.Controls.Dialogs;
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.Functionalities
{
    public class ReturnFunctionalityViewModel : BaseFunctionalityViewModel
    {
        public ReturnFunctionalityViewModel()
        {

        }

        public override async Task ParseBuffer(ObservableCollection<BufferReading> bufferReadings, Action<BufferReading> onBufferRead)
        {
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager
                       .ConnectionStringsManager.SelectedConnectionString))
                {
                    // Waiting readings are skipped. Every other reading is handled again,
                    // including ones already marked Processed or Failed.
                    foreach (var bufferReading in bufferReadings.Where(x => x.ReadingStatus != ReadingStatus.Waiting)
                                 .ToList())
                    {
                        bufferReading.SetStatus(ReadingStatus.Processing);
                        // Each status change is followed by a 100 ms pause, so every reading adds
                        // about 200 ms to the pass.
                        await Task.Delay(100);

                        var pallet = await _parseBufferReadAndGetPallet(dbContext, bufferReading.Value);

                        if (pallet == null)
                        {
                            bufferReading.SetStatus(ReadingStatus.Failed);
                            await Task.Delay(100);
                        }
                        else
                        {
                            bufferReading.SetStatus(ReadingStatus.Processed);
                            await Task.Delay(100);
                        }

                        onBufferRead(bufferReading);
                    }

                    return;
                }
            }, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the pallet only when it was put back into stock. Otherwise it shows a dialog and
        /// returns null, which the caller turns into Failed.
        /// </summary>
        private async Task<Pallet> _parseBufferReadAndGetPallet(ErpDatabaseContainer dbContext, string sscc)
        {
            // Both the quarantine location type id and the outbound treatment id below come from
            // configuration.
            var locationTypeId = AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.DepositLocationTypes:Quarantine");

            var pallet = await TryGetPallet(dbContext, sscc, true);

            // All three conditions must hold: the pallet exists, HasBeenDownloaded is true, and
            // its outbound row's transaction type carries the outbound treatment. Because the
            // chain is navigated directly, a downloaded pallet must have its
            // OutboundProductTransactionRow present.
            if (pallet != null && pallet.HasBeenDownloaded &&
                pallet.OutboundProductTransactionRow.ProductTransaction.TransactionType.TreatmentId ==
                AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.TransactionTypeTreatments:Outbound"))
            {

                // FirstAsync throws when the session deposit has no quarantine location. That
                // exception leaves this method instead of producing a Failed status.
                var depositLocation = await dbContext.DepositLocations.Where(x => x.DepositId == WMSSessionInfos.DepositId 
                && x.LocationTypeId == locationTypeId).FirstAsync();

                // OutboundProductTransactionRowId.Value throws if the id is null.
                var backInStockPallet = new BackInStockPallet
                {
                    PalletId = pallet.Id,
                    OutboundProductTransactionRowId = pallet.OutboundProductTransactionRowId.Value,
                    Managed = false
                };


                dbContext.BackInStockPallets.Add(backInStockPallet);
                pallet.ChangeLocation(depositLocation.Id);
                // The new record and the location change are written together by the single
                // SaveChangesAsync that follows the light-up call.
                await TryLightUpLocation(dbContext, pallet.DepositLocationId);
                await dbContext.SaveChangesAsync();

                return pallet;
            }

            // Any failed condition, including a code with no pallet, shows one affirmative dialog
            // per reading before returning null.
            await ShouldPerform(Resources.WMS_ParseBuffer_NotAvailableForReturn, MessageDialogStyle.Affirmative);
            return null;
        }

        public override void ResetDescription()
        {
            Description = Resources.WMS_FunctionalityDescription_Return;
        }
    }
}

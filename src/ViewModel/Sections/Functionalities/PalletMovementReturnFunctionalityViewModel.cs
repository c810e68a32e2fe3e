/*
 * Handles scanned buffer readings for a pallet movement return. Each reading's value is resolved
 * to a product transaction by the shared base parser. The return view model then loads that
 * transaction's infos and pallets. The reading is marked Processed or Failed and reported through
 * the callback, and one database context serves the whole batch inside a single
 * WMSExecutionStrategy run.
 */
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.PalletMovementReturn;
using ERP.Database;
using ERP.Domain;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.Functionalities
{
    public class PalletMovementReturnFunctionalityViewModel : BaseFunctionalityViewModel
    {

        #region Property

        /// <summary>
        /// Receives the transaction of each resolved reading; the bool it returns decides between
        /// Processed and Failed.
        /// </summary>
        private PalletMovementReturnViewModel _palletMovementReturnViewModel;

        #endregion

        public PalletMovementReturnFunctionalityViewModel(
            PalletMovementReturnViewModel palletMovementReturnViewModel)
        {
            _palletMovementReturnViewModel = palletMovementReturnViewModel;
        }


        public override async Task ParseBuffer(
            ObservableCollection<BufferReading> bufferReadings,
            Action<BufferReading> onBufferRead)
        {
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                {
                    // Iterates a snapshot, so awaited work can change the collection without
                    // invalidating the enumerator. Each reading gets exactly one onBufferRead
                    // call: continue skips the Failed branch after success, and every other path
                    // falls through to it.
                    foreach (var bufferReading in bufferReadings.ToList())
                    {
                        var productTransaction = await ParseBufferReadAndGetProductTransaction(dbContext, bufferReading.Value);

                        if (productTransaction != null)
                        {
                            // Processing is set only once a transaction is found, so an unresolved
                            // value goes straight to Failed.
                            bufferReading.SetStatus(ReadingStatus.Processing);

                            if (await _palletMovementReturnViewModel.LoadInfosAndPallets(productTransaction))
                            {
                                bufferReading.SetStatus(ReadingStatus.Processed);
                                onBufferRead(bufferReading);
                                continue;
                            }
                        }

                        bufferReading.SetStatus(ReadingStatus.Failed);
                        onBufferRead(bufferReading);
                    }
                }
            }, CancellationToken.None).ConfigureAwait(false);
        }

        /// <summary>
        /// Leaves Description unchanged, because there is no text to refresh here.
        /// </summary>
        public override void ResetDescription()
        {
        }
    }
}

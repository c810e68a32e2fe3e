/*
 * Feeds scanned pallets into a transfer list. Each value is resolved to a pallet, with the holder
 * deposit id passed as a named argument, and a found pallet is offered to
 * TransfersViewModel.AddToList. A reading is Processed only when both steps succeed and Failed
 * otherwise. In either case it reaches onBufferRead once per pass. DepositDescription feeds the
 * displayed Description through InvokeResetDescription.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jalvovik.WMS.Properties;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModel.Sections.Transfers;
using ERP.Database;
using ERP.Domain;

namespace Jalvovik.WMS.ViewModel.Sections.Functionalities
{
    public class TransferFunctionalityViewModel : BaseFunctionalityViewModel
    {
        public int HolderDepositId { get; set; }


        private string _depositDescription;
        public string DepositDescription
        {
            get => _depositDescription;
            // Setting the value refreshes Description at once, including the first assignment in
            // the constructor.
            set
            {
                _depositDescription = value;
                InvokeResetDescription();
            }
        }

        private TransfersViewModel _transfersViewModel;

        /// <summary>
        /// DepositDescription is assigned before _transfersViewModel, so the reset it triggers runs
        /// while the transfers view model is still unset. ResetDescription reads only
        /// DepositDescription, so this order is harmless.
        /// </summary>
        public TransferFunctionalityViewModel(int holderDepositId, string depositDescription,
            TransfersViewModel transfersViewModel)
        {
            HolderDepositId = holderDepositId;
            DepositDescription = depositDescription;
            _transfersViewModel = transfersViewModel;
        }

        public override async Task ParseBuffer(ObservableCollection<BufferReading> bufferReadings,
            Action<BufferReading> onBufferRead)
        {
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager
                       .ConnectionStringsManager.SelectedConnectionString))
                {
                    foreach (var bufferReading in bufferReadings.ToList())
                    {
                        // The status becomes Processing only after a pallet is found, so an
                        // unknown code goes straight to Failed.
                        var pallet = await ParseBufferReadAndGetPallet(dbContext, bufferReading.Value,
                            transferHolderDepositId: HolderDepositId);

                        if (pallet != null)
                        {
                            bufferReading.SetStatus(ReadingStatus.Processing);

                            if (await _transfersViewModel.AddToList(pallet))
                            {
                                bufferReading.SetStatus(ReadingStatus.Processed);
                                onBufferRead(bufferReading);

                                // Skips the Failed branch below, which therefore covers both a
                                // missing pallet and a rejected AddToList.
                                continue;
                            }

                        }

                        bufferReading.SetStatus(ReadingStatus.Failed);
                        onBufferRead(bufferReading);
                    }

                    return;
                }
            }, CancellationToken.None).ConfigureAwait(false);
        }

        public override void ResetDescription()
        {
            // A null description is shown as an empty string.
            Description = DepositDescription ?? "";
        }
    }
}

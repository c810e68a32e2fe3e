/*
 * Passes each scanned reading's raw value, one at a time, to the universal roll inbound view model
 * that a provider delegate returns. The whole batch runs inside a WMSExecutionStrategy run.
 * Nothing is parsed here, and a reading is marked Processed once that call completes. The
 * description is a fixed resource text.
 */
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModels.Inventory;
using ERP.Database;
using ERP.Domain;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.Functionalities
{
    public class UniversalRollInboundFunctionalityViewModel : BaseFunctionalityViewModel
    {

        #region Property

        /// <summary>
        /// A plain auto-property, so replacing the provider triggers no description refresh.
        /// </summary>
        public Func<UniversalRollInboundViewModel> GetUniversalRollInboundViewModel { get; set; }

        #endregion

        public UniversalRollInboundFunctionalityViewModel(
            Func<UniversalRollInboundViewModel> getUniversalRollInboundViewModel)
        {
            GetUniversalRollInboundViewModel = getUniversalRollInboundViewModel;
        }

        public override async Task ParseBuffer(
            ObservableCollection<BufferReading> bufferReadings,
            Action<BufferReading> onBufferRead)
        {
            // A null provider or a null result skips the whole batch, leaving statuses unchanged
            // and the callback uncalled.
            if (GetUniversalRollInboundViewModel != null &&
                GetUniversalRollInboundViewModel() is UniversalRollInboundViewModel universalRollInboundViewModel)
            {
                await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
                {
                    using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                    {
                        var bufferReadingsToProcess = bufferReadings.ToList();
                        foreach (var bufferReading in bufferReadingsToProcess)
                        {
                            bufferReading.SetStatus(ReadingStatus.Processing);
                            // The awaited result is not inspected. A reading becomes Processed
                            // whenever this call returns without throwing, so this path has no
                            // Failed status.
                            await universalRollInboundViewModel.ReadPallet(bufferReading.Value);
                            bufferReading.SetStatus(ReadingStatus.Processed);
                            onBufferRead(bufferReading);
                        }
                    }
                }, CancellationToken.None).ConfigureAwait(false);
            }
        }

        public override void ResetDescription()
        {
            Description = Properties.Resources.WMS_FunctionalityType_UniversalRollInbound;
        }
    }
}

using Jalvovik.WMS.Extensions;
using Jalvovik.WMS.Properties;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using ERP.Database;
using ERP.Domain;
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModel.Sections.Functionalities
{
    /// <summary>
    /// Scan mode for moving pallets: scanned pallets wait in the buffer until a location code of the
    /// session's deposit is scanned, then all of them are moved there. With onlySuspended only
    /// fresh pallets (suspended inbound rows) are accepted.
    /// </summary>
    public class LocationSwitchFunctionalityViewModel : BaseFunctionalityViewModel
    {
        private readonly bool _onlySuspended;

        public LocationSwitchFunctionalityViewModel(bool onlySuspended)
        {
            _onlySuspended = onlySuspended;
            // The base constructor reset the description before the flag was set.
            InvokeResetDescription();
        }

        public override async Task ParseBuffer(ObservableCollection<BufferReading> bufferReadings,
            Action<BufferReading> onBufferRead)
        {
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {
                using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager
                       .ConnectionStringsManager.SelectedConnectionString))
                {
                    // Waiting readings are pallets parked by an earlier pass, so only new scans are
                    // examined. New reads are inserted at the front, so the list is walked oldest
                    // first: pallets scanned before a location are parked before it is handled.
                    foreach (var bufferReading in bufferReadings.Where(x => x.ReadingStatus != ReadingStatus.Waiting).Reverse().ToList())
                    {
                        bufferReading.SetStatus(ReadingStatus.Processing);

                        var depositLocation = await _getDepositLocation(bufferReading.Value, dbContext);

                        if (depositLocation == null)
                        {
                            var pallet = await ParseBufferReadAndGetPallet(dbContext, bufferReading.Value,
                                onlySuspended: _onlySuspended);

                            if (pallet != null)
                            {
                                // Parked as Waiting with the pallet attached until a location is
                                // scanned.
                                bufferReading.SetStatus(ReadingStatus.Waiting);
                                bufferReading.RelatedObject = pallet;
                            }
                            else
                            {
                                bufferReading.SetStatus(ReadingStatus.Failed);
                                onBufferRead(bufferReading);
                            }

                            continue;
                        }

                        var palletBufferReadings = bufferReadings.Where(x => x.RelatedObject is Pallet).ToList();

                        // A location scan with no parked pallet has nothing to move.
                        if (!palletBufferReadings.Any())
                        {
                            bufferReading.SetStatus(ReadingStatus.Failed);
                            onBufferRead(bufferReading);
                            continue;
                        }

                        foreach (var palletBufferReading in palletBufferReadings)
                        {
                            // Parked pallets may come from an earlier pass's context, so each one is
                            // loaded again in this one.
                            var palletId = ((Pallet)palletBufferReading.RelatedObject).Id;
                            var pallet = await dbContext.Pallets.FirstAsync(x => x.Id == palletId);

                            pallet.ChangeLocation(depositLocation.Id);
                            if (depositLocation.IsDriveIn)
                            {
                                await pallet.DriveInPut(depositLocation.Id, dbContext);
                            }
                        }

                        await dbContext.SaveChangesAsync();
                        await TryLightUpLocation(dbContext, depositLocation.Id);

                        // The readings are reported only once the move is saved.
                        foreach (var palletBufferReading in palletBufferReadings)
                        {
                            palletBufferReading.SetStatus(ReadingStatus.Processed);
                            onBufferRead(palletBufferReading);
                        }

                        bufferReading.SetStatus(ReadingStatus.Processed);
                        onBufferRead(bufferReading);
                    }
                }
            }, CancellationToken.None).ConfigureAwait(false);
        }

        public override void ResetDescription()
        {
            Description = _onlySuspended ? Resources.WMS_FunctionalityType_FreshPallets : Resources.WMS_FunctionalityType_LocationChange;
        }
    }
}

/*
 * Routes each scanned value for the inventory screen. A value that matches a deposit location sets
 * the inventory's location, but only while none is set yet. Any other value is looked up as a
 * pallet and handed to the inventory reads view model. One database context, created inside the
 * execution strategy's delegate, serves the whole pass. Each reading is marked Processing, then
 * Processed or Failed, before onBufferRead receives it. When the factory is null or returns null,
 * nothing is done.
 */
using Jalvovik.WMS.Properties;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModels.Inventory;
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
    public class InventoryFunctionalityViewModel : BaseFunctionalityViewModel
    {
        /// <summary>
        /// A factory rather than an instance, so each pass works on whichever inventory view model
        /// the factory returns at that moment. It may be null or return null.
        /// </summary>
        public Func<InventoryReadsViewModel> GetInventoryReadsViewModel { get; set; }

        public InventoryFunctionalityViewModel(Func<InventoryReadsViewModel> getInventoryReadsViewModel)
        {
            GetInventoryReadsViewModel = getInventoryReadsViewModel;
        }

        public override async Task ParseBuffer(ObservableCollection<BufferReading> bufferReadings,
            Action<BufferReading> onBufferRead)
        {
            if (GetInventoryReadsViewModel != null && GetInventoryReadsViewModel.Invoke() != null)
            {
                var inventoryViewModel = GetInventoryReadsViewModel.Invoke();

                // The context is created inside the delegate, so every time the strategy runs the
                // delegate it gets a new context.
                await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
                {
                    using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager
                    .ConnectionStringsManager.SelectedConnectionString))
                    {
                        // ToList snapshots the collection, so the loop does not enumerate the live
                        // collection across the awaits. Every reading is handled whatever its
                        // current status; Waiting ones are not skipped.
                        foreach (var bufferReading in bufferReadings.ToList())
                        {
                            bufferReading.SetStatus(ReadingStatus.Processing);

                            var depositLocation = await _getDepositLocation(bufferReading.Value, dbContext);

                            if (depositLocation != null)
                            {
                                // The first location scan wins. Once the inventory holds a
                                // DepositLocationId, any later location scan is marked Failed and
                                // does not replace it.
                                if (!inventoryViewModel.Inventory.DepositLocationId.HasValue)
                                {
                                    inventoryViewModel.SelectedDepositLocation = depositLocation;
                                    bufferReading.SetStatus(ReadingStatus.Processed);
                                }
                                else
                                {
                                    bufferReading.SetStatus(ReadingStatus.Failed);
                                }

                                onBufferRead(bufferReading);
                            }
                            else
                            {

                                // Any value that is not a location is treated as a pallet code.
                                // The pallet may be null and is still passed along with the raw
                                // value. The reading is marked Processed whatever ReadPallet
                                // returns.
                                var pallet = await TryGetPallet(dbContext, bufferReading.Value, false);
                                await inventoryViewModel.ReadPallet(bufferReading.Value, pallet);

                                bufferReading.SetStatus(ReadingStatus.Processed);
                                onBufferRead(bufferReading);
                            }
                        }

                        return;
                    }
                }, CancellationToken.None).ConfigureAwait(false);
            }
        }

        public override void ResetDescription()
        {
            Description = Resources.WMS_FunctionalityDescription_Inventory;
        }
    }
}

/*
 * Keeps an observable list of inventory items matched to the database view. On each timer tick
 * (interval 5 here) it reloads every item and reconciles the list in place instead of replacing
 * it, so bound views see only inserts and removals. Each reload runs through a retrying execution
 * strategy.
 */
using Jalvovik.WMS.Models;
using Jalvovik.WMS.ViewModel;
using ERP.Database;
using ERP.Database.Views;
using ERP.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModels.Inventory
{
    public class InventoriesViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing list, created lazily by the Inventories getter on first read.
        /// </summary>
        public ObservableCollection<ERP.Database.Views.InventoryItem> _inventories;
        public ObservableCollection<ERP.Database.Views.InventoryItem> Inventories
        {
            get
            {
                if (_inventories == null)
                {
                    _inventories = new ObservableCollection<ERP.Database.Views.InventoryItem>();
                }
                return _inventories;
            }
        }

        public InventoriesViewModel() : base(validationTimerInterval: 5) 
        {            
            PerformFirstTick();
        }

        public override async Task OnValidationTickElapsed()
        {
            await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
            {                
                // The context is created inside the delegate, so each attempt by the execution
                // strategy gets a fresh connection.
                using (var dbContext = new ViewsDbContext(DatabaseContextManager.ConnectionStringsManager.SelectedViewsConnectionString))
                {
                    // Snapshot the current ids before inserting, so new items are compared only
                    // against what the list held before this tick.
                    var inventoryIds = Inventories.Select(z => z.Id).ToList();
                    var inventories = await InventoryItemWrapper.GetInventories(dbContext);
                    foreach (var inventory in inventories)
                    {
                        if (!inventoryIds.Contains(inventory.Id))
                        {
                            // Inserting at index 0 puts new items on top. Two new items A then B
                            // end up as B, A.
                            Inventories.Insert(0, inventory);
                        }
                    }

                    // Ids still in the list but absent from the fresh load are the ones to drop.
                    var missingInventoryIds = Inventories.Select(x => x.Id).Where(y => !inventories.Select(x => x.Id).Contains(y)).ToList();
                    // Iterates a copy because removing from the collection while enumerating it
                    // directly would throw.
                    foreach (var inventory in Inventories.ToList())
                    {
                        if (missingInventoryIds.Contains(inventory.Id))
                        {
                            Inventories.Remove(inventory);
                        }
                    }
                }
            }, CancellationToken.None);

        }
    }
}

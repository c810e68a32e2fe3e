/*
 * Static queries read inventory items, with their read items, from the views context. Results are
 * limited to the session's deposit and ordered by DateTime.
 */
using Jalvovik.WMS.ViewModel;
using ERP.Database.Views;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvovik.WMS.Models
{
    public class InventoryItemWrapper : BaseItem
    {
        public static async Task<InventoryItem> GetInventory(ViewsDbContext dbContext, int id) => (await GetInventories(dbContext, x => x.Id == id)).FirstOrDefault();
        public static async Task<List<InventoryItem>> GetInventories(ViewsDbContext dbContext, System.Linq.Expressions.Expression<Func<InventoryItem, bool>> expression = null)
        {
            // With no filter, only inventories not closed and with Status 0 are returned; the
            // deposit filter applies in every case.
            if (expression == null) expression = x => x.IsClosed == false && x.Status == 0;

            return await dbContext.InventoriesEditableList.Include("InventoryReadItems").Where(x => x.DepositId == WMSSessionInfos.DepositId).Where(expression).OrderBy(x => x.DateTime).ToListAsync();
        }
    }
}

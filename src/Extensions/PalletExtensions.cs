/*
 * Extends the Pallet entity with warehouse moves that stamp the current session user's id, or 0
 * when no user is logged in. Location changes and transfers delegate to the domain-layer
 * PalletExtensions, and the transfer then saves through the passed context inside an execution
 * strategy. The drive-in methods treat DriveInIndex as a stack position within one deposit
 * location. They count only pallets that are not deleted, not downloaded and have an index, and
 * each mutator saves the shared context itself.
 */
using ERP.Database;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvovik.WMS.Extensions
{
    public static class PalletExtensions
    {
        public static void ChangeLocation(this Pallet pallet, Int32 locationId)
        {
            ERP.Domain.Extensions.PalletExtensions.ChangeLocation(pallet, locationId, Jalvovik.WMS.ViewModel.WMSSessionInfos.UserModel?.Entity.Id ?? 0);
        }
        /// <summary>
        /// Returns false without saving when the domain transfer refuses. The whole delegate,
        /// including the save, runs under a strategy built with 10 attempts spaced 10 seconds
        /// apart.
        /// </summary>
        public static async Task<Boolean> TransferTo(this Pallet toTransferPallet, Int32 holderDepositId, Int32 depositId, ErpDatabaseContainer dbContext, Boolean shouldEnumerateDocument = false)
        {
            System.TimeSpan timeBetweenRetries = TimeSpan.FromSeconds(10);
            int attempts = 10;
            var executionStrategy = new WMSExecutionStrategy(attempts, timeBetweenRetries);
            return await executionStrategy.ExecuteAsync(async () =>
            {
                if (!await ERP.Domain.Extensions.PalletExtensions.TransferTo(toTransferPallet, holderDepositId, depositId, Jalvovik.WMS.ViewModel.WMSSessionInfos.UserModel?.Entity.Id ?? 0 , dbContext, shouldEnumerateDocument: shouldEnumerateDocument))
                {
                    return false;
                }
                // A transfer writes several rows (pallet, location history, document and its
                // rows), so only -1 is reported as a save error.
                return (await dbContext.SaveChangesAsync()) != -1;
            });
        }
        public static async Task<Boolean> DriveInTake(this Pallet pallet, ErpDatabaseContainer dbContext)
        {
            var palletsOnTop = await dbContext.Pallets.Where(x => x.DepositLocationId == pallet.DepositLocationId && x.IsDeleted == false && x.HasBeenDownloaded == false && x.DriveInIndex != null && x.DriveInIndex > pallet.DriveInIndex).ToListAsync();
            // Clears the index of every pallet stacked above this one, and then of this pallet.
            // For example, taking index 2 from a lane holding 1 to 4 also clears 3 and 4. A save
            // that writes zero rows still counts as success.
            palletsOnTop.ForEach(x => x.DriveInIndex = null);
            pallet.DriveInIndex = null;
            return (await dbContext.SaveChangesAsync()) != -1;
        }
        public static async Task<Boolean> DriveInPut(this Pallet pallet, Int32 depositLocationId, ErpDatabaseContainer dbContext)
        {
            // Puts the pallet on top. An empty lane yields a max of 0, so the first index is 1,
            // and indices 1 to 3 give 4. Only the index is set here, not DepositLocationId.
            int maxIndex = await dbContext.Pallets.Where(x => x.DepositLocationId == depositLocationId && x.IsDeleted == false && x.HasBeenDownloaded == false && x.DriveInIndex != null).Select(x => x.DriveInIndex.Value).DefaultIfEmpty(0).MaxAsync();
            maxIndex++;
            pallet.DriveInIndex = maxIndex;
            return (await dbContext.SaveChangesAsync()) != -1;
        }
        public static async Task<int> GetDriveInPalletsOnFront(this Pallet pallet, ErpDatabaseContainer dbContext)
        {
            // Counts the pallets with a higher index, the same set that DriveInTake clears.
            return await dbContext.Pallets.CountAsync(x => x.DepositLocationId == pallet.DepositLocationId && x.IsDeleted == false && x.HasBeenDownloaded == false && x.DriveInIndex != null && x.DriveInIndex > pallet.DriveInIndex);
        }
    }
}

/*
 * Feeds scanned readings into the reservation load that a provider delegate returns. Each reading
 * is resolved to a pallet using that load's reservation id and then offered to the load, which
 * accepts or rejects it. The reading's status and the callback report the result. The provider is
 * queried again on every parse and every description refresh, and replacing it refreshes the
 * description at once.
 */
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModels;
using Jalvovik.WMS.ViewModels.Reservations;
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
    public class ReservationFunctionalityViewModel : BaseFunctionalityViewModel
    {

        #region Property

        private Func<ReservationLoadViewModel> _getCurrentReservationLoad;
        /// <summary>
        /// The setter calls InvokeResetDescription on every assignment, including the
        /// constructor's, so the description follows whichever provider is installed.
        /// </summary>
        public Func<ReservationLoadViewModel> GetCurrentReservationLoad
        {
            get => _getCurrentReservationLoad;
            set
            {
                _getCurrentReservationLoad = value;
                InvokeResetDescription();
            }
        }

        #endregion

        public ReservationFunctionalityViewModel(
            Func<ReservationLoadViewModel> getCurrentReservationLoad)
        {
            GetCurrentReservationLoad = getCurrentReservationLoad;
        }

        public override async Task ParseBuffer(
            ObservableCollection<BufferReading> bufferReadings,
            Action<BufferReading> onBufferRead)
        {
            // Work starts only if there is a provider, it returns a load, and that load has a
            // reservation. Otherwise readings keep their status and onBufferRead is never called.
            // The load found here serves every reading in the batch.
            if (GetCurrentReservationLoad != null &&
                GetCurrentReservationLoad() is ReservationLoadViewModel reservationLoadViewModel &&
                reservationLoadViewModel.Reservation != null)
            {
                await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
                {

                    using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
                    {
                        var bufferReadingsToProcess = bufferReadings.ToList();
                        foreach (var bufferReading in bufferReadingsToProcess)
                        {
                            bufferReading.SetStatus(ReadingStatus.Processing);

                            // Passes this load's reservation id to the base lookup; a null result
                            // marks the reading Failed.
                            var pallet = await ParseBufferReadAndGetPallet(
                                dbContext,
                                bufferReading.Value,
                                reservationId: reservationLoadViewModel.Reservation.Id);

                            if (pallet != null)
                            {
                                // The bool from ReadPallet decides the outcome, and both branches
                                // report the reading through onBufferRead exactly once.
                                if (await reservationLoadViewModel.ReadPallet(pallet))
                                {
                                    bufferReading.SetStatus(ReadingStatus.Processed);
                                    onBufferRead(bufferReading);
                                }
                                else
                                {
                                    bufferReading.SetStatus(ReadingStatus.Failed);
                                    onBufferRead(bufferReading);
                                }
                            }
                            else
                            {
                                bufferReading.SetStatus(ReadingStatus.Failed);
                                onBufferRead(bufferReading);
                            }
                        }
                    }
                }, CancellationToken.None).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Finds a loading zone by code within the session's deposit and skips soft-deleted rows.
        /// FirstOrDefaultAsync yields null when nothing matches and takes the first row when
        /// several share the code.
        /// </summary>
        private Task<DepositLoadingZone> _getDepositLoadingZone(string code, ErpDatabaseContainer dbContext) =>
            dbContext
                .DepositLoadingZones
                .Where(x => x.Code == code && x.DepositId == WMSSessionInfos.DepositId && !x.IsDeleted)
                .FirstOrDefaultAsync();

        public override void ResetDescription()
        {
            // Queries the provider again, so the text follows the load that is current at call
            // time. For example, document number R-12 gives "Impegno: R-12".
            if (GetCurrentReservationLoad != null &&
                GetCurrentReservationLoad() is ReservationLoadViewModel reservationLoadViewModel &&
                reservationLoadViewModel.Reservation != null)
            {
                // Only a load that already holds its reservation names it; else it is cleared.
                Description = string.Format("Impegno: {0}", reservationLoadViewModel.Reservation.ReservationItem.DocumentNumber);
            }
            else
            {
                Description = null;
            }
        }
    }
}

/*
 * Handles scans during trip loading. Nothing is done when no trip load is available, or when its
 * Trip is null or cannot be loaded. With the Trips.DoubleCheckDepositLoadingZone setting on and a
 * current trip activity, a scanned pallet is parked as a Waiting reading. It is loaded only when a
 * loading-zone code matching the activity's zone is scanned. Otherwise each scanned pallet is
 * loaded at once through TripLoadViewModel.ReadPallet. One context, created inside the execution
 * strategy's delegate, serves all lookups. Description follows the trip load the factory returns.
 */
using Jalvovik.WMS.Properties;
using Jalvovik.WMS.ViewModel.Sections.Buffer;
using Jalvovik.WMS.ViewModels.Trips;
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
using ERP.Domain.Utilities.MathExtensions;

namespace Jalvovik.WMS.ViewModel.Sections.Functionalities
{
    public class TripFunctionalityViewModel : BaseFunctionalityViewModel
    {


        private Func<TripLoadViewModel> _getCurrentTripLoad;

        /// <summary>
        /// Assigning a factory re-evaluates Description, so replacing the trip load updates the
        /// displayed document number.
        /// </summary>
        public Func<TripLoadViewModel> GetCurrentTripLoad
        {
            get => _getCurrentTripLoad;
            set
            {
                _getCurrentTripLoad = value;
                InvokeResetDescription();
            }
        }

        public TripFunctionalityViewModel(Func<TripLoadViewModel> getCurrentTripLoad)
        {
            GetCurrentTripLoad = getCurrentTripLoad;
        }

        public override async Task ParseBuffer(ObservableCollection<BufferReading> bufferReadings,
            Action<BufferReading> onBufferRead)
        {
            if (GetCurrentTripLoad != null && GetCurrentTripLoad.Invoke() != null)
            {
                var tripLoadViewModel = GetCurrentTripLoad.Invoke();
                // When CanLoadTrip is false, the pass ends with every reading's status untouched.
                if (tripLoadViewModel.Trip != null && tripLoadViewModel.Trip.CanLoadTrip)
                {
                    await new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10)).ExecuteAsync(async () =>
                    {
                        using (var dbContext = new ErpDatabaseContainer(DatabaseContextManager
                        .ConnectionStringsManager.SelectedConnectionString))
                        {
                            // Double-check mode needs both the configuration flag and a current
                            // activity. Without either, control falls through to the direct
                            // loading loop below.
                            if (AppSettings.GetValue<bool>("Trips.DoubleCheckDepositLoadingZone") &&
                                tripLoadViewModel.CurrentTripActivity != null)
                            {



                                // An activity with no zone yet (null or zero) is asked to set one
                                // first. A false result ends the pass with no reading touched.
                                // Returning here completes the delegate normally.
                                if (tripLoadViewModel.CurrentTripActivity.DepositLoadingZoneId.IsNullOrZero())
                                {
                                    if (!await tripLoadViewModel.SetDepositLoadingZone(true))
                                    {
                                        return;
                                    }
                                }

                                // Waiting readings are pallets parked by an earlier pass, so they
                                // are not looked up again. They remain in bufferReadings and are
                                // picked up when a zone is scanned.
                                var bufferReads = bufferReadings.Where(x => x.ReadingStatus != ReadingStatus.Waiting).ToList();

                                foreach (var bufferReading in bufferReads)
                                {
                                    // Each value is first tried as a non-deleted loading-zone code
                                    // of the session deposit. Only when none matches is it treated
                                    // as a pallet.
                                    var depositLoadingZone = await _getDepositLoadingZone(
                                        bufferReading.Value,
                                        dbContext);

                                    if (depositLoadingZone != null)
                                    {
                                        // A zone scan is accepted only when some reading in the
                                        // whole collection holds a Pallet, whatever its status.
                                        // This includes a pallet parked earlier in this same loop.
                                        if (bufferReadings.Any(x => x.RelatedObject != null && x.RelatedObject is Pallet))
                                        {
                                            // Example: with activity zone 7 and a scanned zone 9,
                                            // a dialog is shown and only the zone reading fails.
                                            // Parked pallets stay Waiting until a matching zone is
                                            // scanned.
                                            if (tripLoadViewModel.CurrentTripActivity.DepositLoadingZoneId != depositLoadingZone.Id)
                                            {
                                                await ShouldPerform($"Nieprawidłowa strefa ładowania {depositLoadingZone.Code}", MessageDialogStyle.Affirmative);

                                                bufferReading.SetStatus(ReadingStatus.Failed);
                                                await Task.Delay(100);
                                                onBufferRead(bufferReading);

                                                continue;
                                            }

                                            // The zone code is appended to Description. The
                                            // ResetDescription call after the pallets are loaded
                                            // replaces it again.
                                            AddToDescription($" - {depositLoadingZone.Code}");

                                            bufferReading.SetStatus(ReadingStatus.Processed);
                                            await Task.Delay(200);

                                        }
                                        else
                                        {
                                            await ShouldPerform("Aby zeskanować drzwi, musi zostać zeskanowana co najmniej jedna paleta.", MessageDialogStyle.Affirmative);

                                            bufferReading.SetStatus(ReadingStatus.Failed);
                                            await Task.Delay(100);
                                            onBufferRead(bufferReading);

                                            continue;
                                        }

                                        // Loads every reading in bufferReadings that holds a
                                        // Pallet, whatever its status. They are taken in the
                                        // reverse of their order in the collection.
                                        var palletBufferReadings = bufferReadings.Where(x => x.RelatedObject is Pallet).ToList();

                                        palletBufferReadings.Reverse();

                                        foreach (var palletBufferReading in palletBufferReadings)
                                        {
                                            palletBufferReading.SetStatus(ReadingStatus.Processing);
                                            
                                            // Each pallet's result is reported on its own. A
                                            // failed pallet does not stop the rest, and the zone
                                            // reading stays Processed whatever the results.
                                            if (await tripLoadViewModel.ReadPallet(palletBufferReading.RelatedObject as Pallet))
                                            {
                                                palletBufferReading.SetStatus(ReadingStatus.Processed);
                                                onBufferRead(palletBufferReading);
                                            }
                                            else
                                            {
                                                palletBufferReading.SetStatus(ReadingStatus.Failed);
                                                onBufferRead(palletBufferReading);
                                            }
                                        }

                                        // The zone reading is reported only after all of its
                                        // pallets.
                                        onBufferRead(bufferReading);

                                        ResetDescription();
                                    }
                                    else
                                    {
                                        var pallet = await ParseBufferReadAndGetPallet(dbContext, bufferReading.Value,
                                            tripLoadViewModel.Trip.Id);

                                        if (pallet != null)
                                        {
                                            // Any reading in the collection that already holds a
                                            // Pallet, whatever its status, makes this pallet scan
                                            // fail with a request for a loading zone.
                                            if (bufferReadings.Any(x => x.RelatedObject != null && x.RelatedObject is Pallet))
                                            {
                                                await ShouldPerform("Ten odczyt musi być strefą ładowania",
                                                    MessageDialogStyle.Affirmative);

                                                bufferReading.SetStatus(ReadingStatus.Failed);
                                                await Task.Delay(100);
                                                onBufferRead(bufferReading);
                                            }
                                            else if (bufferReadings.Any(x => x.RelatedObject != null && x.RelatedObject == pallet))
                                            {
                                                await Task.Delay(100);
                                                onBufferRead(bufferReading);
                                            }
                                            else
                                            {
                                                // Parks the pallet. Waiting keeps the reading out of
                                                // later passes' scan loop, and RelatedObject carries
                                                // the pallet for the zone scan. onBufferRead is not
                                                // called for it yet.
                                                bufferReading.SetStatus(ReadingStatus.Waiting);
                                                bufferReading.RelatedObject = pallet;
                                            }

                                        }
                                        else
                                        {
                                            // A value that is neither a zone nor a resolvable
                                            // pallet fails right away.
                                            bufferReading.SetStatus(ReadingStatus.Failed);
                                            await Task.Delay(100);
                                            onBufferRead(bufferReading);
                                        }
                                    }
                                }

                                return;
                            }

                            // Direct mode: every reading, whatever its current status, is resolved
                            // and loaded at once. ReadPallet decides between Processed and Failed.
                            foreach (var bufferReading in bufferReadings.ToList())
                            {
                                bufferReading.SetStatus(ReadingStatus.Processing);

                                var pallet = await ParseBufferReadAndGetPallet(dbContext, bufferReading.Value,
                                    tripLoadViewModel.Trip.Id);

                                if (pallet != null)
                                {
                                    if (await tripLoadViewModel.ReadPallet(pallet))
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

                            return;
                        }
                    }, CancellationToken.None).ConfigureAwait(false);
                }
            }
            
        }

        /// <summary>
        /// Matches the exact code within the session deposit and skips deleted zones. It yields
        /// null when none matches.
        /// </summary>
        private Task<DepositLoadingZone> _getDepositLoadingZone(string code, ErpDatabaseContainer dbContext)
        {
            return dbContext.DepositLoadingZones.Where(x => x.Code == code && x.DepositId == WMSSessionInfos.DepositId && !x.IsDeleted)
                .FirstOrDefaultAsync();
        }

        public override void ResetDescription()
        {
            // The factory is read at call time, so Description always reflects the trip load it
            // currently returns.
            if (GetCurrentTripLoad != null)
            {
                var viewModel = GetCurrentTripLoad.Invoke();
                if (viewModel != null && viewModel.Trip != null)
                {
                    // Only a load that already holds its trip names it; else it is cleared.
                    Description = string.Format(Resources.WMS_FunctionalityDescription_Trip, viewModel.Trip.TripItem.DocumentNumber);
                }
                else
                {
                    Description = null;
                }
            }
            else
            {
                Description = null;
            }
        }
    }
}

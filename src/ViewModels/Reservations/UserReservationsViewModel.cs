/*
 * Keeps an observable list of reservation wrappers in step with the views database on each
 * validation tick. Each tick fetches the current reservations through
 * ReservationItemWrapper.GetReservations inside a WMSExecutionStrategy, then merges them into
 * UserReservations in place rather than replacing the collection. New entries are inserted by
 * document date. Existing ones get their ReservationItem swapped and are moved if their date or
 * section changed, and entries no longer returned are removed. Because the merge edits in place,
 * bound views keep their item instances, and ReservationsViewModel pauses this timer while a load
 * is open.
 */
using Jalvovik.WMS.Interfaces;
using Jalvovik.WMS.Models;
using Jalvovik.WMS.ViewModel;
using ERP.Database;
using ERP.Database.Views;
using static ERP.Domain.DatabaseContextManager;
using MongoDB.Driver.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvovik.WMS.ViewModels.Reservations
{
    public class UserReservationsViewModel : BaseViewModel
    {
        /// <summary>
        /// The getter has no setter, so one collection instance lives for the whole view model and
        /// bindings stay attached to it.
        /// </summary>
        public ObservableCollection<ReservationItemWrapper> _userReservations;
        public ObservableCollection<ReservationItemWrapper> UserReservations
        {
            get
            {
                if (_userReservations == null)
                {
                    _userReservations = new ObservableCollection<ReservationItemWrapper>();
                }

                return _userReservations;
            }
        }

        public UserReservationsViewModel()
           : base(5)
        {
            PerformFirstTick();
        }

        #region Overrides

        public override async Task OnValidationTickElapsed()
        {
            // A new strategy, built with 10 and a ten-second span, is created on every tick, and
            // the whole refresh, including the database context, runs inside it.
            var executionStrategy = new WMSExecutionStrategy(10, TimeSpan.FromSeconds(10));

            await executionStrategy.ExecuteAsync(async () =>
            {
                using (var dbContext = new ViewsDbContext(ConnectionStringsManager.SelectedViewsConnectionString))
                {
                    // These ids are taken before merging, so the Contains check below reflects the
                    // list as it stood when the tick started.
                    var ReservationIds = this.UserReservations.Select((z) => z.ReservationItem.Id).ToList();

                    var Reservations = await ReservationItemWrapper.GetReservations(dbContext);


              


                    // Fetched rows are visited by Section, then by DocumentDate.
                    foreach (var Reservation in Reservations.OrderBy((x) => x.ReservationItem.Section).ThenBy((x) => x.ReservationItem.DocumentDate))
                    {
                        if (!ReservationIds.Contains(Reservation.ReservationItem.Id))
                        {
                            // By default the item goes after the current last element.
                            var index = this.UserReservations.Count;
                            // Example: with list dates 1, 3 and 5, a new date 4 finds the 5 entry
                            // at index 2 and is inserted there, while date 6 finds nothing and is
                            // appended. An equal date lands after the existing equal entries
                            // because the comparison is strict.
                            var firstReservation = this.UserReservations.FirstOrDefault((x) => x.ReservationItem.DocumentDate > Reservation.ReservationItem.DocumentDate);

                            if (firstReservation != null)
                            {
                                // The item goes just before the first later-dated entry.
                                index = this.UserReservations.IndexOf(firstReservation);
                            }

                            this.UserReservations.Insert(index, Reservation);
                        }
                        else
                        {
                            var Item = this.UserReservations.Where((x) => x.Id == Reservation.Id).First();

                            var sameDocumentDate = Item.ReservationItem.DocumentDate == Reservation.ReservationItem.DocumentDate;
                            var sameSection = Item.ReservationItem.Section == Reservation.ReservationItem.Section;

                            // The wrapper instance is kept and only its ReservationItem is
                            // replaced. Rows loaded for the old item are dropped.
                            Item.ReservationItem = Reservation.ReservationItem;
                            Item.ReservationRows = null;

                            // Change notifications for Section and LoadPercentage are raised on
                            // the newly assigned item.
                            Item.ReservationItem.NotifyPropertyChanged(nameof(Item.ReservationItem.Section));
                            Item.ReservationItem.NotifyPropertyChanged(nameof(Item.ReservationItem.LoadPercentage));


                            // A changed date or section repositions the wrapper: it is removed,
                            // then reinserted before the first entry with a later date, or at the
                            // end if there is none.
                            if (!sameDocumentDate || !sameSection)
                            {
                                this.UserReservations.Remove(Item);
                                var index = this.UserReservations.Count;
                                var firstReservation = this.UserReservations.FirstOrDefault((x) => (x.ReservationItem.DocumentDate > Item.ReservationItem.DocumentDate) && (x.Id != Item.Id));

                                if (firstReservation != null)
                                {
                                    index = this.UserReservations.IndexOf(firstReservation);
                                }

                                this.UserReservations.Insert(index,Item);
                                
                            }

                        }
                    }

                    // This collects ids in the list that the fetch no longer returned. Example:
                    // list ids 1, 2 and 3 with fetched ids 2 and 3 give [1].
                    var toRemove = UserReservations.Select((x) => x.ReservationItem.Id).Where(y => !Reservations.Select((x) => x.ReservationItem.Id).Contains(y)).ToList();


                    // The loop runs over a ToList copy because removing from the collection while
                    // enumerating it directly throws.
                    foreach (var foundItem in UserReservations.ToList())
                    {
                        if (toRemove.Contains(foundItem.ReservationItem.Id))
                        {
                            UserReservations.Remove(foundItem);
                        }
                    }
                }
            });



        }

        #endregion
    }
}

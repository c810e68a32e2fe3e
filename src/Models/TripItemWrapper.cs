/*
 * Wraps trip view items for binding, adding loading status and carrier position, and loads them in
 * bulk. GetTrips collects trip, row and pallet IDs through a separate ERP context. It then queries
 * the views context for the trips and loads their rows and pallets into it. Finally it decides for
 * each trip whether it can be loaded, based on its carrier's last movement. Each wrapper builds
 * its ordered row wrappers lazily, sums totals over them and raises change notifications when its
 * settable properties are assigned.
 */
using Jalvovik.WMS.ViewModel;
using ERP.Database.Views;
using ERP.Domain.Components;
using ERP.Domain.Utilities.MathExtensions;
using MongoDB.Driver;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Jalvovik.WMS.Models
{
    public class TripItemWrapper : BaseItem
    {
        #region Private Variables

        private ERP.Database.Views.WMS_TripItem _tripItem;
        private bool _tripHasWorkersOn;
        private bool _canLoadTrip;
        private CarrierLocationItem _lastCarrierLocationItem;
        private bool _carrierHasEmptyMovements;
        private ObservableCollection<TripRowItemWrapper> _tripRows;
        private ObservableCollection<Waypoint> _waypoints;

        #endregion

        /// <summary>
        /// Id falls back to 0 when no trip item is set.
        /// </summary>
        public int Id => TripItem?.Id ?? 0;
        public ERP.Database.Views.WMS_TripItem TripItem
        {
            get
            {
                return _tripItem;
            }
            set
            {
                _tripItem = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Each total is 0 for a trip without rows because of DefaultIfEmpty(0), and reading any of
        /// them builds TripRows first.
        /// </summary>
        public int TotalUdcNumber => TripRows.Select(x => x.UdcNumber).DefaultIfEmpty(0).Sum();
        public int TotalTheoreticalUdcNumber => TripRows.Select(x => x.TheoreticalUdcNumber).DefaultIfEmpty(0).Sum();
        public decimal TotalQuantity => TripRows.Select(x => x.TotalQuantity).DefaultIfEmpty(0).Sum();
        public bool IsInCharge
        {
            get
            {

                return _tripHasWorkersOn;
            }
            set
            {
                _tripHasWorkersOn = value;
                NotifyPropertyChanged();
            }
        }
        public bool CanLoadTrip
        {
            get
            {

                return _canLoadTrip;
            }
            set
            {
                _canLoadTrip = value;
                NotifyPropertyChanged();
            }
        }
        public CarrierLocationItem LastCarrierMovementLocation
        {
            get
            {

                return _lastCarrierLocationItem;
            }
            set
            {
                _lastCarrierLocationItem = value;
                NotifyPropertyChanged();
            }
        }
        public bool CarrierHasEmptyMovements
        {
            get
            {

                return _carrierHasEmptyMovements;
            }
            set
            {
                _carrierHasEmptyMovements = value;
                NotifyPropertyChanged();
            }
        }


        public ObservableCollection<TripRowItemWrapper> TripRows
        {
            get
            {
                // Row wrappers are built once, ordered by Sequence, from the trip's rows; for
                // example, rows with Sequence 3, 1, 2 become wrappers in the order 1, 2, 3.
                if (_tripRows == null)
                {
                    _tripRows = new(TripItem.TripRowItems.OrderBy(x => x.Sequence).Select(x => new TripRowItemWrapper(x)));
                }
                return _tripRows;
            }
            set
            {
                _tripRows = value;
                NotifyPropertyChanged();
                // The totals are computed from the rows.
                NotifyPropertyChanged(nameof(TotalUdcNumber));
                NotifyPropertyChanged(nameof(TotalTheoreticalUdcNumber));
                NotifyPropertyChanged(nameof(TotalQuantity));
            }
        }
        /// <summary>
        /// Waypoints is created empty on first read and has no setter, so callers fill the same
        /// collection.
        /// </summary>
        public ObservableCollection<Waypoint> Waypoints
        {
            get
            {
                if (_waypoints == null)
                {
                    _waypoints = new();
                }
                return _waypoints;
            }
        }

        #region Constructors

        public TripItemWrapper(ERP.Database.Views.WMS_TripItem tripItem)
        {
            TripItem = tripItem;
        }

        #endregion

        #region Static Loaders

        /// <summary>
        /// Returns null when no trip with that id is found; an explicit id skips the status and
        /// deposit filters.
        /// </summary>
        public static async Task<TripItemWrapper> GetTrip(ERP.Database.Views.ViewsDbContext dbContext, int id) => (await GetTrips(dbContext, id)).FirstOrDefault();

        public static async Task<List<TripItemWrapper>> GetTrips(ERP.Database.Views.ViewsDbContext viewsDbContext, int? tripId = null)
        {
            // Command timeout, in seconds, for the views queries in this loader.
            viewsDbContext.Database.CommandTimeout = 360;
            // Status id for scheduled trips, read from application settings.
            int statusId = AppSettings.GetValue<int>("Advanced.ComboBoxItemsIds.TripStatus:Scheduled");
            List<int> tripIds = new();
            List<int> tripRowIds = new();
            List<int> tripRowPalletIds = new();
            using (var dbContext =  new ERP.Database.ErpDatabaseContainer(ERP.Domain.DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
            {
                // Without an id, the trips are those with a non-deleted row in the session's
                // deposit whose trip has the scheduled status.
                if (tripId.HasValue)
                {
                    tripIds.Add(tripId.Value);
                } else
                {
                    tripIds = await dbContext.TripRows.Where(x => x.Trip.StatusId == statusId && x.DepositId == WMSSessionInfos.DepositId && x.IsDeleted == false).Select(x => x.TripId).Distinct().ToListAsync();
                }

                // Contains on these ID lists becomes an SQL IN filter; only non-deleted rows and
                // pallets count.
                tripRowIds = await dbContext.TripRows.Where(x => tripIds.Contains(x.TripId) && x.IsDeleted == false).Select(x => x.Id).ToListAsync();

                tripRowPalletIds = await dbContext.TripRowPallets.Where(x => tripRowIds.Contains(x.TripRowId) && x.IsDeleted == false).Select(x => x.Id).ToListAsync();
            }

            // The ERP context is disposed by this point; the rest runs on the views context, with
            // trips fetched ordered by load time, then by transport time.
            List<ERP.Database.Views.WMS_TripItem> trips = await viewsDbContext.WMS_TripsEditableList.Where(x => tripIds.Contains(x.Id)).OrderBy(x=> x.LoadDateTime).ThenBy(x => x.TransportDateTime).ToListAsync();
            //  Rows
            await viewsDbContext.WMS_TripRowsEditableList.LoadAsync();
            //  Pallets
            await viewsDbContext.TripRowPalletsEditableList.Where(x => tripRowPalletIds.Contains(x.Id)).LoadAsync();
            //  Do we have carrier locations
            var carrierLocationsExist = viewsDbContext.CarrierLocationsEditableList.Where(x => x.CanLoadTruck == true).Any();

            // Loadability per trip: when no location can load trucks, every trip can load;
            // otherwise a trip without a carrier cannot, and a trip with a carrier follows its
            // last movement.
            List<TripItemWrapper> wrapped = new();
            foreach (var tripItem in trips)
            {
                TripItemWrapper trip = new(tripItem);

                if (!carrierLocationsExist) {trip.CanLoadTrip = true;}

                if (carrierLocationsExist && trip.TripItem.CarrierId.IsNullOrZero())
                {
                    trip.CanLoadTrip = false;
                }

                if (carrierLocationsExist && !trip.TripItem.CarrierId.IsNullOrZero())
                {
                    // The last movement is the carrier's one with the latest CarrierMovementDate;
                    // each such lookup runs its own query for each trip.
                    ERP.Database.Views.CarrierMovementItem lastcarriermovement = viewsDbContext.CarrierMovementsEditableList.Where(x => x.CarrierId == trip.TripItem.CarrierId).OrderByDescending(x => x.CarrierMovementDate).FirstOrDefault();

                    if (lastcarriermovement != null)
                    {
                        trip.LastCarrierMovementLocation = viewsDbContext.CarrierLocationsEditableList.Where(x => x.Id == lastcarriermovement.CarrierLocationId).FirstOrDefault();
                        // Loadability follows the CanLoadTruck flag of that last location; a
                        // location no longer listed does not allow loading.
                        trip.CanLoadTrip = trip.LastCarrierMovementLocation?.CanLoadTruck == true;
                    }
                    else
                    {
                        // A carrier with no recorded movement is flagged and cannot load.
                        trip.CarrierHasEmptyMovements = true;
                        trip.CanLoadTrip = false;
                    }
                }
                wrapped.Add(trip);
            }
            // Trips whose IsDueToday is false come first, since false sorts before true; within
            // each group the latest TransportDateTime comes first, so a trip with IsDueToday false
            // precedes one with true.
            return wrapped.OrderBy(x => x.TripItem.IsDueToday).ThenByDescending(x => x.TripItem.TransportDateTime).ToList();
        }

        #endregion

    }

    /// <summary>
    /// Plain holder for one waypoint: distance, name, city and address, all set by the constructor
    /// and writable afterwards.
    /// </summary>
    public class Waypoint
    {
        public decimal Distance { get; set; }
        public string Name1 { get; set; }
        public string CityName { get; set; }
        public string Address { get; set; }

        public Waypoint(decimal distance, string name1, string cityName, string address)
        {
            Distance = distance;
            Name1 = name1;
            CityName = cityName;
            Address = address;
        }
    }
}

/*
 * Wraps reservation view items for binding and loads them in bulk. GetReservations first collects
 * reservation, row and pallet IDs through a separate ERP context. It then queries the views
 * context for the reservations and loads rows and pallets into it before wrapping each one. Each
 * wrapper exposes change-notifying properties, builds its row wrappers lazily on first access and
 * sums totals over those rows.
 */
using ERP.Database;
using ERP.Database.Views;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Jalvovik.WMS.Models
{
    public class ReservationItemWrapper : BaseItem
    {
        #region Private Variables

        private ERP.Database.Views.WMS_ReservationItem _ReservationItem;
        private bool _ReservationHasWorkersOn;
        private ObservableCollection<ReservationRowItemWrapper> _ReservationRows;

        #endregion

        /// <summary>
        /// Id falls back to 0 when no reservation item is set.
        /// </summary>
        public int Id => ReservationItem?.Id ?? 0;
        public ERP.Database.Views.WMS_ReservationItem ReservationItem
        {
            get
            {
                return _ReservationItem;
            }
            set
            {
                _ReservationItem = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// DefaultIfEmpty(0) makes the sum 0 for a reservation without rows; reading these totals
        /// builds ReservationRows if it is not yet built.
        /// </summary>
        public decimal TotalQuantity => ReservationRows.Select(x => x.TotalQuantity).DefaultIfEmpty(0).Sum();
        public int TotalUdcNumber => ReservationRows.Select(x => x.UdcNumber).DefaultIfEmpty(0).Sum();
        public bool IsInCharge
        {
            get
            {
                
                return _ReservationHasWorkersOn;
            }
            set
            {
                _ReservationHasWorkersOn = value;
                NotifyPropertyChanged();
            }
        }
        public ObservableCollection<ReservationRowItemWrapper> ReservationRows
        {
            get
            {
                // Row wrappers are created once from the item's rows; later changes to
                // ReservationRowItems are not reflected until the collection is replaced through
                // the setter.
                if (_ReservationRows == null)
                {
                    _ReservationRows = new(ReservationItem.ReservationRowItems.Select(x => new ReservationRowItemWrapper(x)));
                }
                return _ReservationRows;
            }
            set
            {
                _ReservationRows = value;
                NotifyPropertyChanged();
            }
        }
        public bool IsDueToday
        {
            // Compares only the date part, so any time on today's date counts as due today.
            get => ReservationItem.DocumentDate.Date == DateTime.Today;
        }

        #region Constructors

        public ReservationItemWrapper(ERP.Database.Views.WMS_ReservationItem reservationItem)
        {
            ReservationItem = reservationItem;
        }

        #endregion

        #region Static Loaders

        /// <summary>
        /// Returns null when no reservation with that id is found.
        /// </summary>
        public static async Task<ReservationItemWrapper> GetReservation(ViewsDbContext dbContext, int id) => (await GetReservations(dbContext, id)).FirstOrDefault();

        public static async Task<List<ReservationItemWrapper>> GetReservations(ViewsDbContext viewsDbContext, int? ReservationId = null)
        {
            // Command timeout, in seconds, for the views queries below.
            viewsDbContext.Database.CommandTimeout = 360;

            List<int> ReservationIds = new();
            List<int> ReservationRowIds = new();
            List<int> ReservationRowPalletIds = new();

            using (var dbContext = new ErpDatabaseContainer(ERP.Domain.DatabaseContextManager.ConnectionStringsManager.SelectedConnectionString))
            {
                // A given id is used as is; otherwise the set is every reservation with at least
                // one row not marked closed, flagged for material picking and not deleted.
                if (ReservationId.HasValue)
                {
                    ReservationIds.Add(ReservationId.Value);
                }
                else
                {
                    ReservationIds = await dbContext.ReservationRows.Where(x => x.IsClosed != true && x.IsMaterialPicking == true && x.IsDeleted == false).Select(x => x.ReservationId).Distinct().ToListAsync();
                }

                // Contains on these ID lists becomes an SQL IN filter, so only non-deleted rows
                // and pallets of the chosen reservations are selected.
                ReservationRowIds = await dbContext.ReservationRows.Where(x => ReservationIds.Contains(x.ReservationId) && x.IsDeleted == false).Select(x => x.Id).ToListAsync();

                ReservationRowPalletIds = await dbContext.ReservationRowPallets.Where(x => ReservationRowIds.Contains(x.ReservationRowId) && x.IsDeleted == false).Select(x => x.Id).ToListAsync();
            }

            //  Query Reservations Based on IDs
            List<ERP.Database.Views.WMS_ReservationItem> Reservations = await viewsDbContext.WMS_ReservationsEditableList.Where(x => ReservationIds.Contains(x.Id)).OrderBy(x => x.Id).ToListAsync();

            //  Rows
            await viewsDbContext.WMS_ReservationRowsEditableList.LoadAsync();
            //  Pallets
            await viewsDbContext.WMS_ReservationRowPalletsEditableList.Where(x => ReservationRowPalletIds.Contains(x.Id)).LoadAsync();

            //  Wrap
            List<ReservationItemWrapper> Wrapped = new();
            foreach (var item in Reservations)
            {
                Wrapped.Add(new(item));
            }
            // OrderBy on a bool puts false first, so reservations not due today come before those
            // due today, keeping the Id order within each group.
            return Wrapped.OrderBy(x => x.IsDueToday).ToList();
        }



        #endregion

    }
}

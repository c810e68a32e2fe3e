// Stand-in for ERP.Database (Views): EF6 context over the read-only SQL views used by the WMS screens.
using System.Data.Entity;

namespace ERP.Database.Views
{
    public class ViewsDbContext : DbContext
    {
        static ViewsDbContext()
        {
            // The views already exist in the ERP database: never create or check the schema.
            System.Data.Entity.Database.SetInitializer<ViewsDbContext>(null);
        }

        public ViewsDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        public DbSet<WMS_TripItem> WMS_TripsEditableList { get; set; }
        public DbSet<WMS_TripRowItem> WMS_TripRowsEditableList { get; set; }
        public DbSet<TripRowPalletItem> TripRowPalletsEditableList { get; set; }
        public DbSet<CarrierLocationItem> CarrierLocationsEditableList { get; set; }
        public DbSet<CarrierMovementItem> CarrierMovementsEditableList { get; set; }
        public DbSet<WMS_ReservationItem> WMS_ReservationsEditableList { get; set; }
        public DbSet<WMS_ReservationRowItem> WMS_ReservationRowsEditableList { get; set; }
        public DbSet<WMS_ReservationRowPalletItem> WMS_ReservationRowPalletsEditableList { get; set; }
        public DbSet<InventoryItem> InventoriesEditableList { get; set; }
        public DbSet<WMS_MaterialPreparationItem> WMS_MaterialsPreparation { get; set; }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Ignore<BaseViewItem>();
            modelBuilder.Entity<WMS_TripItem>().HasMany(x => x.TripRowItems).WithRequired().HasForeignKey(x => x.TripId);
            modelBuilder.Entity<WMS_TripRowItem>().HasMany(x => x.TripRowPalletItems).WithRequired().HasForeignKey(x => x.TripRowId);
            modelBuilder.Entity<WMS_ReservationItem>().HasMany(x => x.ReservationRowItems).WithRequired().HasForeignKey(x => x.ReservationId);
            modelBuilder.Entity<WMS_ReservationRowItem>().HasMany(x => x.ReservationRowPalletItems).WithRequired().HasForeignKey(x => x.ReservationRowId);
            modelBuilder.Entity<InventoryItem>().HasMany(x => x.InventoryReadItems).WithRequired().HasForeignKey(x => x.InventoryId);
            base.OnModelCreating(modelBuilder);
        }
    }
}

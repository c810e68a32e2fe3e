// Stand-in for ERP.Database: the Entity Framework 6 code-first context of the ERP database.
using System.Data.Entity;

namespace ERP.Database
{
    public class ErpDatabaseContainer : DbContext
    {
        public ErpDatabaseContainer() : base("name=ErpDatabaseContainer") { }
        public ErpDatabaseContainer(string nameOrConnectionString) : base(nameOrConnectionString) { }

        public virtual DbSet<Pallet> Pallets { get; set; }
        public virtual DbSet<TripRow> TripRows { get; set; }
        public virtual DbSet<TripRowPallet> TripRowPallets { get; set; }
        public virtual DbSet<DepositLocation> DepositLocations { get; set; }
        public virtual DbSet<ProductTransaction> ProductTransactions { get; set; }
        public virtual DbSet<TripActivity> TripActivities { get; set; }
        public virtual DbSet<ReservationRowPallet> ReservationRowPallets { get; set; }
        public virtual DbSet<Deposit> Deposits { get; set; }
        public virtual DbSet<ReservationRow> ReservationRows { get; set; }
        public virtual DbSet<WMSAutoDocRequest> WMSAutoDocRequests { get; set; }
        public virtual DbSet<Trip> Trips { get; set; }
        public virtual DbSet<SalesOrderRow> SalesOrderRows { get; set; }
        public virtual DbSet<ProductionOrderRow> ProductionOrderRows { get; set; }
        public virtual DbSet<InventoryRead> InventoryReads { get; set; }
        public virtual DbSet<PaperTypeProductRange> PaperTypeProductRanges { get; set; }
        public virtual DbSet<DepositLoadingZone> DepositLoadingZones { get; set; }
        public virtual DbSet<ComboBoxItem> ComboBoxItems { get; set; }
        public virtual DbSet<UserSecureField> UserSecureFields { get; set; }
        public virtual DbSet<TransactionType> TransactionTypes { get; set; }
        public virtual DbSet<Supplier> Suppliers { get; set; }
        public virtual DbSet<Product> Products { get; set; }
        public virtual DbSet<PalletMovement> PalletMovements { get; set; }
        public virtual DbSet<Customer> Customers { get; set; }
        public virtual DbSet<BackInStockPallet> BackInStockPallets { get; set; }
        public virtual DbSet<TransactionTypePalletRule> TransactionTypePalletRules { get; set; }
        public virtual DbSet<Reservation> Reservations { get; set; }
        public virtual DbSet<PurchaseOrderRow> PurchaseOrderRows { get; set; }
        public virtual DbSet<PaperType> PaperTypes { get; set; }
        public virtual DbSet<Machine> Machines { get; set; }
        public virtual DbSet<Inventory> Inventories { get; set; }
        public virtual DbSet<ExchangeRate> ExchangeRates { get; set; }
        public virtual DbSet<Delivery> Deliveries { get; set; }
        public virtual DbSet<Setting> Settings { get; set; }
        public virtual DbSet<Table> Tables { get; set; }

        /// <summary>Saves without entity validation.</summary>
        public int UnsafeSaveChanges()
        {
            var validate = Configuration.ValidateOnSaveEnabled;
            Configuration.ValidateOnSaveEnabled = false;
            try
            {
                return SaveChanges();
            }
            finally
            {
                Configuration.ValidateOnSaveEnabled = validate;
            }
        }
    }
}

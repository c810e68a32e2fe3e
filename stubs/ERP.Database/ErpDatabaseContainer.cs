// Stand-in for ERP.Database: the Entity Framework 6 code-first context of the ERP database and its stored procedure calls.
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace ERP.Database
{
    public class ErpDatabaseContainer : DbContext
    {
        // The database already exists; the model must never create or check it.
        static ErpDatabaseContainer() => System.Data.Entity.Database.SetInitializer<ErpDatabaseContainer>(null);

        public ErpDatabaseContainer(string nameOrConnectionString) : base(nameOrConnectionString) { }

        // Quantities, rates and unit values keep their decimals on save (EF's default scale is 2).
        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Properties<decimal>().Configure(x => x.HasPrecision(18, 6));
        }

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
        public virtual DbSet<InventoryHeader> Inventories { get; set; }
        public virtual DbSet<ExchangeRate> ExchangeRates { get; set; }
        public virtual DbSet<Delivery> Deliveries { get; set; }
        public virtual DbSet<Setting> Settings { get; set; }
        public virtual DbSet<Table> Tables { get; set; }
        public virtual DbSet<Subject> Subjects { get; set; }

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

        public Task<List<WMS_GetPostMachinesResult>> WMS_GetPostMachinesAsync(int depositId, CancellationToken cancellationToken)
        {
            return Database.SqlQuery<WMS_GetPostMachinesResult>("EXEC dbo.WMS_GetPostMachines @DepositId",
                new SqlParameter("@DepositId", depositId)).ToListAsync(cancellationToken);
        }

        public Task<List<WMS_GetPostMachinePalletsResult>> WMS_GetPostMachinePalletsAsync(int depositId, CancellationToken cancellationToken)
        {
            return Database.SqlQuery<WMS_GetPostMachinePalletsResult>("EXEC dbo.WMS_GetPostMachinePallets @DepositId",
                new SqlParameter("@DepositId", depositId)).ToListAsync(cancellationToken);
        }

        public Task<List<WMS_GetPostMachinePalletsResult>> WMS_GetPostMachineExpectedPalletsAsync(int depositId, CancellationToken cancellationToken)
        {
            return Database.SqlQuery<WMS_GetPostMachinePalletsResult>("EXEC dbo.WMS_GetPostMachineExpectedPallets @DepositId",
                new SqlParameter("@DepositId", depositId)).ToListAsync(cancellationToken);
        }

        public Task<List<WMS_GetLocationPalletsResult>> WMS_GetLocationPalletsAsync(int depositId, string locationCode, CancellationToken cancellationToken)
        {
            return Database.SqlQuery<WMS_GetLocationPalletsResult>("EXEC dbo.WMS_GetLocationPallets @DepositId, @LocationCode",
                new SqlParameter("@DepositId", depositId), new SqlParameter("@LocationCode", (object)locationCode ?? DBNull.Value)).ToListAsync(cancellationToken);
        }

        public Task<List<WMS_GetLocationInfoResult>> WMS_GetLocationInfoAsync(int depositId, string warehouseTypeCode)
        {
            return Database.SqlQuery<WMS_GetLocationInfoResult>("EXEC dbo.WMS_GetLocationInfo @DepositId, @WarehouseTypeCode",
                new SqlParameter("@DepositId", depositId), new SqlParameter("@WarehouseTypeCode", (object)warehouseTypeCode ?? DBNull.Value)).ToListAsync();
        }
    }
}

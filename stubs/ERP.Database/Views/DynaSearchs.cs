// Stand-in for ERP.Database (DynaSearchs): EF6 context over the search views used to pick documents.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;

namespace ERP.Database.DynaSearchs
{
    public class DynaSearchsDbContext : DbContext
    {
        static DynaSearchsDbContext()
        {
            // The search views already exist in the ERP database: never create or check the schema.
            System.Data.Entity.Database.SetInitializer<DynaSearchsDbContext>(null);
        }

        public DynaSearchsDbContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        protected override void OnModelCreating(DbModelBuilder modelBuilder)
        {
            modelBuilder.Entity<PurchaseOrderRowDynaSearchItem>();
            base.OnModelCreating(modelBuilder);
        }
    }

    [Table("PurchaseOrderRowsDynaSearch")]
    public class PurchaseOrderRowDynaSearchItem
    {
        [Key]
        public int Id { get; set; }
        public int ProductId { get; set; }
        public int SupplierId { get; set; }
        public bool IsClosed { get; set; }
        public decimal MainQuantity { get; set; }
        public decimal Delivered { get; set; }
    }
}

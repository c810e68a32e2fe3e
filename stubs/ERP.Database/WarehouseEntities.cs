// Stand-in for ERP.Database: warehouse entities (deposits, locations, pallets, inventories).
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace ERP.Database
{
    public class Deposit : BaseEntity
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsUdcHandled { get; set; }
        public bool ShowOnWMS { get; set; }
        public int? QualityDepositId { get; set; }
        [ForeignKey(nameof(QualityDepositId))]
        public virtual Deposit QualityDeposit { get; set; }
        public int? DefaultInboundLocationId { get; set; }
        public string Address { get; set; }
        public decimal? Distance { get; set; }
        public int? CityId { get; set; }
        public virtual City City { get; set; }
    }

    public class DepositLocation : BaseEntity
    {
        public string Code { get; set; }
        public int DepositId { get; set; }
        public virtual Deposit Deposit { get; set; }
        public int? LocationTypeId { get; set; }
        [ForeignKey(nameof(LocationTypeId))]
        public virtual ComboBoxItem LocationTypeIdComboBoxItem { get; set; }
        public int? MachineId { get; set; }
        public virtual Machine Machine { get; set; }
        public int PalletCapacity { get; set; }
        public bool IsDriveIn { get; set; }
    }

    public class DepositLoadingZone : BaseEntity
    {
        public string Code { get; set; }
        public int DepositId { get; set; }
    }

    public class Machine : BaseEntity
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }

    public class Pallet : BaseEntity
    {
        public string Sscc { get; set; }
        public string ExternalReference { get; set; }
        public int Sequence { get; set; }
        public decimal Quantity { get; set; }
        public bool HasBeenDownloaded { get; set; }
        public bool IsGhostProduced { get; set; }
        public DateTime? ProductionDateTime { get; set; }
        public DateTime? PreparationStart { get; set; }
        public int? DriveInIndex { get; set; }
        public int DepositLocationId { get; set; }
        public virtual DepositLocation DepositLocation { get; set; }
        public int ProductId { get; set; }
        public virtual Product Product { get; set; }
        public int? ProductionOrderRowId { get; set; }
        public virtual ProductionOrderRow ProductionOrderRow { get; set; }
        public int? FatherPalletId { get; set; }
        public int? CertificationId { get; set; }
        public virtual Certification Certification { get; set; }
        public int? InboundProductTransactionRowId { get; set; }
        [ForeignKey(nameof(InboundProductTransactionRowId))]
        public virtual ProductTransactionRow InboundProductTransactionRow { get; set; }
        public int? OutboundProductTransactionRowId { get; set; }
        [ForeignKey(nameof(OutboundProductTransactionRowId))]
        public virtual ProductTransactionRow OutboundProductTransactionRow { get; set; }
        public virtual ICollection<PalletLocation> PalletLocations { get; set; } = new HashSet<PalletLocation>();
        public virtual ICollection<ProductTransactionRowPallet> ProductTransactionRowPallets { get; set; } = new HashSet<ProductTransactionRowPallet>();
    }

    public class PalletLocation : BaseEntity
    {
        public int PalletId { get; set; }
        public int DepositLocationId { get; set; }
        public int UserId { get; set; }
        public int? TripRowId { get; set; }
    }

    public class BackInStockPallet : BaseEntity
    {
        public int PalletId { get; set; }
        public int OutboundProductTransactionRowId { get; set; }
        public bool Managed { get; set; }
    }

    public class Certification : BaseEntity
    {
    }

    /// <summary>Inventory count header (table Inventories); not named Inventory, which the program uses for its own screen.</summary>
    [Table("Inventories")]
    public class InventoryHeader : BaseEntity
    {
        public int Status { get; set; }
    }

    public class InventoryRead : BaseEntity
    {
        public int InventoryId { get; set; }
        public DateTime DateTime { get; set; }
        public string Sscc { get; set; }
        public string ProductInformationsBarcode { get; set; }
        public int? PalletId { get; set; }
        public int? DepositLocationId { get; set; }
        public decimal? Quantity { get; set; }
        public int Status { get; set; }
        public int UserId { get; set; }
    }
}

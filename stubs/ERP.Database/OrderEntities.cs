// Stand-in for ERP.Database: order, trip and reservation entities.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace ERP.Database
{
    /// <summary>Order header shared by production order rows and sales order rows.</summary>
    public class Order : BaseEntity
    {
        public string DocumentNumber { get; set; }
        public bool IsLocked { get; set; }
        public int? CustomerId { get; set; }
        public virtual Customer Customer { get; set; }
        [InverseProperty(nameof(SalesOrderRow.Order))]
        public virtual ICollection<SalesOrderRow> SalesOrderRows { get; set; } = new HashSet<SalesOrderRow>();
    }

    public class ProductionOrderRow : BaseEntity
    {
        public int ProductionOrderId { get; set; }
        [ForeignKey(nameof(ProductionOrderId))]
        public virtual Order Order { get; set; }
        public int RowNumber { get; set; }
        public int ProductId { get; set; }
        public string CustomerReference { get; set; }
        public virtual ICollection<ProductionOrderRowRouting> ProductionOrderRowRoutings { get; set; } = new HashSet<ProductionOrderRowRouting>();
    }

    public class ProductionOrderRowRouting : BaseEntity
    {
        public int ProductionOrderRowId { get; set; }
        public int Sequence { get; set; }
        public int? PalletTypeId { get; set; }
        public virtual PalletType PalletType { get; set; }
    }

    public class SalesOrderRow : BaseEntity
    {
        public int SalesOrderId { get; set; }
        [ForeignKey(nameof(SalesOrderId))]
        public virtual Order Order { get; set; }
        public int RowNumber { get; set; }
        public DateTime? ShippingDate { get; set; }
        public virtual ICollection<Delivery> Deliveries { get; set; } = new HashSet<Delivery>();
    }

    public class PurchaseOrderRow : BaseEntity
    {
        public bool IsClosed { get; set; }
    }

    public class Delivery : BaseEntity
    {
        public int SalesOrderRowId { get; set; }
        public int ProductId { get; set; }
        public int DestinationId { get; set; }
        public decimal Quantity { get; set; }
        public decimal? OverTolerancePercentage { get; set; }
        public decimal? UnderTolerancePercentage { get; set; }
        public virtual ICollection<ProductTransactionRow> ProductTransactionRows { get; set; } = new HashSet<ProductTransactionRow>();
    }

    public class Trip : BaseEntity
    {
        public string DocumentNumber { get; set; }
        public int StatusId { get; set; }
        public virtual ICollection<ProductTransaction> ProductTransactions { get; set; } = new HashSet<ProductTransaction>();
    }

    public class TripRow : BaseEntity
    {
        public int TripId { get; set; }
        public virtual Trip Trip { get; set; }
        public int Sequence { get; set; }
        public bool IsClosed { get; set; }
        public int DepositId { get; set; }
        public int? DeliveryId { get; set; }
        public virtual Delivery Delivery { get; set; }
        public int? DestinationId { get; set; }
        public virtual Destination Destination { get; set; }
        public int? PlantId { get; set; }
        public virtual Plant Plant { get; set; }
        public int? HolderDepositId { get; set; }
        [ForeignKey(nameof(HolderDepositId))]
        public virtual Deposit HolderDeposit { get; set; }
    }

    public class TripRowPallet : BaseEntity
    {
        public int TripRowId { get; set; }
        public virtual TripRow TripRow { get; set; }
        public int PalletId { get; set; }
        public decimal Quantity { get; set; }
    }

    public class TripActivity : BaseEntity
    {
        public int TripId { get; set; }
        public int UserId { get; set; }
        public DateTime? StartedAt { get; set; }
        public DateTime? EndedAt { get; set; }
        public int? DepositLoadingZoneId { get; set; }
        public virtual DepositLoadingZone DepositLoadingZone { get; set; }
    }

    public class Reservation : BaseEntity
    {
    }

    public class ReservationRow : BaseEntity
    {
        public int ReservationId { get; set; }
        public bool IsClosed { get; set; }
        public bool IsMaterialPicking { get; set; }
        public bool IsPrepared { get; set; }
    }

    public class ReservationRowPallet : BaseEntity
    {
        public int ReservationRowId { get; set; }
        public virtual ReservationRow ReservationRow { get; set; }
        public int PalletId { get; set; }
        public decimal Quantity { get; set; }
    }
}

// Stand-in for ERP.Database (Views): trip, trip row, trip row pallet and carrier view rows.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ERP.Database.Views
{
    [Table("WMS_TripsEditableList")]
    public class WMS_TripItem : BaseViewItem
    {
        [Key]
        public int Id { get; set; }
        public string DocumentNumber { get; set; }
        public string Section { get; set; }
        public DateTime? LoadDateTime { get; set; }
        public DateTime? TransportDateTime { get; set; }
        public bool IsDueToday { get; set; }
        public decimal? LoadPercentage { get; set; }
        public int? CarrierId { get; set; }
        public bool CanAddRowsFromWMS { get; set; }
        public bool ShouldAutoCreateOutbound { get; set; }
        public string Notes { get; set; }
        public ICollection<WMS_TripRowItem> TripRowItems { get; set; } = new List<WMS_TripRowItem>();
    }

    [Table("WMS_TripRowsEditableList")]
    public class WMS_TripRowItem : BaseViewItem
    {
        [Key]
        public int Id { get; set; }
        public int TripId { get; set; }
        public int Sequence { get; set; }
        public int DepositId { get; set; }
        public int? DeliveryId { get; set; }
        public int? DestinationId { get; set; }
        public int? SalesOrderRowId { get; set; }
        public int? ProductionOrderRowId { get; set; }
        public int? OrderId { get; set; }
        public int? OrderRowNumber { get; set; }
        public string OrderFullName { get; set; }
        public int ProductId { get; set; }
        public int? ProductTypeId { get; set; }
        public string ProductDescription1 { get; set; }
        public string FinishedProductDescription1 { get; set; }
        public decimal ShippingQuantity { get; set; }
        public int? ScheduledUdcNumber { get; set; }
        public bool MustShipAllPallets { get; set; }
        public bool IsLocked { get; set; }
        public DateTime? ScheduledProduction { get; set; }
        public DateTime? ProductionEnd { get; set; }
        public decimal? PalletM3 { get; set; }
        public decimal? FluteM3 { get; set; }
        public ICollection<TripRowPalletItem> TripRowPalletItems { get; set; } = new List<TripRowPalletItem>();
    }

    [Table("TripRowPalletsEditableList")]
    public class TripRowPalletItem : BaseViewItem
    {
        [Key]
        public int Id { get; set; }
        public int TripRowId { get; set; }
        public int PalletId { get; set; }
        public decimal Quantity { get; set; }
    }

    [Table("CarrierLocationsEditableList")]
    public class CarrierLocationItem : BaseViewItem
    {
        [Key]
        public int Id { get; set; }
        public bool CanLoadTruck { get; set; }
    }

    [Table("CarrierMovementsEditableList")]
    public class CarrierMovementItem : BaseViewItem
    {
        [Key]
        public int Id { get; set; }
        public int? CarrierId { get; set; }
        public int CarrierLocationId { get; set; }
        public DateTime CarrierMovementDate { get; set; }
    }
}

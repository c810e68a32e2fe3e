// Stand-in for ERP.Database (Views): reservation, reservation row and reservation row pallet view rows.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ERP.Database.Views
{
    [Table("WMS_ReservationsEditableList")]
    public class WMS_ReservationItem : BaseViewItem
    {
        [Key]
        public int Id { get; set; }
        public string DocumentNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public string Section { get; set; }
        public decimal? LoadPercentage { get; set; }
        public ICollection<WMS_ReservationRowItem> ReservationRowItems { get; set; } = new List<WMS_ReservationRowItem>();
    }

    [Table("WMS_ReservationRowsEditableList")]
    public class WMS_ReservationRowItem : BaseViewItem
    {
        [Key]
        public int Id { get; set; }
        public int ReservationId { get; set; }
        public string OrderNumber { get; set; }
        public int ProductId { get; set; }
        public string Description11 { get; set; }
        public decimal MainQuantity { get; set; }
        public ICollection<WMS_ReservationRowPalletItem> ReservationRowPalletItems { get; set; } = new List<WMS_ReservationRowPalletItem>();
    }

    [Table("WMS_ReservationRowPalletsEditableList")]
    public class WMS_ReservationRowPalletItem : BaseViewItem
    {
        [Key]
        public int Id { get; set; }
        public int ReservationRowId { get; set; }
        public int PalletId { get; set; }
        public decimal Quantity { get; set; }
    }
}

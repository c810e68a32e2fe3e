// Stand-in for ERP.Database (Views): inventory and inventory read view rows.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace ERP.Database.Views
{
    [Table("InventoriesEditableList")]
    public class InventoryItem : BaseViewItem
    {
        [Key]
        public int Id { get; set; }
        public DateTime DateTime { get; set; }
        public int DepositId { get; set; }
        public int Status { get; set; }
        public bool IsClosed { get; set; }
        public bool IsModeLoad { get; set; }
        public int? CustomerId { get; set; }
        public int? ProductId { get; set; }
        public int? DepositLocationId { get; set; }
        public int? ProductionOrderRowId { get; set; }
        public ICollection<InventoryReadItem> InventoryReadItems { get; set; } = new ObservableCollection<InventoryReadItem>();
    }

    [Table("InventoryReadsEditableList")]
    public class InventoryReadItem : BaseViewItem
    {
        [Key]
        public int Id { get; set; }
        public int InventoryId { get; set; }
        public string Sscc { get; set; }
        public decimal? Quantity { get; set; }
        public int UserId { get; set; }
        [NotMapped]
        public int CurrentUserId { get; set; }
    }
}

// Stand-in for ERP.Database: result rows of the WMS stored procedures.
using System;

namespace ERP.Database
{
    public class WMS_GetPostMachinesResult
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }

    public class WMS_GetPostMachinePalletsResult
    {
        public int MachineId { get; set; }
        public int ProductionOrderRowId { get; set; }
        public string DocumentNumber { get; set; }
        public int RowNumber { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName1 { get; set; }
        public string ProductCode { get; set; }
        public string ProductDescription { get; set; }
        public string Sscc { get; set; }
        public string ExternalReference { get; set; }
        public decimal Quantity { get; set; }
        public int Sequence { get; set; }
        public DateTime? ProductionDateTime { get; set; }
        public DateTime? PreparationStart { get; set; }
        public bool IsExpected { get; set; }
        public bool IsSuspended { get; set; }
    }

    public class WMS_GetLocationPalletsResult
    {
        public int MaxPalletNumber { get; set; }
        public int ProductionOrderRowId { get; set; }
        public string DocumentNumber { get; set; }
        public int RowNumber { get; set; }
        public string CustomerCode { get; set; }
        public string CustomerName1 { get; set; }
        public string ProductCode { get; set; }
        public string ProductDescription { get; set; }
        public string Sscc { get; set; }
        public string ExternalReference { get; set; }
        public decimal Quantity { get; set; }
        public int Sequence { get; set; }
        public DateTime? ProductionDateTime { get; set; }
    }

    public class WMS_GetLocationInfoResult
    {
        public string Code { get; set; }
        public string Group { get; set; }
        public string Description { get; set; }
        public int? MaxPalletNumber { get; set; }
        public int? PalletNumber { get; set; }
    }
}

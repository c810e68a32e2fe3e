using ERP.Database;

namespace Jalvovik.WMS.ViewModels.Trips {
    /// <summary>
    /// View class for the available pallets
    /// </summary>
    public class AvailablePallet {
        // Properties
        public Pallet Pallet { get; set; }

        /// <summary>
        /// Null when the pallet is not tied to a sales order row.
        /// </summary>
        public int? SalesOrderRowId { get; set; }

        /// <summary>
        /// Null when the pallet is not tied to a production order row.
        /// </summary>
        public int? ProductionOrderRowId { get; set; }
    }
}

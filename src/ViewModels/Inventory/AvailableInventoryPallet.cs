/*
 * Holds one pallet's identity together with its product, customer, production-order row and order,
 * all set through the constructor. It also derives a display label from the order's document
 * number and the row's position.
 */
using ERP.Database;

namespace Jalvovik.WMS.ViewModels.Inventory
{
    public class AvailableInventoryPallet
    {
        public int Id { get; set; }
        public string Sscc { get; set; }
        public ERP.Database.Product Product { get; set; }
        public ERP.Database.Customer Customer { get; set; }
        public ERP.Database.ProductionOrderRow ProductionOrderRow { get; set; }
        public ERP.Database.Order Order { get; set; }

        public string OrderFullName
        {
            get
            {
                if (Order == null)
                {
                    return string.Empty;
                }

                // Row numbers are stored zero-based, so document number D with RowNumber 0 yields
                // "D.1". Without an order the label is an empty string.
                return $"{Order.DocumentNumber}.{ProductionOrderRow.RowNumber + 1}";
            }
        }

        public AvailableInventoryPallet(
            int id,
            string sscc,
            ERP.Database.Product product,
            ERP.Database.Customer customer,
            ERP.Database.ProductionOrderRow productionOrderRow,
            ERP.Database.Order order)
        {
            Id = id;
            Sscc = sscc;
            Product = product;
            Customer = customer;
            ProductionOrderRow = productionOrderRow;
            Order = order;
        }
    }
}

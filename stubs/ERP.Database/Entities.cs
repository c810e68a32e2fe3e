// Stand-in for ERP.Database: entity classes of the ERP database.
using System;
using System.Collections.Generic;

namespace ERP.Database
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
        public bool IsDeleted { get; set; }
    }

    public class Pallet : BaseEntity
    {
    }

    public class TripRow : BaseEntity
    {
    }

    public class TripRowPallet : BaseEntity
    {
    }

    public class DepositLocation : BaseEntity
    {
    }

    public class ProductTransaction : BaseEntity
    {
    }

    public class TripActivity : BaseEntity
    {
    }

    public class ReservationRowPallet : BaseEntity
    {
    }

    public class Deposit : BaseEntity
    {
    }

    public class ReservationRow : BaseEntity
    {
    }

    public class WMSAutoDocRequest : BaseEntity
    {
    }

    public class Trip : BaseEntity
    {
    }

    public class SalesOrderRow : BaseEntity
    {
    }

    public class ProductionOrderRow : BaseEntity
    {
    }

    public class InventoryRead : BaseEntity
    {
    }

    public class PaperTypeProductRange : BaseEntity
    {
    }

    public class DepositLoadingZone : BaseEntity
    {
    }

    public class ComboBoxItem : BaseEntity
    {
    }

    public class UserSecureField : BaseEntity
    {
    }

    public class TransactionType : BaseEntity
    {
    }

    public class Supplier : BaseEntity
    {
    }

    public class Product : BaseEntity
    {
    }

    public class PalletMovement : BaseEntity
    {
    }

    public class Customer : BaseEntity
    {
    }

    public class BackInStockPallet : BaseEntity
    {
    }

    public class TransactionTypePalletRule : BaseEntity
    {
    }

    public class Reservation : BaseEntity
    {
    }

    public class PurchaseOrderRow : BaseEntity
    {
    }

    public class PaperType : BaseEntity
    {
    }

    public class Machine : BaseEntity
    {
    }

    public class Inventory : BaseEntity
    {
    }

    public class ExchangeRate : BaseEntity
    {
    }

    public class Delivery : BaseEntity
    {
    }

    public class Setting : BaseEntity
    {
    }

    public class Table : BaseEntity
    {
    }
}

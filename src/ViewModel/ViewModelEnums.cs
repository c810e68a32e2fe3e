/*
 * Enumerations used by view models: the warehouse kind, and in nested namespaces the home
 * section's content, functionality and left-panel choices, plus buffer reading states and pallet
 * matching criteria. None sets explicit values, so each member's number is its position starting
 * at zero, and reordering members changes those numbers.
 */
namespace Jalvovik.WMS.ViewModel
{
    public enum WMSType
    {
        FinishedGood, PaperRoll
    }

    namespace Sections.Home
    {
        public enum ContentType
        {
            WarehouseMap, Trips, 
            Inventory, FreshPallets, 
            MaterialsPreparation, PaperRollsList,
            Transfer, PalletMovementReturn, UniversalRollInbound, Blank, Reservations
        }

        public enum FunctionalityType
        {
            Transfer, Return, Trip, Inventory, LocationChange, PalletMovementReturn, UniversalRollInbound, Reservation, FreshPalletsLocationChange
        }

        public enum LeftContentType
        {
            FreshPallets, BarcodeInformations, Trips, Blank
        }
    }

    namespace Sections.Buffer
    {
        public enum ReadingStatus
        {
            Waiting, Processing, Processed, ToRead, Failed
        }

        public enum PalletInformationType
        {
            SameOrder, SameCustomerReference, SameCustomer, SameTrip, SameProduct
        }
    }
}

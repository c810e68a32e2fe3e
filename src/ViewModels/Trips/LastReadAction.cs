/*
 * Holds a pallet and its trip row together as plain settable data.
 */
using ERP.Database;
using Jalvovik.WMS.Models;

namespace Jalvovik.WMS.ViewModels.Trips
{
    public class LastReadAction
    {
        public Pallet Pallet { get; set; }

        public TripRowItemWrapper TripRow { get; set; }
    }
}

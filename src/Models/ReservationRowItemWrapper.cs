/*
 * Wraps a reservation-row view record for binding, deriving pallet summaries from its
 * ReservationRowPalletItems and comparing them with the row's MainQuantity. The derived properties
 * are recomputed from the wrapped row on every read. The stock and location fields are plain
 * notifying values set from outside. Only Id tolerates a null row, returning 0, while the other
 * derived properties read the row directly.
 */
using ERP.Database.Views;
using System;

namespace Jalvovik.WMS.Models
{
    public class ReservationRowItemWrapper : BaseItem
    {
        public ReservationRowItemWrapper(WMS_ReservationRowItem reservationRowItem) { ReservationRowItem = reservationRowItem; }

        public int Id => ReservationRowItem?.Id ?? 0;

        private WMS_ReservationRowItem _ReservationRowItem;
        public WMS_ReservationRowItem ReservationRowItem { get { return _ReservationRowItem; } set { _ReservationRowItem = value; NotifyPropertyChanged(nameof(ReservationRowItem)); } }

        public System.Collections.Generic.Dictionary<decimal, int> PalletsPerQuantity
        {
            get
            {
                // Groups pallets by exact quantity and orders the groups by size, largest first,
                // before they are inserted. Each key appears once, so Add never meets a duplicate.
                var groupBy = System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.ToList(System.Linq.Enumerable.GroupBy(ReservationRowItem.ReservationRowPalletItems, x => x.Quantity)), x => System.Linq.Enumerable.Count(x));
                var palletsPerQuantity = new System.Collections.Generic.Dictionary<decimal, int>();
                foreach (var item in groupBy)
                {
                    // The decimal quantity is the key as it is, so 12.4 and 11.6 stay two groups.
                    palletsPerQuantity.Add(item.Key, System.Linq.Enumerable.ToList(item).Count);
                }
                return palletsPerQuantity;
            }
        }
        public string PalletsPerQuantityToString
        {
            get
            {
                var str = new System.Text.StringBuilder();
                foreach (var palletPerQuantity in PalletsPerQuantity)
                {
                    // Key is the quantity and Value is the pallet count. For example, two pallets
                    // of 50 and one of 30 give "50 x 2     30 x 1     "; a fraction is shown with no
                    // trailing zeros.
                    str.Append(string.Format("{0:0.######} x {1}     ", palletPerQuantity.Key, palletPerQuantity.Value));
                }
                return str.ToString();
            }
        }


        /// <summary>
        /// DefaultIfEmpty makes an empty pallet list sum to 0. With pallets of 50, 50 and 30,
        /// TotalQuantity is 130 and UdcNumber is 3.
        /// </summary>
        public decimal TotalQuantity { get => System.Linq.Enumerable.Sum(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(ReservationRowItem.ReservationRowPalletItems, x => x.Quantity))); }
        public int UdcNumber => System.Linq.Enumerable.Count(ReservationRowItem.ReservationRowPalletItems);
        public Decimal TheoreticalQuantity => ReservationRowItem.MainQuantity;

        /// <summary>
        /// Exactly one of these three holds. With a MainQuantity of 120 and a total of 130,
        /// HasMorePallets is true.
        /// </summary>
        public bool HasPerfectPallets => TheoreticalQuantity == TotalQuantity;
        public bool HasLessPallets => TheoreticalQuantity > TotalQuantity;
        public bool HasMorePallets => TheoreticalQuantity < TotalQuantity;

        private string _locationsString;
        public string LocationsString { get => _locationsString; set { _locationsString = value; NotifyPropertyChanged(nameof(LocationsString)); } }

        /// <summary>
        /// The stock counts start at 0 until the owner of the wrapper sets them.
        /// </summary>
        private int _stockUdcNumber = 0;
        public int StockUdcNumber { get => _stockUdcNumber; set { _stockUdcNumber = value; NotifyPropertyChanged(nameof(StockUdcNumber)); } }

        private decimal _stockQuantity = 0;
        public decimal StockQuantity { get => _stockQuantity; set { _stockQuantity = value; NotifyPropertyChanged(nameof(StockQuantity)); NotifyPropertyChanged(nameof(TheoreticalQuantity)); } }

        public DateTime? LastUpdate { get; set; }

        /// <summary>
        /// The field is public alongside its property, and assigning the field directly raises no
        /// change notification.
        /// </summary>
        public bool _showDepositLocationsOverEstimatedProductionEndDate = true;
        public bool ShowDepositLocationsOverEstimatedProductionEndDate { get => _showDepositLocationsOverEstimatedProductionEndDate; set { _showDepositLocationsOverEstimatedProductionEndDate = value; NotifyPropertyChanged(nameof(ShowDepositLocationsOverEstimatedProductionEndDate)); } }
    }
}

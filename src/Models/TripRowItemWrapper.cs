/*
 * Wraps a trip-row view record for loading screens, comparing the pallets already on the row with
 * what the trip expects to ship. The expected amounts come from the row's shipping figures, or,
 * when every pallet must ship, from the stock still in the warehouse plus what is already loaded.
 * Stock counts and the locations text are set from outside, and their setters announce the
 * dependent properties so bound views refresh. Display switches read application settings and the
 * active license on every access.
 */
using ERP.Database.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jalvovik.WMS.Models
{
    public class TripRowItemWrapper : BaseItem
    {
        public TripRowItemWrapper(WMS_TripRowItem tripRowItem) { TripRowItem = tripRowItem; }

        public int Id => TripRowItem?.Id ?? 0;

        private WMS_TripRowItem _tripRowItem;
        public WMS_TripRowItem TripRowItem { get { return _tripRowItem; } set { _tripRowItem = value; NotifyPropertyChanged(nameof(TripRowItem)); } }

        /// <summary>
        /// Both switches are read from application settings on each access, so a changed setting
        /// shows on the next read.
        /// </summary>
        public bool ShowPieceOrPalletDimensions => ERP.Domain.Components.AppSettings.GetValue<bool>("WMS.WMSTrips.TripLoadPieceOrPalletDimensions");
        public bool ShowProductCodeOrCustomerReference => ERP.Domain.Components.AppSettings.GetValue<bool>("WMS.WMSTrips.TripLoadProductCodeOrCustomerReference");
        public string Description1
        {
            get
            {
                // When the licensed company code equals a fixed value and the product type is
                // semifinished, the finished product's description is shown instead.
                if (ERP.Domain.ProductActivator.GetActiveLicenseData<string>("Customer.CompanyCode") == "LANDEBEX" && ERP.Domain.ComboBoxItems.ProductGroupProductTypes.IsSemifinishedMaterial(TripRowItem.ProductTypeId))
                {
                    return TripRowItem.FinishedProductDescription1;
                }
                return TripRowItem.ProductDescription1;
            }
        }

        public System.Collections.Generic.Dictionary<decimal, int> PalletsPerQuantity
        {
            get
            {
                // Pallets are keyed by exact quantity, and the groups are ordered by pallet count,
                // largest first, before they are inserted.
                var groupBy = System.Linq.Enumerable.OrderByDescending(System.Linq.Enumerable.ToList(System.Linq.Enumerable.GroupBy(TripRowItem.TripRowPalletItems, x => x.Quantity)), x => System.Linq.Enumerable.Count(x));
                var palletsPerQuantity = new System.Collections.Generic.Dictionary<decimal, int>();
                foreach (var item in groupBy)
                {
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
                    str.Append(string.Format("{0:0.######} x {1}     ", palletPerQuantity.Key, palletPerQuantity.Value));
                }
                return str.ToString();
            }
        }
        public decimal TotalQuantity { get => System.Linq.Enumerable.Sum(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Select(TripRowItem.TripRowPalletItems, x => x.Quantity))); }
        public int UdcNumber => System.Linq.Enumerable.Count(TripRowItem.TripRowPalletItems);
        public Decimal TheoreticalQuantity
        {
            get
            {
                // Without MustShipAllPallets the target is the planned ShippingQuantity. With it,
                // the target is the stock left plus the quantity loaded, so 200 in stock and 130
                // loaded give 330.
                if (!TripRowItem.MustShipAllPallets)
                {
                    return TripRowItem.ShippingQuantity;
                }
                else
                {
                    return StockQuantity + TotalQuantity;
                }
            }
        }
        public int TheoreticalUdcNumber
        {
            get
            {
                // A missing ScheduledUdcNumber counts as 0. Otherwise the target is the stock
                // pallets plus the loaded pallets, so 3 and 5 give 8.
                if (!TripRowItem.MustShipAllPallets)
                {
                    return TripRowItem.ScheduledUdcNumber ?? 0;
                }
                else
                {
                    return StockUdcNumber + UdcNumber;
                }
            }
        }

        /// <summary>
        /// With MustShipAllPallets set, HasPerfectPallets holds only while StockQuantity is 0,
        /// since the target includes the loaded total.
        /// </summary>
        public bool HasPerfectPallets => TheoreticalQuantity == TotalQuantity;
        public bool HasLessPallets => TheoreticalQuantity > TotalQuantity;
        public bool HasMorePallets => TheoreticalQuantity < TotalQuantity;

        /// <summary>
        /// Compares the row's deposit with the deposit held in the session info.
        /// </summary>
        public bool IsFromCurrentDeposit => TripRowItem.DepositId == Jalvovik.WMS.ViewModel.WMSSessionInfos.DepositId;

        public bool ShowScheduledProduction
        {
            get
            {
                // Only an empty string counts here, and LocationsString starts as null, which
                // gives false. The result is true only for a row with scheduled production, empty
                // location text and no pallets yet.
                if (LocationsString == string.Empty)
                {
                    if (TripRowItem.ScheduledProduction != null)
                    {
                        if (!TripRowItem.TripRowPalletItems.Any())
                        {
                            return true;
                        }
                    }
                }
                return false;
            }
        }
        public bool IsStillProducing
        {
            get
            {
                // A row is still producing when production is scheduled but has no ProductionEnd.
                if (TripRowItem.ScheduledProduction != null)
                {
                    if (TripRowItem.ProductionEnd == null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        string _locationsString;
        /// <summary>
        /// The setter also announces ShowScheduledProduction, which depends on this text.
        /// </summary>
        public string LocationsString { get => _locationsString; set { _locationsString = value; NotifyPropertyChanged(nameof(LocationsString)); NotifyPropertyChanged(nameof(ShowScheduledProduction)); } }

        private int _stockUdcNumber = 0;
        public int StockUdcNumber { get => _stockUdcNumber; set { _stockUdcNumber = value; NotifyPropertyChanged(nameof(StockUdcNumber)); NotifyPropertyChanged(nameof(StockM3Quantity)); NotifyPropertyChanged(nameof(TheoreticalUdcNumber)); } }

        private decimal _stockQuantity = 0;
        public decimal StockQuantity { get => _stockQuantity; set { _stockQuantity = value; NotifyPropertyChanged(nameof(StockQuantity)); NotifyPropertyChanged(nameof(StockM3Quantity)); NotifyPropertyChanged(nameof(TheoreticalQuantity)); } }

        public decimal StockM3Quantity { get
            {
                // PalletM3 takes precedence and scales the stock pallet count. Otherwise FluteM3
                // scales the stock quantity, and with neither the volume is 0. For example, 4
                // pallets at 1.5 give 6.
                if (TripRowItem.PalletM3 != null)
                {
                    return StockUdcNumber * TripRowItem.PalletM3.Value;
                }
                else if (TripRowItem.FluteM3 != null)
                {
                    return StockQuantity * TripRowItem.FluteM3.Value;
                }
                return decimal.Zero;
            }
        }

        public DateTime? LastUpdate { get; set; }

        public bool _showDepositLocationsOverEstimatedProductionEndDate = true;
        public bool ShowDepositLocationsOverEstimatedProductionEndDate { get => _showDepositLocationsOverEstimatedProductionEndDate; set { _showDepositLocationsOverEstimatedProductionEndDate = value; NotifyPropertyChanged(nameof(ShowDepositLocationsOverEstimatedProductionEndDate)); } }
    }
}

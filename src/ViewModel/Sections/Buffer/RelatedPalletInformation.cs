/*
 * Plain data holders for the buffer section. RelatedPalletInformation summarises a set of pallets
 * by ids, type, place and totals, and PalletInformation carries one pallet's details. Neither
 * class raises change notifications, so views see values only as they were set.
 */
using ERP.Database;
using ERP.Domain.Extensions;
using System;
using System.Collections.Generic;

namespace Jalvovik.WMS.ViewModel.Sections.Buffer
{
    public class RelatedPalletInformation
    {
        /// <summary>
        /// These are the pallets summarised by this entry. Pallets and Quantity are stored
        /// separately and are not computed from this list.
        /// </summary>
        public List<int> PalletIds { get; set; }
        public PalletInformationType Type { get; set; }

        public string Location { get; set; }
        public string Description { get; set; }
        public string FullDescription { get; set; }

        public int Pallets { get; set; }
        public decimal Quantity { get; set; }

        public RelatedPalletInformation() { }
    }

    public class PalletInformation
    {
        /// <summary>
        /// Both meter values are recomputed on every read by passing a quantity, Grammage and
        /// Height to GetLinearMetersFromWeight, so changing any of these changes the result.
        /// </summary>
        public decimal OriginalMeters => PalletExtensions.GetLinearMetersFromWeight(OriginalQuantity, (decimal?)Grammage, (decimal?)Height);
        public decimal CurrentMeters => PalletExtensions.GetLinearMetersFromWeight(CurrentQuantity, (decimal?)Grammage, (decimal?)Height);

        public DateTime? ShippingDate { get; set; }
        public Customer Customer { get; set; }
        public Product Product { get; set; }

        public PalletType PalletType { get; set; }
        public DepositLocation DepositLocation { get; set; }

        public int? PalletOverallWidth { get; set; }
        public int? PalletOverallLength { get; set; }
        public int? PalletOverallHeight { get; set; }

        public string ExternalReference { get; set; }

        public PaperType PaperType { get; set; }
        public decimal CurrentQuantity { get; set; }

        public bool IsPartial { get; set; }

        public bool HasCertification { get; set; }
        public int Grammage { get; set; }
        public int ProductId { get; set; }
        public decimal Height { get; set; }

        public DateTime InboundDate { get; set; }
        public string InboundDocumentNumber { get; set; }
        public Supplier Supplier { get; set; }

        public Certification Certification { get; set; }
        public decimal OriginalQuantity { get; set; }
    }
}

// Stand-in for ERP.Database: document entities (product transactions, pallet movements, automatic document requests).
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace ERP.Database
{
    public class ProductTransaction : BaseEntity
    {
        public string DocumentNumber { get; set; }
        public DateTime DocumentDate { get; set; }
        public DateTime? IssueDate { get; set; }
        public DateTime? IssueDateTime { get; set; }
        public int TransactionTypeId { get; set; }
        public virtual TransactionType TransactionType { get; set; }
        public int StateId { get; set; }
        public int DepositId { get; set; }
        public int? CustomerId { get; set; }
        public virtual Customer Customer { get; set; }
        public int? SupplierId { get; set; }
        public virtual Supplier Supplier { get; set; }
        public int? CarrierId { get; set; }
        public virtual Carrier Carrier { get; set; }
        public int? DestinationId { get; set; }
        public virtual Destination Destination { get; set; }
        public int? TripId { get; set; }
        public virtual Trip Trip { get; set; }
        public int? MachineId { get; set; }
        public int? PaymentMethodId { get; set; }
        public int? DeadlineId { get; set; }
        public int? CarriageTypeId { get; set; }
        public int? TransportTypeId { get; set; }
        public int? CurrencyId { get; set; }
        public decimal ExchangeRateValue { get; set; }
        public decimal? Discount1 { get; set; }
        public decimal? Discount2 { get; set; }
        public string LicensePlate { get; set; }
        public string TrailerLicensePlate { get; set; }
        public int? LinkedProductTransactionId { get; set; }
        public virtual ICollection<ProductTransactionRow> ProductTransactionRows { get; set; } = new HashSet<ProductTransactionRow>();
        public virtual ICollection<PalletMovement> PalletMovements { get; set; } = new HashSet<PalletMovement>();
    }

    public class ProductTransactionRow : BaseEntity
    {
        public int ProductTransactionId { get; set; }
        public virtual ProductTransaction ProductTransaction { get; set; }
        public bool IsPalletMovement { get; set; }
        public int? ProductId { get; set; }
        public decimal MainQuantity { get; set; }
        public decimal ValuePerUnit { get; set; }
        public decimal InvoiceQuantity { get; set; }
        public decimal InvoiceValuePerUnit { get; set; }
        public bool IsClosed { get; set; }
        public bool IsSuspended { get; set; }
        public int? PurchaseOrderRowId { get; set; }
        public int? DeliveryId { get; set; }
    }

    public class ProductTransactionRowPallet : BaseEntity
    {
        public int ProductTransactionRowId { get; set; }
        public virtual ProductTransactionRow ProductTransactionRow { get; set; }
        public int PalletId { get; set; }
    }

    public class TransactionType : BaseEntity
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public int TreatmentId { get; set; }
    }

    public class TransactionTypePalletRule : BaseEntity
    {
        public int TransactionTypeId { get; set; }
        public int Sequence { get; set; }
        /// <summary>Table of the subject the movement is booked on (customer, destination, carrier or deposit).</summary>
        public int TableId { get; set; }
        /// <summary>+1 or -1, applied to the moved quantity.</summary>
        public int Sign { get; set; }
    }

    public class PalletMovement : BaseEntity
    {
        public int ProductTransactionId { get; set; }
        public virtual ProductTransaction ProductTransaction { get; set; }
        public int ProductId { get; set; }
        public virtual Product Product { get; set; }
        public int SubjectId { get; set; }
        public virtual Subject Subject { get; set; }
        public decimal Quantity { get; set; }
    }

    public class Subject : BaseEntity
    {
        public int TableId { get; set; }
        public int TableRecordId { get; set; }
    }

    public class ExchangeRate : BaseEntity
    {
        public int CurrencyId { get; set; }
        public DateTime Date { get; set; }
        public decimal ExchangeRateValue { get; set; }
    }

    public class WMSAutoDocRequest : BaseEntity
    {
        public string RequestType { get; set; }
        [NotMapped]
        public string ParsedRequestType => RequestType;
        public int TableRecordId { get; set; }
        public bool Pending { get; set; }
        public bool Processed { get; set; }
        public string ErrorMessage { get; set; }
        public string AttachmentPath { get; set; }
        public string Note { get; set; }
        public string DepositCode { get; set; }
        public DateTime CreatedAt { get; set; }
        public int ApplicantUserId { get; set; }
    }
}

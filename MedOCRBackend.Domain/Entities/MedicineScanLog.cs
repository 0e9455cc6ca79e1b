/*
 * Records one medicine scan: the values read from the pack, a copy of the matched product's
 * fields, billing figures and a MatchType. The scan time and scanning user are not stored
 * separately; they are aliases over the inherited audit fields.
 */
using System;
using MedOCRBackend.Domain.Common;

namespace MedOCRBackend.Domain.Entities
{
    public enum MatchType { EXACT_BATCH, DATE_MATCH, MRP_MATCH, NO_MATCH }

    public class MedicineScanLog : BaseAuditableEntity
    {
        public Guid    Id             { get; set; } = Guid.NewGuid();
        public string  BatchNo        { get; set; } = string.Empty;
        /// <summary>
        /// Dates are strings, not DateTime, so they are kept in whatever form they were supplied.
        /// </summary>
        public string? MfgDate        { get; set; }
        public string? ExpDate        { get; set; }
        public double  Quantity       { get; set; } = 1;
        public decimal? ScannedMrp    { get; set; }
        public Guid?   MatchedProductId { get; set; }
        public string? ProductName    { get; set; }
        public string? Brand          { get; set; }
        /// <summary>
        /// The Product* fields sit beside the scanned values, so the values read and the matched
        /// product's values can be compared within a single log.
        /// </summary>
        public string? ProductBatchNo { get; set; }
        public string? ProductMfgDate { get; set; }
        public string? ProductExpDate { get; set; }
        public decimal? Mrp           { get; set; }
        public int?    StockQty       { get; set; }
        public string? RackLocation   { get; set; }
        /// <summary>
        /// Starts as NO_MATCH, so a log that no matching step has updated still reads as unmatched.
        /// </summary>
        public MatchType MatchType    { get; set; } = MatchType.NO_MATCH;

        public string? ProductComposition  { get; set; }
        public string? ProductDosageForm   { get; set; }
        public int?    ProductUnitsPerPack { get; set; }
        public string? ProductCategorySchedule { get; set; }
        public decimal? ProductUnitPrice   { get; set; }
        public decimal? ProductDiscount    { get; set; }
        public string? ProductBarcode      { get; set; }
        public string? ProductStorageInstructions { get; set; }

        // ── Billing fields ──
        public string? InvoiceNo  { get; set; }
        public decimal? Discount   { get; set; }
        public decimal? TotalAmount { get; set; }

        /// <summary>
        /// Reads and writes CreatedAt. Setting ScannedAt therefore also changes the audit creation
        /// time, and without a set it holds the construction time in UTC.
        /// </summary>
        public DateTime ScannedAt           { get => CreatedAt; set => CreatedAt = value; }
        /// <summary>
        /// Alias of CreatedBy; the two always hold the same value.
        /// </summary>
        public Guid?    ScannedByUserId     { get => CreatedBy; set => CreatedBy = value; }
        public string?  ScannedByUsername   { get; set; }
        public Guid?    RetailerId          { get; set; }

        // ── Navigation properties ──
        public User?     ScannedByUser  { get; set; }
        public Product?  MatchedProduct { get; set; }
        public Retailer? Retailer       { get; set; }
    }
}

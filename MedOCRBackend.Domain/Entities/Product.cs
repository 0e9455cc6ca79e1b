/*
 * Describes a stocked medicine batch with its pricing, packaging and storage data, and collects
 * the scan logs that matched it. Its last-change time is derived from the audit fields.
 */
using System;
using System.Collections.Generic;
using MedOCRBackend.Domain.Common;

namespace MedOCRBackend.Domain.Entities
{
    public class Product : BaseAuditableEntity
    {
        public Guid    Id              { get; set; } = Guid.NewGuid();
        public string  Name            { get; set; } = string.Empty;
        public string  BatchNo         { get; set; } = string.Empty;
        public string? Brand           { get; set; }
        public string? MfgDate         { get; set; }
        public string? ExpDate         { get; set; }
        public decimal? Mrp            { get; set; }
        public int     StockQty        { get; set; } = 0;
        public string? RackLocation    { get; set; }
        public string? Composition         { get; set; }
        public string? DosageForm          { get; set; }
        /// <summary>
        /// A new product defaults to 10 units per pack, and its Discount defaults to zero.
        /// </summary>
        public int     UnitsPerPack        { get; set; } = 10;
        public string? CategorySchedule   { get; set; }
        public decimal? UnitPrice          { get; set; }
        public decimal? Discount           { get; set; } = 0.0m;
        public string? Barcode             { get; set; }
        public string? StorageInstructions { get; set; }
        /// <summary>
        /// Falls back to CreatedAt while ModifiedAt is null, so a product that was never edited
        /// reports its creation time. Setting UpdatedAt writes ModifiedAt.
        /// </summary>
        public DateTime UpdatedAt        { get => ModifiedAt ?? CreatedAt; set => ModifiedAt = value; }
        /// <summary>
        /// Starts as an empty list, so logs can be added without a null check.
        /// </summary>
        public ICollection<MedicineScanLog> ScanLogs { get; set; } = new List<MedicineScanLog>();
    }
}

/*
 * Carries the scan workflow: a ScanPayloadDto is matched into a MatchResultDto, a
 * ConfirmScanPayloadDto confirms a chosen product, and ScanAlertDto reports the logged scan with
 * expiry and price flags plus attribution. ProductDto mirrors a stored product with audit stamps,
 * CreateProductDto and UpdateProductDto carry the editable product fields, and UpdateQuantityDto
 * and UpdateScanPayloadDto adjust an existing scan.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Collections.Generic;
using MedOCRBackend.Application.DTOs;

namespace MedOCRBackend.Application.DTOs;

public class ScanPayloadDto
{
    /// <summary>
    /// Only BatchNo is required; the dates stay as text, and Quantity is 1.0 when the client omits
    /// it.
    /// </summary>
    [Required]
    public string BatchNo { get; set; } = string.Empty;

    public string? MfgDate { get; set; }
    public string? ExpDate { get; set; }
    public decimal? ScannedMrp { get; set; }
    public double Quantity { get; set; } = 1.0;
    public string? DeviceName { get; set; }
    public Guid? RetailerId { get; set; }
}

public class MatchResultDto
{
    public bool IsMatched { get; set; }
    public string MatchType { get; set; } = "NO_MATCH"; // "EXACT_BATCH", "MULTIPLE_MATCHES", "NO_MATCH"
    public string BatchNo { get; set; } = string.Empty;
    public string? MfgDate { get; set; } // Extracted Mfg Date
    public string? ExpDate { get; set; } // Extracted Exp Date
    public decimal? ScannedMrp { get; set; } // Extracted MRP
    public List<ProductDto> MatchedProducts { get; set; } = new();
}

public class ConfirmScanPayloadDto
{
    /// <summary>
    /// ProductId names the product the user confirmed; MatchType is EXACT_BATCH when the client
    /// omits it.
    /// </summary>
    public Guid ProductId { get; set; }
    
    [Required]
    public string BatchNo { get; set; } = string.Empty;
    
    public string? MfgDate { get; set; }
    public string? ExpDate { get; set; }
    public decimal? ScannedMrp { get; set; }
    public string MatchType { get; set; } = "EXACT_BATCH"; // "EXACT_BATCH" or "MANUAL_MATCH"
    public double Quantity { get; set; } = 1.0;

    // Optional: Desktop can pass the matched product metadata for instant grid row rendering
    public ProductDto? MatchedProduct { get; set; }

    // Optional identifiers for scan tracking attribution
    public Guid? ScannedByUserId { get; set; }
    /// <summary>
    /// When the caller is authenticated, ScanHub.ConfirmScanFromMobile replaces ScannedByUsername
    /// with the caller's name, and replaces ScannedByUserId only when the caller's NameIdentifier
    /// claim parses as a Guid.
    /// </summary>
    public string? ScannedByUsername { get; set; }
    /// <summary>
    /// UserName is a separate field from ScannedByUsername, and the hub leaves it as sent.
    /// </summary>
    public string? UserName { get; set; }
    public Guid? RetailerId { get; set; }
}

public class ProductDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Brand { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public string? MfgDate { get; set; }
    public string? ExpDate { get; set; }
    public decimal? Mrp { get; set; }
    public int StockQty { get; set; }
    public string? RackLocation { get; set; }
    /// <summary>
    /// UnitsPerPack defaults to 10 in every product shape here, matching the import row.
    /// </summary>
    public int UnitsPerPack { get; set; } = 10;
    public string? Composition { get; set; }
    public string? DosageForm { get; set; }
    public string? CategorySchedule { get; set; }
    public decimal? UnitPrice { get; set; }
    /// <summary>
    /// Discount defaults to zero here and in CreateProductDto, but UpdateProductDto leaves it null
    /// when omitted.
    /// </summary>
    public decimal? Discount { get; set; } = 0.0m;
    public string? Barcode { get; set; }
    public string? StorageInstructions { get; set; }
    public DateTime CreatedAt { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public Guid? ModifiedBy { get; set; }
    public DateTime? DeletedAt { get; set; }
    public Guid? DeletedBy { get; set; }
    /// <summary>
    /// UpdatedAt is non-nullable unlike ModifiedAt, so it always carries a value, DateTime.MinValue
    /// if never set.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
}

public class ScanAlertDto
{
    public Guid ScanId { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public string MatchType { get; set; } = "NO_MATCH"; // "EXACT_BATCH", "MANUAL_MATCH", "MULTIPLE_MATCHES", "NO_MATCH"
    public string? MfgDate { get; set; }
    public string? ExpDate { get; set; }
    public decimal? ScannedMrp { get; set; }
    public DateTime ScannedAt { get; set; }
    public ProductDto? MatchedProduct { get; set; }
    public List<ProductDto> MatchedProducts { get; set; } = new();
    
    // Discrepancies & Alert flags
    public bool HasMrpMismatch { get; set; }
    public bool IsExpired { get; set; }
    public bool IsNearExpiry { get; set; }

    // Attribution
    public Guid? ScannedByUserId { get; set; }
    public string? ScannedByUsername { get; set; }
    public string? UserName { get; set; }
    public Guid? RetailerId { get; set; }
    public string? RetailerName { get; set; }
    public string? InvoiceNo { get; set; }
    public decimal? Discount { get; set; }
    public decimal? TotalAmount { get; set; }
    /// <summary>
    /// Quantity is a double, so it can carry fractional amounts such as 0.5;
    /// ScanHub.UpdateScanQuantity changes it after the scan is logged.
    /// </summary>
    public double Quantity { get; set; } = 1.0;
}

/// <summary>
/// Holds the same editable fields as CreateProductDto, except that Discount has no zero default.
/// </summary>
public class UpdateProductDto
{
    public string Name { get; set; } = string.Empty;
    public string? Brand { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public string? MfgDate { get; set; }
    public string? ExpDate { get; set; }
    public decimal? Mrp { get; set; }
    public int StockQty { get; set; }
    public string? RackLocation { get; set; }
    public int UnitsPerPack { get; set; } = 10;
    public string? Composition { get; set; }
    public string? DosageForm { get; set; }
    public string? CategorySchedule { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? Discount { get; set; }
    public string? Barcode { get; set; }
    public string? StorageInstructions { get; set; }
}

public class CreateProductDto
{
    public string Name { get; set; } = string.Empty;
    public string? Brand { get; set; }
    public string BatchNo { get; set; } = string.Empty;
    public string? MfgDate { get; set; }
    public string? ExpDate { get; set; }
    public decimal? Mrp { get; set; }
    public int StockQty { get; set; }
    public string? RackLocation { get; set; }
    public int UnitsPerPack { get; set; } = 10;
    public string? Composition { get; set; }
    public string? DosageForm { get; set; }
    public string? CategorySchedule { get; set; }
    public decimal? UnitPrice { get; set; }
    public decimal? Discount { get; set; } = 0.0m;
    public string? Barcode { get; set; }
    public string? StorageInstructions { get; set; }
}

public class UpdateQuantityDto
{
    /// <summary>
    /// Defaults to 1.0 when the body omits the quantity.
    /// </summary>
    public double Quantity { get; set; } = 1.0;
}

/// <summary>
/// Every field is nullable, so a client can send just the values it wants to change.
/// </summary>
public class UpdateScanPayloadDto
{
    public string? BatchNo { get; set; }
    public string? MfgDate { get; set; }
    public string? ExpDate { get; set; }
    public decimal? ScannedMrp { get; set; }
    public double? Quantity { get; set; }
}

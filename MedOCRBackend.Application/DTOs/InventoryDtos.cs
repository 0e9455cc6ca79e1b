/*
 * Carries bulk inventory imports: a request holds product rows plus a mode and stock strategy, and
 * the result counts created, updated and failed rows alongside error messages and the imported
 * products. ExtractedBatchRequestDto carries extracted batch text with input mode, key and delay
 * options, and PagedResult wraps one page of any list with its paging numbers.
 */
using Microsoft.AspNetCore.Http;
using System.ComponentModel.DataAnnotations;

namespace MedOCRBackend.Application.DTOs;

public class ExtractedBatchRequestDto
{
    public string? Text { get; set; }
    public string? RawText { get; set; }
    public string? BatchNo { get; set; }
    public string? Mode { get; set; } // "type", "paste", "smart", "auto"
    public bool? PressEnter { get; set; }
    public bool? PressTab { get; set; }
    public int? DelayMs { get; set; }
}

public class ImportProductItemDto
{
    public string Name { get; set; } = string.Empty;
    public string BatchNo { get; set; } = string.Empty;
    
    public string? Brand { get; set; }
    public string? MfgDate { get; set; }
    public string? ExpDate { get; set; }
    public decimal? Mrp { get; set; }
    /// <summary>
    /// A row that omits stock starts at 0, and one that omits pack size gets 10 units per pack.
    /// </summary>
    public int StockQty { get; set; } = 0;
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

public class ImportInventoryRequestDto
{
    public List<ImportProductItemDto> Products { get; set; } = new();
    /// <summary>
    /// Both settings take a default when the request omits them: upsert for mode and add for stock
    /// strategy.
    /// </summary>
    public string Mode { get; set; } = "upsert"; // "insert", "update", "upsert"
    public string StockStrategy { get; set; } = "add"; // "replace" or "add"
}

public class ImportInventoryResultDto
{
    public int TotalProcessed { get; set; }
    public int CreatedCount { get; set; }
    public int UpdatedCount { get; set; }
    public int FailedCount { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<ProductDto> ImportedProducts { get; set; } = new();
}

public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}

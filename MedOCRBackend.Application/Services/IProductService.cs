/*
 * Lists products in full or by page with search and dosage-form filters, creates and updates
 * products, picks stock, and bulk-imports inventory rows; update and pick return nullable results.
 */
using MedOCRBackend.Application.DTOs;

namespace MedOCRBackend.Application.Services;

public interface IProductService
{
    Task<List<ProductDto>> GetAllProductsAsync();
    Task<PagedResult<ProductDto>> GetPagedProductsAsync(int page = 1, int pageSize = 50, string? search = null, string? dosageForm = null);
    Task<ProductDto?> UpdateProductAsync(Guid id, UpdateProductDto dto);
    Task<ProductDto> CreateProductAsync(CreateProductDto dto);
    Task<ProductDto?> PickProductStockAsync(Guid id, int qtyToPick = 1);
    Task<ImportInventoryResultDto> ImportProductsAsync(ImportInventoryRequestDto request);
}

/*
 * Manages the product inventory over an EF Core context. Reads come back sorted by name, either as
 * the whole table or as a page filtered case-insensitively by text and dosage form. Writes cover
 * creating, updating and picking stock, plus a bulk import that merges rows into existing products
 * matched on name, batch and MRP. Write methods load tracked entities, change them, then call
 * SaveChangesAsync once, while reads use AsNoTracking. Products leave the service only as
 * ProductDto copies built by MapToDto, either directly or inside the import result.
 */
using MedOCRBackend.Application.Common.Interfaces;
using MedOCRBackend.Application.DTOs;
using MedOCRBackend.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace MedOCRBackend.Application.Services;

public class ProductService : IProductService
{
    /// <summary>
    /// All methods share this context. Each write method persists its own changes with a single
    /// SaveChangesAsync call at its end.
    /// </summary>
    private readonly IApplicationDbContext _db;

    public ProductService(IApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<List<ProductDto>> GetAllProductsAsync()
    {
        // No tracking is needed because the entities are only mapped to DTOs, never saved. The
        // name ordering is part of the query.
        var products = await _db.Products
            .AsNoTracking()
            .OrderBy(p => p.Name)
            .ToListAsync();

        return products.Select(MapToDto).ToList();
    }

    public async Task<PagedResult<ProductDto>> GetPagedProductsAsync(int page = 1, int pageSize = 50, string? search = null, string? dosageForm = null)
    {
        // Out-of-range paging is clamped instead of rejected: page 0 becomes 1, pageSize 0 becomes
        // 50 and pageSize 1000 becomes 500.
        if (page < 1) page = 1;
        if (pageSize < 1) pageSize = 50;
        if (pageSize > 500) pageSize = 500;

        var query = _db.Products.AsNoTracking().AsQueryable();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // Both the term and the columns are lowercased, so matching ignores case, and Contains
            // makes it a substring match. Name and BatchNo are compared directly, while the
            // optional columns are null-checked first.
            var searchLower = search.Trim().ToLower();
            query = query.Where(p =>
                p.Name.ToLower().Contains(searchLower) ||
                p.BatchNo.ToLower().Contains(searchLower) ||
                (p.Brand != null && p.Brand.ToLower().Contains(searchLower)) ||
                (p.Composition != null && p.Composition.ToLower().Contains(searchLower)) ||
                (p.Barcode != null && p.Barcode.ToLower().Contains(searchLower)) ||
                (p.RackLocation != null && p.RackLocation.ToLower().Contains(searchLower)));
        }

        // A dosage form of "All", in any case, means no filter. The match is a substring, so "tab"
        // selects "Tablet".
        if (!string.IsNullOrWhiteSpace(dosageForm) && !dosageForm.Equals("All", StringComparison.OrdinalIgnoreCase))
        {
            var dosageLower = dosageForm.Trim().ToLower();
            query = query.Where(p => p.DosageForm != null && p.DosageForm.ToLower().Contains(dosageLower));
        }

        // The count runs after the filters but before Skip/Take, so TotalCount is the full
        // filtered size. Example: page 3 with pageSize 50 skips 100 rows and returns rows 101 to
        // 150.
        int totalCount = await query.CountAsync();
        var items = await query
            .OrderBy(p => p.Name)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return new PagedResult<ProductDto>
        {
            Items = items.Select(MapToDto).ToList(),
            TotalCount = totalCount,
            PageNumber = page,
            PageSize = pageSize
        };
    }

    public async Task<ProductDto?> UpdateProductAsync(Guid id, UpdateProductDto dto)
    {
        // The entity is loaded with tracking, so the assignments below become an update on save.
        // An unknown id returns null and nothing is written.
        var p = await _db.Products.FirstOrDefaultAsync(x => x.Id == id);
        if (p == null) return null;

        // Every field is overwritten from the DTO as given, nulls included, with none of the
        // trimming or defaults that CreateProductAsync applies. ModifiedAt is left unchanged here.
        p.Name = dto.Name;
        p.Brand = dto.Brand;
        p.BatchNo = dto.BatchNo;
        p.MfgDate = dto.MfgDate;
        p.ExpDate = dto.ExpDate;
        p.Mrp = dto.Mrp;
        p.StockQty = dto.StockQty;
        p.RackLocation = dto.RackLocation;
        p.Composition = dto.Composition;
        p.DosageForm = dto.DosageForm;
        p.UnitsPerPack = dto.UnitsPerPack;
        p.CategorySchedule = dto.CategorySchedule;
        p.UnitPrice = dto.UnitPrice;
        p.Discount = dto.Discount;
        p.Barcode = dto.Barcode;
        p.StorageInstructions = dto.StorageInstructions;
        p.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();
        return MapToDto(p);
    }

    public async Task<ProductDto> CreateProductAsync(CreateProductDto dto)
    {
        // These checks throw before anything is added to the context, so a rejected call leaves
        // the context untouched.
        if (string.IsNullOrWhiteSpace(dto.Name))
            throw new ArgumentException("Medicine name is mandatory.");
        if (string.IsNullOrWhiteSpace(dto.BatchNo))
            throw new ArgumentException("Batch number is mandatory.");
        if (!dto.Mrp.HasValue)
            throw new ArgumentException("MRP is mandatory.");

        // Blank optional text becomes null and other text is trimmed. A negative StockQty is
        // clamped to 0, a non-positive UnitsPerPack defaults to 10, and a missing Discount becomes
        // 0.
        var product = new Product
        {
            Id = Guid.NewGuid(),
            Name = dto.Name.Trim(),
            Brand = string.IsNullOrWhiteSpace(dto.Brand) ? null : dto.Brand.Trim(),
            BatchNo = dto.BatchNo.Trim(),
            MfgDate = string.IsNullOrWhiteSpace(dto.MfgDate) ? null : dto.MfgDate.Trim(),
            ExpDate = string.IsNullOrWhiteSpace(dto.ExpDate) ? null : dto.ExpDate.Trim(),
            Mrp = dto.Mrp.Value,
            StockQty = Math.Max(0, dto.StockQty),
            RackLocation = string.IsNullOrWhiteSpace(dto.RackLocation) ? null : dto.RackLocation.Trim(),
            Composition = string.IsNullOrWhiteSpace(dto.Composition) ? null : dto.Composition.Trim(),
            DosageForm = string.IsNullOrWhiteSpace(dto.DosageForm) ? null : dto.DosageForm.Trim(),
            UnitsPerPack = dto.UnitsPerPack > 0 ? dto.UnitsPerPack : 10,
            CategorySchedule = string.IsNullOrWhiteSpace(dto.CategorySchedule) ? null : dto.CategorySchedule.Trim(),
            UnitPrice = dto.UnitPrice,
            Discount = dto.Discount ?? 0.0m,
            Barcode = string.IsNullOrWhiteSpace(dto.Barcode) ? null : dto.Barcode.Trim(),
            StorageInstructions = string.IsNullOrWhiteSpace(dto.StorageInstructions) ? null : dto.StorageInstructions.Trim(),
            CreatedAt = DateTime.UtcNow,
            ModifiedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        _db.Products.Add(product);
        await _db.SaveChangesAsync();
        return MapToDto(product);
    }

    public async Task<ProductDto?> PickProductStockAsync(Guid id, int qtyToPick = 1)
    {
        var p = await _db.Products.FirstOrDefaultAsync(x => x.Id == id);
        if (p == null) return null;

        // Stock is floored at zero: picking 5 from a stock of 3 leaves 0.
        p.StockQty = Math.Max(0, p.StockQty - qtyToPick);
        p.UpdatedAt = DateTime.UtcNow;

        await _db.SaveChangesAsync();
        return MapToDto(p);
    }

    public async Task<ImportInventoryResultDto> ImportProductsAsync(ImportInventoryRequestDto request)
    {
        var result = new ImportInventoryResultDto();
        // A null or empty list returns a single error with all counters at zero and skips the
        // save.
        if (request.Products == null || request.Products.Count == 0)
        {
            result.Errors.Add("No products provided for import.");
            return result;
        }

        // Lowercased distinct names are used to preload only the candidate rows the merge below
        // could match.
        var distinctNames = request.Products
            .Where(p => !string.IsNullOrWhiteSpace(p.Name))
            .Select(p => p.Name.Trim().ToLower())
            .Distinct()
            .ToList();

        var matchedDbProducts = new List<Product>();
        // Names are queried 500 at a time to keep each query's value list bounded. For example,
        // 1200 names produce chunks of 500, 500 and 200. The results are tracked, so changes made
        // to them later are saved.
        for (int i = 0; i < distinctNames.Count; i += 500)
        {
            var chunk = distinctNames.Skip(i).Take(500).ToList();
            var dbResults = await _db.Products
                .Where(p => chunk.Contains(p.Name.ToLower()))
                .ToListAsync();
            matchedDbProducts.AddRange(dbResults);
        }

        // The key is lowercased name, lowercased batch and MRP, so the same name and batch at a
        // different MRP counts as a different product. TryAdd keeps the first entity when stored
        // rows collide on a key.
        var dbProductsMap = new Dictionary<(string Name, string Batch, decimal? Mrp), Product>();
        foreach (var dbProduct in matchedDbProducts)
        {
            var key = (dbProduct.Name.Trim().ToLowerInvariant(), (dbProduct.BatchNo ?? string.Empty).Trim().ToLowerInvariant(), dbProduct.Mrp);
            dbProductsMap.TryAdd(key, dbProduct);
        }

        int rowIndex = 0;
        foreach (var item in request.Products)
        {
            rowIndex++;
            // TotalProcessed counts every row, failed ones included. rowIndex is 1-based for the
            // error messages.
            result.TotalProcessed++;

            if (string.IsNullOrWhiteSpace(item.Name))
            {
                result.FailedCount++;
                result.Errors.Add($"Row {rowIndex}: Product Name cannot be empty.");
                continue;
            }

            var normName = item.Name.Trim();
            // A blank batch becomes "DEFAULT" both in the key and in the stored BatchNo, so later
            // rows with a blank batch match that product.
            var normBatch = string.IsNullOrWhiteSpace(item.BatchNo) ? "DEFAULT" : item.BatchNo.Trim();
            var normBarcode = string.IsNullOrWhiteSpace(item.Barcode) ? null : item.Barcode.Trim();

            // MRP goes into the key as the raw nullable value, so a row without MRP matches only a
            // product whose Mrp compares equal to null.
            var key = (normName.ToLowerInvariant(), normBatch.ToLowerInvariant(), item.Mrp);
            if (dbProductsMap.TryGetValue(key, out var existingProduct))
            {
                // Imported stock is added rather than replacing the current value, and negative
                // quantities count as 0. For example, 20 in stock plus a row of 15 gives 35. The
                // other fields below are overwritten only when the row supplies a non-blank or
                // in-range value, so empty cells keep existing data.
                existingProduct.StockQty += Math.Max(0, item.StockQty);

                if (!string.IsNullOrWhiteSpace(item.Brand)) existingProduct.Brand = item.Brand.Trim();
                if (!string.IsNullOrWhiteSpace(item.MfgDate)) existingProduct.MfgDate = item.MfgDate.Trim();
                if (!string.IsNullOrWhiteSpace(item.ExpDate)) existingProduct.ExpDate = item.ExpDate.Trim();
                // A match already shares this MRP through the key, so this assignment leaves the
                // stored value equal.
                if (item.Mrp.HasValue && item.Mrp.Value > 0) existingProduct.Mrp = item.Mrp.Value;
                if (!string.IsNullOrWhiteSpace(item.RackLocation)) existingProduct.RackLocation = item.RackLocation.Trim();
                if (!string.IsNullOrWhiteSpace(item.Composition)) existingProduct.Composition = item.Composition.Trim();
                if (!string.IsNullOrWhiteSpace(item.DosageForm)) existingProduct.DosageForm = item.DosageForm.Trim();
                if (item.UnitsPerPack > 0) existingProduct.UnitsPerPack = item.UnitsPerPack;
                if (!string.IsNullOrWhiteSpace(item.CategorySchedule)) existingProduct.CategorySchedule = item.CategorySchedule.Trim();
                if (item.UnitPrice.HasValue && item.UnitPrice.Value >= 0) existingProduct.UnitPrice = item.UnitPrice.Value;
                if (item.Discount.HasValue && item.Discount.Value >= 0) existingProduct.Discount = item.Discount.Value;
                if (!string.IsNullOrWhiteSpace(normBarcode)) existingProduct.Barcode = normBarcode;
                if (!string.IsNullOrWhiteSpace(item.StorageInstructions)) existingProduct.StorageInstructions = item.StorageInstructions.Trim();

                existingProduct.UpdatedAt = DateTime.UtcNow;
                existingProduct.ModifiedAt = DateTime.UtcNow;
                result.UpdatedCount++;
                // The DTO is a snapshot taken now. If a later row merges into the same product,
                // another DTO showing the newer stock is appended.
                result.ImportedProducts.Add(MapToDto(existingProduct));
            }
            else
            {
                var newProduct = new Product
                {
                    Id = Guid.NewGuid(),
                    Name = normName,
                    Brand = string.IsNullOrWhiteSpace(item.Brand) ? null : item.Brand.Trim(),
                    BatchNo = normBatch,
                    MfgDate = string.IsNullOrWhiteSpace(item.MfgDate) ? null : item.MfgDate.Trim(),
                    ExpDate = string.IsNullOrWhiteSpace(item.ExpDate) ? null : item.ExpDate.Trim(),
                    Mrp = item.Mrp,
                    StockQty = Math.Max(0, item.StockQty),
                    RackLocation = string.IsNullOrWhiteSpace(item.RackLocation) ? null : item.RackLocation.Trim(),
                    Composition = string.IsNullOrWhiteSpace(item.Composition) ? null : item.Composition.Trim(),
                    DosageForm = string.IsNullOrWhiteSpace(item.DosageForm) ? null : item.DosageForm.Trim(),
                    UnitsPerPack = item.UnitsPerPack > 0 ? item.UnitsPerPack : 10,
                    CategorySchedule = string.IsNullOrWhiteSpace(item.CategorySchedule) ? null : item.CategorySchedule.Trim(),
                    UnitPrice = item.UnitPrice,
                    Discount = item.Discount ?? 0.0m,
                    Barcode = normBarcode,
                    StorageInstructions = string.IsNullOrWhiteSpace(item.StorageInstructions) ? null : item.StorageInstructions.Trim(),
                    CreatedAt = DateTime.UtcNow,
                    ModifiedAt = DateTime.UtcNow,
                    UpdatedAt = DateTime.UtcNow
                };

                // Add only stages the insert. Registering the entity in the map lets later rows
                // with the same key merge into it. Example: two "Paracetamol" rows with a blank
                // batch and MRP 30, stock 10 and 5, yield one "DEFAULT" product with stock 15,
                // with CreatedCount 1 and UpdatedCount 1.
                _db.Products.Add(newProduct);
                dbProductsMap[key] = newProduct;
                result.CreatedCount++;
                result.ImportedProducts.Add(MapToDto(newProduct));
            }
        }

        // All inserts and updates are written in this one save. If it throws, the exception
        // propagates and no result is returned.
        await _db.SaveChangesAsync();
        return result;
    }

    /// <summary>
    /// Copies every field, audit fields included, without touching the context. That is why both
    /// tracked and untracked entities can be mapped.
    /// </summary>
    private static ProductDto MapToDto(Product p) => new ProductDto
    {
        Id = p.Id,
        Name = p.Name,
        Brand = p.Brand,
        BatchNo = p.BatchNo,
        MfgDate = p.MfgDate,
        ExpDate = p.ExpDate,
        Mrp = p.Mrp,
        StockQty = p.StockQty,
        RackLocation = p.RackLocation,
        Composition = p.Composition,
        DosageForm = p.DosageForm,
        UnitsPerPack = p.UnitsPerPack,
        CategorySchedule = p.CategorySchedule,
        UnitPrice = p.UnitPrice,
        Discount = p.Discount,
        Barcode = p.Barcode,
        StorageInstructions = p.StorageInstructions,
        CreatedAt = p.CreatedAt,
        CreatedBy = p.CreatedBy,
        ModifiedAt = p.ModifiedAt,
        ModifiedBy = p.ModifiedBy,
        DeletedAt = p.DeletedAt,
        DeletedBy = p.DeletedBy,
        UpdatedAt = p.UpdatedAt
    };
}

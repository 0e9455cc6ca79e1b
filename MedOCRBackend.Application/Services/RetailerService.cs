/*
 * Lists, fetches, creates, updates and soft-deletes retailer records through the injected database
 * context, and returns them as RetailerDto copies rather than entities. Reads use no-tracking
 * queries. Update and delete load a tracked entity, change its fields and persist them with
 * SaveChangesAsync. On both create and update, optional text fields are trimmed, and blank or
 * whitespace-only input is stored as null. Each write logs the retailer name and id after saving.
 */
using MedOCRBackend.Application.Common.Interfaces;
using MedOCRBackend.Application.DTOs;
using MedOCRBackend.Domain.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MedOCRBackend.Application.Services;

public class RetailerService : IRetailerService
{
    private readonly IApplicationDbContext _db;
    private readonly ILogger<RetailerService> _logger;

    public RetailerService(IApplicationDbContext db, ILogger<RetailerService> logger)
    {
        _db = db;
        _logger = logger;
    }

    // ── GET ALL (with optional search) ──
    public async Task<List<RetailerDto>> GetAllRetailersAsync(string? search = null)
    {
        // No tracking is needed because the results are only projected to DTOs and never saved
        // back.
        IQueryable<Retailer> query = _db.Retailers.AsNoTracking();

        if (!string.IsNullOrWhiteSpace(search))
        {
            // The search term is trimmed and lowercased once. Name and address are lowercased
            // inside the query so they match regardless of case, but the phone number is matched
            // as typed. For example, " Ram " becomes "ram" and matches a retailer named "Ramesh
            // Stores".
            var s = search.Trim().ToLower();
            query = query.Where(r =>
                r.Name.ToLower().Contains(s) ||
                (r.PhoneNumber != null && r.PhoneNumber.Contains(s)) ||
                (r.Address != null && r.Address.ToLower().Contains(s)));
        }

        // The Select builds the DTOs inside the query, so only the mapped columns are read,
        // already sorted by name.
        return await query
            .OrderBy(r => r.Name)
            .Select(r => new RetailerDto
            {
                Id = r.Id,
                Name = r.Name,
                PhoneNumber = r.PhoneNumber,
                Address = r.Address,
                Email = r.Email,
                Gstin = r.Gstin,
                IsActive = r.IsActive,
                CreatedAt = r.CreatedAt
            })
            .ToListAsync();
    }

    // ── GET BY ID ──
    public async Task<RetailerDto?> GetRetailerByIdAsync(Guid id)
    {
        var r = await _db.Retailers
            .AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id);

        // An unknown id returns null instead of throwing, leaving the caller to choose the
        // response.
        if (r is null) return null;

        return new RetailerDto
        {
            Id = r.Id,
            Name = r.Name,
            PhoneNumber = r.PhoneNumber,
            Address = r.Address,
            Email = r.Email,
            Gstin = r.Gstin,
            IsActive = r.IsActive,
            CreatedAt = r.CreatedAt
        };
    }

    // ── CREATE ──
    public async Task<RetailerDto> CreateRetailerAsync(CreateRetailerDto dto, Guid? createdByUserId = null)
    {
        // The id is generated here, so it is known before saving and can be used in the log and
        // the result. New retailers always start active. Name is trimmed without a null check, so
        // dto.Name must not be null.
        var retailer = new Retailer
        {
            Id = Guid.NewGuid(),
            Name = dto.Name.Trim(),
            PhoneNumber = string.IsNullOrWhiteSpace(dto.PhoneNumber) ? null : dto.PhoneNumber.Trim(),
            Address = string.IsNullOrWhiteSpace(dto.Address) ? null : dto.Address.Trim(),
            Email = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email.Trim(),
            Gstin = string.IsNullOrWhiteSpace(dto.Gstin) ? null : dto.Gstin.Trim(),
            IsActive = true,
            CreatedAt = DateTime.UtcNow,
            CreatedBy = createdByUserId
        };

        _db.Retailers.Add(retailer);
        // Saving comes before logging, so a save that throws is never logged as a created
        // retailer.
        await _db.SaveChangesAsync();

        _logger.LogInformation("Retailer created: {RetailerName} (ID: {RetailerId})", retailer.Name, retailer.Id);

        return new RetailerDto
        {
            Id = retailer.Id,
            Name = retailer.Name,
            PhoneNumber = retailer.PhoneNumber,
            Address = retailer.Address,
            Email = retailer.Email,
            Gstin = retailer.Gstin,
            IsActive = retailer.IsActive,
            CreatedAt = retailer.CreatedAt
        };
    }

    // ── UPDATE ──
    public async Task<RetailerDto?> UpdateRetailerAsync(Guid id, UpdateRetailerDto dto, Guid? modifiedByUserId = null)
    {
        // The query is tracked (no AsNoTracking), so SaveChangesAsync detects the field changes
        // made below.
        var retailer = await _db.Retailers.FirstOrDefaultAsync(x => x.Id == id);
        if (retailer is null) return null;

        // Every field is overwritten, so a blank or null optional field in the dto clears the
        // stored value. This is a full replace, not a partial patch.
        retailer.Name = dto.Name.Trim();
        retailer.PhoneNumber = string.IsNullOrWhiteSpace(dto.PhoneNumber) ? null : dto.PhoneNumber.Trim();
        retailer.Address = string.IsNullOrWhiteSpace(dto.Address) ? null : dto.Address.Trim();
        retailer.Email = string.IsNullOrWhiteSpace(dto.Email) ? null : dto.Email.Trim();
        retailer.Gstin = string.IsNullOrWhiteSpace(dto.Gstin) ? null : dto.Gstin.Trim();
        retailer.IsActive = dto.IsActive;
        // CreatedAt is left untouched, and only the modification audit fields are set.
        retailer.ModifiedAt = DateTime.UtcNow;
        retailer.ModifiedBy = modifiedByUserId;

        await _db.SaveChangesAsync();
        _logger.LogInformation("Retailer updated: {RetailerName} (ID: {RetailerId})", retailer.Name, retailer.Id);

        return new RetailerDto
        {
            Id = retailer.Id,
            Name = retailer.Name,
            PhoneNumber = retailer.PhoneNumber,
            Address = retailer.Address,
            Email = retailer.Email,
            Gstin = retailer.Gstin,
            IsActive = retailer.IsActive,
            CreatedAt = retailer.CreatedAt
        };
    }

    // ── DELETE (soft delete — sets DeletedAt and DeletedBy) ──
    public async Task<bool> DeleteRetailerAsync(Guid id, Guid? deletedByUserId = null)
    {
        var retailer = await _db.Retailers.FirstOrDefaultAsync(x => x.Id == id);
        if (retailer is null) return false;

        // The row is kept; only the deletion audit fields are filled in.
        retailer.DeletedAt = DateTime.UtcNow;
        retailer.DeletedBy = deletedByUserId;

        await _db.SaveChangesAsync();
        _logger.LogInformation("Retailer soft-deleted: {RetailerName} (ID: {RetailerId})", retailer.Name, retailer.Id);

        // True means a matching retailer was found and marked. False is returned only when no
        // retailer has that id.
        return true;
    }
}

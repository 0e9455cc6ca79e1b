/*
 * Lists, fetches, creates, updates and deletes retailers, with an optional acting user id on each
 * change; the get and update methods return nullable results.
 */
using MedOCRBackend.Application.DTOs;

namespace MedOCRBackend.Application.Services;

public interface IRetailerService
{
    Task<List<RetailerDto>> GetAllRetailersAsync(string? search = null);
    Task<RetailerDto?> GetRetailerByIdAsync(Guid id);
    Task<RetailerDto> CreateRetailerAsync(CreateRetailerDto dto, Guid? createdByUserId = null);
    Task<RetailerDto?> UpdateRetailerAsync(Guid id, UpdateRetailerDto dto, Guid? modifiedByUserId = null);
    Task<bool> DeleteRetailerAsync(Guid id, Guid? deletedByUserId = null);
}

/*
 * Handles first-run admin setup, login, staff creation and per-staff statistics; NeedsSetupAsync
 * reports whether setup is still required.
 */
using MedOCRBackend.Application.DTOs;

namespace MedOCRBackend.Application.Services;

public interface IAuthService
{
    Task<bool> NeedsSetupAsync();
    Task<AuthResult> SetupAdminAsync(SetupAdminDto dto);
    Task<AuthResult> LoginAsync(LoginDto dto);
    Task<AuthResult> CreateStaffAsync(CreateStaffDto dto);
    Task<List<StaffStatsDto>> GetStaffStatsAsync();
}

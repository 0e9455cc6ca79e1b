namespace MedOCRBackend.Application.Common.Interfaces;

public interface IRegistrationServerClient
{
    Task<RegistrationSyncResult> SyncUserAsync(
        Guid userId,
        string username,
        string email,
        string passwordHash,
        string fullName,
        string role = "Admin",
        string? deviceId = null);
}

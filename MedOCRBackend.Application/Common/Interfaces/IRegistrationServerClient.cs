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

/// <summary>
/// Success is false when no registration server answered; the other fields then keep their
/// defaults and ErrorMessage says why.
/// </summary>
public class RegistrationSyncResult
{
    public bool Success { get; set; }
    public bool IsExpired { get; set; }
    public DateTime? PlanExpiryDate { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? ErrorMessage { get; set; }
}

/*
 * Sends a user's account details as JSON to a registration server's /api/Sync/user endpoint and
 * turns the reply into a RegistrationSyncResult. SyncUserAsync tries the configured base URL
 * first, then three fixed local addresses in order, and stops at the first success status. A
 * non-success status or an exception is logged, and the next address is tried. If every address
 * fails, the method returns an unsuccessful result instead of throwing.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using MedOCRBackend.Application.Common.Interfaces;

namespace MedOCRBackend.Infrastructure.Services;

/// <summary>
/// Concrete client to sync local users with the external OCR Registration Server.
/// </summary>
public class RegistrationServerClient : IRegistrationServerClient
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly ILogger<RegistrationServerClient> _logger;

    public RegistrationServerClient(
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration,
        ILogger<RegistrationServerClient> logger)
    {
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        _logger = logger;
    }

    public async Task<RegistrationSyncResult> SyncUserAsync(Guid userId, string username, string email, string passwordHash, string fullName, string role = "Admin", string? deviceId = null)
    {
        var registrationBaseUrl = _configuration["RegistrationServer:BaseUrl"] ?? "https://registration.example";
        registrationBaseUrl = registrationBaseUrl.TrimEnd('/');

        var payload = new
        {
            UserId = userId,
            Username = username.Trim().ToLower(),
            Email = email.Trim().ToLower(),
            PasswordHash = passwordHash,
            FullName = fullName.Trim(),
            Role = string.IsNullOrWhiteSpace(role) ? "Admin" : role.Trim(),
            DeviceId = deviceId
        };

        var jsonBody = JsonSerializer.Serialize(payload);
        var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

        // Support remote production server, localhost HTTP, and localhost HTTPS variants
        var candidateUrls = new[]
        {
            registrationBaseUrl,
            "http://localhost:5029",
            "https://localhost:7083",
            "http://127.0.0.1:5029"
        };

        // The client has a 5-second timeout, and each attempt also gets its own 5-second token.
        // Four unreachable addresses therefore take roughly 20 seconds before the method falls
        // back.
        var client = _httpClientFactory.CreateClient();
        client.Timeout = TimeSpan.FromSeconds(5); // Keep timeout reasonable for clean offline transition

        // Order matters: the first address that returns a 2xx status ends the loop, and later
        // addresses are not contacted.
        foreach (var baseUrl in candidateUrls)
        {
            var endpoint = $"{baseUrl}/api/Sync/user";
            try
            {
                _logger.LogInformation("Calling OCR Registration Server at {Endpoint} for user {Username} ({UserId})...", endpoint, username, userId);
                
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
                var response = await client.PostAsync(endpoint, content, cts.Token);

                // Only 2xx replies are parsed. Any other status is logged and the loop moves on to
                // the next address.
                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync(cts.Token);
                    using var doc = JsonDocument.Parse(responseBody);
                    var root = doc.RootElement;

                    var isExpired = false;
                    // Both camelCase and PascalCase names are accepted. A missing property leaves
                    // false, but a non-boolean value makes GetBoolean throw, and the catch below
                    // treats that like a failed address.
                    if (root.TryGetProperty("isExpired", out var expProp) || root.TryGetProperty("IsExpired", out expProp))
                    {
                        isExpired = expProp.GetBoolean();
                    }

                    DateTime? expiryDate = null;
                    if (root.TryGetProperty("planExpiryDate", out var dateProp) || root.TryGetProperty("PlanExpiryDate", out dateProp))
                    {
                        // A date string that TryGetDateTime cannot parse leaves expiryDate null. A
                        // non-string value throws instead and is handled by the catch.
                        if (dateProp.TryGetDateTime(out var parsedDate))
                        {
                            expiryDate = parsedDate;
                        }
                    }

                    var message = string.Empty;
                    if (root.TryGetProperty("message", out var msgProp) || root.TryGetProperty("Message", out msgProp))
                    {
                        // A JSON null message is stored as an empty string.
                        message = msgProp.GetString() ?? string.Empty;
                    }

                    _logger.LogInformation("Registration Server sync succeeded: User={Username} | IsExpired={IsExpired} | PlanExpiryDate={PlanExpiryDate} | Msg={Msg}", username, isExpired, expiryDate, message);

                    return new RegistrationSyncResult
                    {
                        Success = true,
                        IsExpired = isExpired,
                        PlanExpiryDate = expiryDate,
                        Message = message
                    };
                }
                else
                {
                    _logger.LogWarning("Registration Server returned non-success code {StatusCode} from {Endpoint}.", response.StatusCode, endpoint);
                }
            }
            catch (Exception ex)
            {
                // Timeouts, connection errors and JSON parse failures all end up here. They are
                // only logged, and the loop then tries the next address.
                _logger.LogWarning("Failed to connect to Registration Server at {Endpoint}: {ErrorMessage}", endpoint, ex.Message);
            }
        }

        _logger.LogWarning("OCR Registration Server unreachable across all candidate endpoints. Falling back to local state.");
        // Reached only after every candidate address has thrown or returned a non-success status.
        return new RegistrationSyncResult { Success = false, ErrorMessage = "Registration server unreachable." };
    }
}

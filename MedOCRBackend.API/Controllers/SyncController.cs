/*
 * Returns the caller's account expiry status and the app version, with a registration server
 * deciding the expiry status. The user id comes from the NameIdentifier claim and the user is
 * loaded from the local database. The registration server is then asked about that user. If it
 * answers successfully, its IsExpired value wins and is written back locally when the two differ.
 * If it answers unsuccessfully or throws, the local value is used, so the sync still succeeds
 * while the server is down.
 */
using MedOCRBackend.Application.Common.Interfaces;
using MedOCRBackend.Application.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System.Security.Claims;

namespace MedOCRBackend.API.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
public class SyncController : ControllerBase
{
    private readonly IApplicationDbContext _db;
    private readonly IConfiguration _config;
    private readonly IRegistrationServerClient _registrationServerClient;
    private readonly ILogger<SyncController> _logger;

    public SyncController(
        IApplicationDbContext db,
        IConfiguration config,
        IRegistrationServerClient registrationServerClient,
        ILogger<SyncController> logger)
    {
        _db = db;
        _config = config;
        _registrationServerClient = registrationServerClient;
        _logger = logger;
    }

    [HttpPost]
    public async Task<ActionResult<SyncResponseDto>> Sync()
    {
        // Extract user identity from the JWT token claim
        var userIdClaim = User.FindFirst(ClaimTypes.NameIdentifier);
        // A missing claim, or one that is not a GUID such as a plain username, gives 401 before
        // any database access.
        if (userIdClaim == null || !Guid.TryParse(userIdClaim.Value, out var userId))
        {
            _logger.LogWarning("Sync called with invalid or missing userId claim.");
            return Unauthorized(new { message = "Invalid token: userId claim is missing." });
        }

        // Fetch the authenticated user from the database
        var user = await _db.Users.FirstOrDefaultAsync(u => u.Id == userId);
        if (user == null)
        {
            _logger.LogWarning("Sync: User {UserId} not found in database.", userId);
            return NotFound(new { message = "User account not found." });
        }

        // Starting from the local flag gives both fallback paths a value without extra
        // assignments.
        bool isExpired = user.IsExpired;

        // Forward to the centralized registration server (Source of Truth)
        try
        {
            // The local user record, including its password hash, is sent with a null final
            // argument.
            var regResult = await _registrationServerClient.SyncUserAsync(
                user.Id,
                user.Username,
                user.Email,
                user.PasswordHash,
                user.FullName,
                user.Role,
                null);

            if (regResult.Success)
            {
                // The server's value goes into the response even when the local copy already
                // agrees.
                isExpired = regResult.IsExpired;

                // Update local DB if status drifted
                if (user.IsExpired != regResult.IsExpired)
                {
                    user.IsExpired = regResult.IsExpired;
                    // The save happens only when the flags differ, so an unchanged status causes
                    // no write. Passing CancellationToken.None keeps the save from being tied to
                    // the request.
                    await _db.SaveChangesAsync(CancellationToken.None);
                }
            }
            else
            {
                // Fallback to local state if server returns unsuccessful response but no exception
                _logger.LogWarning("Registration server sync returned unsuccessful. Falling back to local DB IsExpired={IsExpired}.", user.IsExpired);
            }
        }
        catch (Exception ex)
        {
            // Catching every exception turns any remote failure into a logged warning followed by
            // a normal 200 built from local state.
            _logger.LogWarning(ex, "Registration server unreachable during sync. Falling back to local DB IsExpired={IsExpired}. Error: {Message}", user.IsExpired, ex.Message);
        }

        // Uses "1.0.0" when the AppVersion key is absent from configuration.
        var latestVersion = _config["AppVersion"] ?? "1.0.0";

        _logger.LogInformation(
            "Sync Complete: User={Username} | IsExpired={IsExpired} | Version={Version}",
            user.Username, isExpired, latestVersion);

        // The user id is sent as a string from the local record, not from the registration result.
        return Ok(new SyncResponseDto
        {
            LatestVersion = latestVersion,
            IsExpired = isExpired,
            UserId = user.Id.ToString(),
            Username = user.Username
        });
    }
}

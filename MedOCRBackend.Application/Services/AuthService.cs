/*
 * Handles first-admin setup, login, staff creation and per-user scan statistics against the
 * application database. Passwords are hashed and checked with ASP.NET Core Identity's
 * PasswordHasher. Setup and login return a JWT from the token generator inside an AuthResult.
 * Admin setup runs only while the Users table is empty. The new admin is then relayed to the
 * registration server client, and a failed relay is logged without removing the saved user.
 * Usernames and emails are stored trimmed and lower-cased, and lookups compare against that same
 * form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MedOCRBackend.Application.Common.Interfaces;
using MedOCRBackend.Application.DTOs;
using MedOCRBackend.Domain.Entities;

namespace MedOCRBackend.Application.Services;

/// <summary>
/// Outcome of an auth call: on failure ErrorMessage is set and Response stays null, and on success
/// Response holds the account data.
/// </summary>
public class AuthResult
{
    public bool Succeeded { get; set; }
    public string? ErrorMessage { get; set; }
    public AuthResponseDto? Response { get; set; }
}

public class AuthService : IAuthService
{
    private readonly IApplicationDbContext _context;
    private readonly IJwtTokenGenerator _tokenGenerator;
    private readonly IRegistrationServerClient _registrationServerClient;
    private readonly ILogger<AuthService> _logger;
    /// <summary>
    /// Built in the constructor rather than injected, so it hashes with the hasher's default
    /// options.
    /// </summary>
    private readonly PasswordHasher<User> _passwordHasher;

    public AuthService(
        IApplicationDbContext context,
        IJwtTokenGenerator tokenGenerator,
        IRegistrationServerClient registrationServerClient,
        ILogger<AuthService> logger)
    {
        _context = context;
        _tokenGenerator = tokenGenerator;
        _registrationServerClient = registrationServerClient;
        _logger = logger;
        _passwordHasher = new PasswordHasher<User>();
    }

    /// <summary>
    /// True only while no user of any role exists, the same condition SetupAdminAsync uses to allow
    /// setup.
    /// </summary>
    public async Task<bool> NeedsSetupAsync()
    {
        return !await _context.Users.AnyAsync();
    }

    public async Task<AuthResult> SetupAdminAsync(SetupAdminDto dto)
    {
        // Any existing user closes this path, so setup can succeed only once.
        if (await _context.Users.AnyAsync())
        {
            return new AuthResult { Succeeded = false, ErrorMessage = "Admin setup has already been completed." };
        }

        if (string.IsNullOrWhiteSpace(dto.Username) || string.IsNullOrWhiteSpace(dto.Password))
        {
            return new AuthResult { Succeeded = false, ErrorMessage = "Username and Password are required." };
        }

        var adminUser = new User
        {
            Id = Guid.NewGuid(),
            Username = dto.Username.Trim().ToLower(),
            Email = dto.Email.Trim().ToLower(),
            FullName = dto.FullName.Trim(),
            Role = "Admin",
            CreatedAt = DateTime.UtcNow
        };
        // Hashing comes after the object is built because the hasher takes the user instance as an
        // argument.
        adminUser.PasswordHash = _passwordHasher.HashPassword(adminUser, dto.Password);

        _context.Users.Add(adminUser);
        // The user is committed before the relay, so it persists even if the registration server
        // call throws.
        await _context.SaveChangesAsync();

        try
        {
            var syncResult = await _registrationServerClient.SyncUserAsync(
                adminUser.Id,
                adminUser.Username,
                adminUser.Email,
                adminUser.PasswordHash,
                adminUser.FullName,
                adminUser.Role,
                dto.DeviceId
            );

            // IsExpired is written back only when the sync reports success and the value differs,
            // which avoids a second save when nothing changed.
            if (syncResult.Success && adminUser.IsExpired != syncResult.IsExpired)
            {
                adminUser.IsExpired = syncResult.IsExpired;
                await _context.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            // The exception is swallowed, so setup still returns success and a token.
            _logger.LogWarning(ex, "Failed to relay new Admin account to OCR Registration Server: {Message}", ex.Message);
        }

        var token = _tokenGenerator.GenerateToken(adminUser.Id, adminUser.Username, adminUser.Role);
        var response = new AuthResponseDto
        {
            Token = token,
            Username = adminUser.Username,
            FullName = adminUser.FullName,
            Role = adminUser.Role,
            UserId = adminUser.Id.ToString()
        };

        return new AuthResult { Succeeded = true, Response = response };
    }

    public async Task<AuthResult> LoginAsync(LoginDto dto)
    {
        // Login matches on the normalized email, not the username.
        var user = await _context.Users.FirstOrDefaultAsync(u => u.Email == dto.Email.Trim().ToLower());
        if (user == null)
        {
            return new AuthResult { Succeeded = false, ErrorMessage = "Invalid email or password." };
        }

        var result = _passwordHasher.VerifyHashedPassword(user, user.PasswordHash, dto.Password);
        // Only Failed is rejected, so SuccessRehashNeeded passes as a success and the stored hash
        // is left unchanged.
        if (result == PasswordVerificationResult.Failed)
        {
            // Both failure paths return the same message, so a caller cannot tell an unknown email
            // from a wrong password.
            return new AuthResult { Succeeded = false, ErrorMessage = "Invalid email or password." };
        }

        var token = _tokenGenerator.GenerateToken(user.Id, user.Username, user.Role);
        var response = new AuthResponseDto
        {
            Token = token,
            Username = user.Username,
            FullName = user.FullName,
            Role = user.Role,
            UserId = user.Id.ToString()
        };

        return new AuthResult { Succeeded = true, Response = response };
    }

    public async Task<AuthResult> CreateStaffAsync(CreateStaffDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Username) || string.IsNullOrWhiteSpace(dto.Password))
        {
            return new AuthResult { Succeeded = false, ErrorMessage = "Username and Password are required." };
        }

        // A match on either the username or the email blocks creation, comparing both in
        // normalized form.
        bool userExists = await _context.Users.AnyAsync(u => u.Username == dto.Username.Trim().ToLower() || u.Email == dto.Email.Trim().ToLower());
        if (userExists)
        {
            return new AuthResult { Succeeded = false, ErrorMessage = "Username or Email already exists." };
        }

        var newStaff = new User
        {
            Id = Guid.NewGuid(),
            Username = dto.Username.Trim().ToLower(),
            Email = dto.Email.Trim().ToLower(),
            FullName = dto.FullName.Trim(),
            Role = dto.Role.Trim(),
            CreatedAt = DateTime.UtcNow
        };
        newStaff.PasswordHash = _passwordHasher.HashPassword(newStaff, dto.Password);

        _context.Users.Add(newStaff);
        // Unlike admin setup, this path does not relay the account to the registration server.
        await _context.SaveChangesAsync();

        // No Token or UserId is set, so creating staff does not log that account in.
        var response = new AuthResponseDto
        {
            Username = newStaff.Username,
            FullName = newStaff.FullName,
            Role = newStaff.Role
        };

        return new AuthResult { Succeeded = true, Response = response };
    }

    public async Task<List<StaffStatsDto>> GetStaffStatsAsync()
    {
        // Midnight UTC of the current day, so ScansToday counts from the UTC day start, not the
        // local one.
        var todayUtc = DateTime.UtcNow.Date;

        var allUsers = await _context.Users.ToListAsync();
        var stats = new List<StaffStatsDto>();

        foreach (var u in allUsers)
        {
            // Two count queries run per user, so N users cost 2N database round trips after the
            // initial load.
            var totalScans = await _context.ScanLogs.CountAsync(s => s.ScannedByUserId == u.Id);
            var scansToday = await _context.ScanLogs.CountAsync(s => s.ScannedByUserId == u.Id && s.ScannedAt >= todayUtc);

            stats.Add(new StaffStatsDto
            {
                Id = u.Id,
                FullName = u.FullName,
                Username = u.Username,
                Email = u.Email,
                Role = u.Role,
                TotalScans = totalScans,
                ScansToday = scansToday,
                CreatedAt = u.CreatedAt
            });
        }

        // Includes every user regardless of role, with zero counts for users who have no scans.
        return stats;
    }
}

/*
 * Reads who made the current HTTP request through IHttpContextAccessor, giving null or false when
 * there is no request context or the user is not authenticated.
 */
using System;
using MedOCRBackend.Application.Common.Interfaces;
using Microsoft.AspNetCore.Http;

namespace MedOCRBackend.Infrastructure.Services;

public class CurrentUserService : ICurrentUserService
{
    private readonly IHttpContextAccessor _httpContextAccessor;

    public CurrentUserService(IHttpContextAccessor httpContextAccessor)
    {
        _httpContextAccessor = httpContextAccessor;
    }

    public Guid? UserId 
    {
        get
        {
            var user = _httpContextAccessor.HttpContext?.User;
            if (user?.Identity?.IsAuthenticated == true)
            {
                // The NameIdentifier claim is tried first, then "sub", then "id", and the first
                // non-null value wins. If that value isn't a Guid, the result is null and the
                // later claims are never tried.
                var idClaim = user.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                              ?? user.FindFirst("sub")?.Value
                              ?? user.FindFirst("id")?.Value;

                if (!string.IsNullOrEmpty(idClaim) && Guid.TryParse(idClaim, out var parsedId))
                {
                    return parsedId;
                }
            }
            return null;
        }
    }

    public string? Username => _httpContextAccessor.HttpContext?.User?.Identity?.Name;

    public bool IsAuthenticated => _httpContextAccessor.HttpContext?.User?.Identity?.IsAuthenticated == true;
}

/*
 * Describes the calling user: an optional id and name, plus an authenticated flag.
 */
using System.Security.Claims;

namespace MedOCRBackend.Application.Common.Interfaces;

public interface ICurrentUserService
{
    Guid? UserId { get; }
    string? Username { get; }
    bool IsAuthenticated { get; }
}

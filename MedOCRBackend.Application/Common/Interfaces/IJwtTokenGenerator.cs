/*
 * Builds a JWT string from a user's id, username and role.
 */
namespace MedOCRBackend.Application.Common.Interfaces;

public interface IJwtTokenGenerator
{
    string GenerateToken(Guid userId, string username, string role);
}

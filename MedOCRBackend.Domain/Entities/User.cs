using System;
using MedOCRBackend.Domain.Common;

namespace MedOCRBackend.Domain.Entities
{
    /// <summary>
    /// A staff or admin account; Username and Email are stored trimmed and lowercased.
    /// </summary>
    public class User : BaseAuditableEntity
    {
        public Guid    Id           { get; set; } = Guid.NewGuid();
        public string  Username     { get; set; } = string.Empty;
        public string  Email        { get; set; } = string.Empty;
        public string  PasswordHash { get; set; } = string.Empty;
        public string  FullName     { get; set; } = string.Empty;
        public string  Role         { get; set; } = string.Empty;
        /// <summary>
        /// The plan expiry flag as last answered by the registration server.
        /// </summary>
        public bool    IsExpired    { get; set; }
    }
}

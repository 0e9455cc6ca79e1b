using System;
using MedOCRBackend.Domain.Common;

namespace MedOCRBackend.Domain.Entities
{
    public class Retailer : BaseAuditableEntity
    {
        public Guid    Id          { get; set; } = Guid.NewGuid();
        public string  Name        { get; set; } = string.Empty;
        public string? PhoneNumber { get; set; }
        public string? Address     { get; set; }
        public string? Email       { get; set; }
        public string? Gstin       { get; set; }
        /// <summary>
        /// IsActive is separate from soft deletion: an inactive retailer still passes the DeletedAt
        /// query filter.
        /// </summary>
        public bool    IsActive    { get; set; } = true;
    }
}

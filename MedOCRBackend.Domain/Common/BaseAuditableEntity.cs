/*
 * Holds the audit timestamps and user ids that entities inherit. Deletion is soft: setting
 * DeletedAt marks the row, and IsDeleted only reads it.
 */
using System;

namespace MedOCRBackend.Domain.Common
{
    public abstract class BaseAuditableEntity
    {
        /// <summary>
        /// Defaults to the UTC time the object is constructed, not the time it is saved.
        /// </summary>
        public DateTime  CreatedAt  { get; set; } = DateTime.UtcNow;
        public Guid?     CreatedBy  { get; set; }
        public DateTime? ModifiedAt { get; set; }
        public Guid?     ModifiedBy { get; set; }
        public DateTime? DeletedAt  { get; set; }
        public Guid?     DeletedBy  { get; set; }
        public bool      IsDeleted  => DeletedAt.HasValue;
    }
}

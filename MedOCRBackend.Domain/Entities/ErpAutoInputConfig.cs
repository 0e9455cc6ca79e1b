/*
 * Stores one named set of ERP auto-input timings, a default quantity and step settings, with
 * defaults applied when a new config is constructed.
 */
using System;
using MedOCRBackend.Domain.Common;

namespace MedOCRBackend.Domain.Entities
{
    public class ErpAutoInputConfig : BaseAuditableEntity
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public string DeliveryMode { get; set; } = "backendApi";
        public int CountdownSeconds { get; set; } = 3;
        public int KeyDelayMs { get; set; } = 120;
        public int StepDelayMs { get; set; } = 180;
        public int ItemDelayMs { get; set; } = 450;
        public int DefaultQty { get; set; } = 1;
        /// <summary>
        /// Kept as raw text and never parsed here; the default is an empty JSON array.
        /// </summary>
        public string StepsJson { get; set; } = "[]";
        public bool IsDefault { get; set; } = false;
    }
}

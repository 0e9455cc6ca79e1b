/*
 * Defines retailer create, update and read shapes; create and update carry DataAnnotations limits
 * checked during model validation, and update adds the active flag.
 */
using System.ComponentModel.DataAnnotations;

namespace MedOCRBackend.Application.DTOs;

public class CreateRetailerDto
{
    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// A phone, when given, must be exactly ten characters and match the pattern of a first digit
    /// from 6 to 9 followed by nine digits, so 9876543210 passes and 5876543210 fails. A null phone
    /// skips both checks.
    /// </summary>
    [StringLength(10, MinimumLength = 10, ErrorMessage = "Phone number must be exactly 10 digits.")]
    [RegularExpression(@"^[6-9]\d{9}$", ErrorMessage = "Phone number must be exactly 10 digits starting with 6, 7, 8, or 9.")]
    public string? PhoneNumber { get; set; }

    [StringLength(500)]
    public string? Address { get; set; }

    [StringLength(150)]
    [EmailAddress]
    public string? Email { get; set; }

    [StringLength(50)]
    public string? Gstin { get; set; }
}

public class UpdateRetailerDto
{
    [Required]
    [StringLength(200)]
    public string Name { get; set; } = string.Empty;

    [StringLength(10, MinimumLength = 10, ErrorMessage = "Phone number must be exactly 10 digits.")]
    [RegularExpression(@"^[6-9]\d{9}$", ErrorMessage = "Phone number must be exactly 10 digits starting with 6, 7, 8, or 9.")]
    public string? PhoneNumber { get; set; }

    [StringLength(500)]
    public string? Address { get; set; }

    [StringLength(150)]
    [EmailAddress]
    public string? Email { get; set; }

    [StringLength(50)]
    public string? Gstin { get; set; }

    /// <summary>
    /// IsActive defaults to true, so an update body that omits the field carries true rather than
    /// false.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public class RetailerDto
{
    public Guid Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? PhoneNumber { get; set; }
    public string? Address { get; set; }
    public string? Email { get; set; }
    public string? Gstin { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}

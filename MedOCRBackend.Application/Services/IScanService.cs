/*
 * Matches scan payloads to products, confirms and logs scans, and reads history either as a list
 * or by page, filtered by date, text, dosage form and retailer. It also lets a logged scan be
 * resolved, edited or have its quantity changed. ScanHub calls the confirm, resolved-log and
 * quantity methods.
 */
using MedOCRBackend.Application.DTOs;

namespace MedOCRBackend.Application.Services;

public interface IScanService
{
    Task<MatchResultDto> MatchProductAsync(ScanPayloadDto payload);
    Task<ScanAlertDto> ConfirmAndLogScanAsync(ConfirmScanPayloadDto payload);
    Task<List<ScanAlertDto>> GetScanHistoryAsync(DateTime? startDate = null, DateTime? endDate = null, string? search = null, string? dosageForm = null, Guid? retailerId = null, int limit = 500);
    Task<PagedResult<ScanAlertDto>> GetPagedScanHistoryAsync(int page = 1, int pageSize = 50, DateTime? startDate = null, DateTime? endDate = null, string? search = null, string? dosageForm = null, Guid? retailerId = null);
    Task<ScanAlertDto?> ResolveScanAsync(Guid scanId, Guid productId);
    Task<ScanAlertDto?> UpdateScanAndReevaluateAsync(Guid scanId, UpdateScanPayloadDto payload);
    Task<ScanAlertDto> CreateResolvedScanLogAsync(ScanPayloadDto payload, Guid? selectedProductId, Guid? scannedByUserId, string? scannedByUsername);
    Task<bool> UpdateScanQuantityAsync(Guid scanId, double quantity);
}

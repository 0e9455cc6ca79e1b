/*
 * Exposes authorized HTTP endpoints for scans: resolving a scan against a product, correcting and
 * re-evaluating a scan, changing its quantity, matching a scan payload to products, and paging
 * scan history. Each action passes its route, query or body values straight to IScanService and
 * maps the result to a response. A null or false result becomes 404, and anything else is returned
 * with 200.
 */
using MedOCRBackend.Application.DTOs;
using MedOCRBackend.Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace MedOCRBackend.API.Controllers;

/// <summary>
/// The [controller] token makes the base route api/scans, and [Authorize] applies to every action
/// below.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[Authorize]
public class ScansController : ControllerBase
{
    private readonly IScanService _scanService;
    private readonly ILogger<ScansController> _logger;

    public ScansController(IScanService scanService, ILogger<ScansController> logger)
    {
        _scanService = scanService;
        _logger = logger;
    }

    /// <summary>
    /// Resolves a scan against the selected product.
    /// </summary>
    [HttpPost("{scanId:guid}/resolve")]
    public async Task<ActionResult<ScanAlertDto>> ResolveScan(
    Guid scanId,
    [FromQuery] Guid productId)
    {
        // The :guid route constraint means a scanId segment that is not a GUID never reaches this
        // action.
        var response = await _scanService.ResolveScanAsync(scanId, productId);
        // One null covers both a missing scan and a missing product, so the caller cannot tell
        // which lookup failed.
        if (response == null)
        {
            return NotFound("Scan or Product not found.");
        }
        return Ok(response);
    }
    /// <summary>
    /// Updates a scan log with the user's corrections and re-evaluates its alerts.
    /// </summary>
    [HttpPost("{scanId:guid}/update-and-reevaluate")]
    public async Task<ActionResult<ScanAlertDto>> UpdateAndReevaluate(Guid scanId, [FromBody] UpdateScanPayloadDto payload)
    {
        var response = await _scanService.UpdateScanAndReevaluateAsync(scanId, payload);
        if (response == null)
        {
            return NotFound("Scan log not found.");
        }
        return Ok(response);
    }

    /// <summary>
    /// Updates the quantity of a scanned item.
    /// </summary>
    [HttpPatch("{scanId:guid}/quantity")]
    public async Task<IActionResult> UpdateQuantity(Guid scanId, [FromBody] UpdateQuantityDto dto)
    {
        // Only a boolean comes back, so all failures from the service surface as the same 404.
        var success = await _scanService.UpdateScanQuantityAsync(scanId, dto.Quantity);
        if (!success)
        {
            return NotFound("Scan log not found.");
        }

        // The body echoes the route id and the requested quantity rather than a value read back
        // after the update.
        return Ok(new { success = true, scanId, quantity = dto.Quantity });
    }
    /// <summary>
    /// Matches a scan payload against the known products.
    /// </summary>
    [HttpPost("match")]
    public async Task<ActionResult<MatchResultDto>> MatchProducts([FromBody] ScanPayloadDto payload)
    {
        // There is no null or empty check here, so whatever the service returns, including an
        // empty match, is sent with 200.
        var result = await _scanService.MatchProductAsync(payload);
        return Ok(result);
    }

    /// <summary>
    /// Retrieves a paginated, filtered history of past scans.
    /// </summary>
    [HttpGet("history")]
    public async Task<ActionResult<PagedResult<ScanAlertDto>>> GetHistory(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        [FromQuery] DateTime? startDate = null,
        [FromQuery] DateTime? endDate = null,
        [FromQuery] string? search = null,
        [FromQuery] string? dosageForm = null,
        [FromQuery] Guid? retailerId = null)
    {
        // Omitted paging values default to page 1 and size 50. Supplied values are not clamped
        // here, so for example page=0 reaches the service unchanged.
        var response = await _scanService.GetPagedScanHistoryAsync(page, pageSize, startDate, endDate, search, dosageForm, retailerId);
        return Ok(response);
    }
}

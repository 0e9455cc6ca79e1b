using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using MedOCRBackend.Application.DTOs;
using MedOCRBackend.Application.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace MedOCRBackend.API.Controllers
{
    /// <summary>
    /// This class has no [Authorize] attribute, so each write action reads the caller id itself and
    /// copes with it being absent.
    /// </summary>
    [ApiController]
    [Route("api/retailer")]
    public class RetailersController : ControllerBase
    {
        private readonly IRetailerService _retailerService;
        private readonly ILogger<RetailersController> _logger;

        public RetailersController(IRetailerService retailerService, ILogger<RetailersController> logger)
        {
            _retailerService = retailerService;
            _logger = logger;
        }

        /// <summary>
        /// The route is the fixed segment "list" under api/retailer. A missing search is passed
        /// through as null.
        /// </summary>
        [HttpGet("list")]
        public async Task<ActionResult<List<RetailerDto>>> GetRetailers([FromQuery] string? search = null)
        {
            var result = await _retailerService.GetAllRetailersAsync(search);
            return Ok(result);
        }

        [HttpGet("{id:guid}")]
        public async Task<ActionResult<RetailerDto>> GetById(Guid id)
        {
            var retailer = await _retailerService.GetRetailerByIdAsync(id);
            if (retailer == null)
            {
                return NotFound(new { message = $"Retailer with ID {id} not found." });
            }

            return Ok(retailer);
        }

        [HttpPost("create")]
        public async Task<ActionResult<RetailerDto>> Create([FromBody] CreateRetailerDto dto)
        {
            // userId stays null when the caller is unauthenticated or NameIdentifier is missing or
            // not a GUID. Guid.TryParse returns false on null rather than throwing, and the
            // service then receives null.
            Guid? userId = null;
            if (User?.Identity?.IsAuthenticated == true)
            {
                var idClaim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                if (Guid.TryParse(idClaim, out Guid parsedId))
                {
                    userId = parsedId;
                }
            }

            var created = await _retailerService.CreateRetailerAsync(dto, userId);
            // The Location header points at GetById with the new id, so GetById's route must stay
            // in step with this action.
            return CreatedAtAction(nameof(GetById), new { id = created.Id }, created);
        }

        [HttpPut("{id:guid}")]
        public async Task<ActionResult<RetailerDto>> Update(Guid id, [FromBody] UpdateRetailerDto dto)
        {
            // Same caller-id lookup as Create. Keep the three copies matching.
            Guid? userId = null;
            if (User?.Identity?.IsAuthenticated == true)
            {
                var idClaim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                if (Guid.TryParse(idClaim, out Guid parsedId))
                {
                    userId = parsedId;
                }
            }

            var updated = await _retailerService.UpdateRetailerAsync(id, dto, userId);
            if (updated == null)
            {
                return NotFound(new { message = $"Retailer with ID {id} not found." });
            }

            return Ok(updated);
        }

        [HttpDelete("{id:guid}")]
        public async Task<IActionResult> Delete(Guid id)
        {
            Guid? userId = null;
            if (User?.Identity?.IsAuthenticated == true)
            {
                var idClaim = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
                if (Guid.TryParse(idClaim, out Guid parsedId))
                {
                    userId = parsedId;
                }
            }

            var deleted = await _retailerService.DeleteRetailerAsync(id, userId);
            // Any false result from the service is reported as 404.
            if (!deleted)
            {
                return NotFound(new { message = $"Retailer with ID {id} not found." });
            }

            return Ok(new { success = true, message = $"Retailer with ID {id} has been deleted." });
        }
    }
}

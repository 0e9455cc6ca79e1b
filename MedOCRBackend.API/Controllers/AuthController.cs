using MedOCRBackend.Application.DTOs;
using MedOCRBackend.Application.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace MedOCRBackend.API.Controllers;

/// <summary>
/// First-run setup, login and staff accounts; setup and login issue the token that the other
/// controllers and the scan hub require.
/// </summary>
[ApiController]
[Route("api/[controller]")]
public class AuthController : ControllerBase
{
    private readonly IAuthService _authService;

    public AuthController(IAuthService authService)
    {
        _authService = authService;
    }

    [HttpGet("needs-setup")]
    public async Task<IActionResult> NeedsSetup()
    {
        return Ok(new { needsSetup = await _authService.NeedsSetupAsync() });
    }

    [HttpPost("setup")]
    public async Task<ActionResult<AuthResponseDto>> Setup([FromBody] SetupAdminDto dto)
    {
        var result = await _authService.SetupAdminAsync(dto);
        if (!result.Succeeded)
        {
            return BadRequest(new { message = result.ErrorMessage });
        }
        return Ok(result.Response);
    }

    [HttpPost("login")]
    public async Task<ActionResult<AuthResponseDto>> Login([FromBody] LoginDto dto)
    {
        var result = await _authService.LoginAsync(dto);
        if (!result.Succeeded)
        {
            return Unauthorized(new { message = result.ErrorMessage });
        }
        return Ok(result.Response);
    }

    [HttpPost("staff")]
    [Authorize]
    public async Task<ActionResult<AuthResponseDto>> CreateStaff([FromBody] CreateStaffDto dto)
    {
        var result = await _authService.CreateStaffAsync(dto);
        if (!result.Succeeded)
        {
            return BadRequest(new { message = result.ErrorMessage });
        }
        return Ok(result.Response);
    }

    [HttpGet("staff")]
    [Authorize]
    public async Task<ActionResult<List<StaffStatsDto>>> GetStaff()
    {
        return Ok(await _authService.GetStaffStatsAsync());
    }
}

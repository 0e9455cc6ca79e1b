using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MedOCRBackend.Application.Common.Interfaces;
using MedOCRBackend.Application.DTOs;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace MedOCRBackend.API.Controllers
{
    [ApiController]
    [Route("extractedbatchNo")]
    [Route("api/extractedbatchNo")]
    [Authorize]
    public class ExtractedBatchNoController : ControllerBase
    {
        private readonly IWindowsInputService _windowsInputService;
        private readonly IApplicationDbContext _db;
        private readonly ILogger<ExtractedBatchNoController> _logger;

        public ExtractedBatchNoController(
            IWindowsInputService windowsInputService,
            IApplicationDbContext db,
            ILogger<ExtractedBatchNoController> logger)
        {
            _windowsInputService = windowsInputService;
            _db = db;
            _logger = logger;
        }

        [HttpPost]
        [AllowAnonymous]
        [Produces("application/json")]
        [ProducesResponseType(typeof(object), 200)]
        public async Task<IActionResult> ReceiveExtractedBatchNo(
            [FromBody(EmptyBodyBehavior = Microsoft.AspNetCore.Mvc.ModelBinding.EmptyBodyBehavior.Allow)] ExtractedBatchRequestDto? request,
            [FromQuery] string? text,
            [FromQuery] string? mode,
            [FromQuery] bool? pressEnter,
            [FromQuery] bool? pressTab,
            [FromQuery] int? delayMs)
        {
            string? input = request?.Text ?? request?.RawText ?? request?.BatchNo ?? text;
            string inputMode = request?.Mode ?? mode ?? "write";
            bool shouldPressEnter = request?.PressEnter ?? pressEnter ?? false;
            bool shouldPressTab = request?.PressTab ?? pressTab ?? false;
            int delay = request?.DelayMs ?? delayMs ?? 0;

            string pureText = ExtractPureText(input, ref inputMode, ref shouldPressEnter, ref shouldPressTab);

            _logger.LogInformation("[ExtractedBatchNo] Pure text extracted: '{Text}', mode: '{Mode}', pressEnter: {Enter}", pureText, inputMode, shouldPressEnter);

            if (!string.IsNullOrEmpty(pureText))
            {
                string batchQuery = pureText.Trim();
                
                // Try exact match on BatchNo first (case-insensitive)
                var product = await _db.Products
                    .AsNoTracking()
                    .Where(p => p.BatchNo.ToLower() == batchQuery.ToLower())
                    .OrderByDescending(p => p.UpdatedAt)
                    .FirstOrDefaultAsync();

                if (product == null)
                {
                    // Try StartsWith match (case-insensitive)
                    product = await _db.Products
                        .AsNoTracking()
                        .Where(p => p.BatchNo.ToLower().StartsWith(batchQuery.ToLower()))
                        .OrderByDescending(p => p.UpdatedAt)
                        .FirstOrDefaultAsync();
                }

                if (product == null)
                {
                    // Try matching exact barcode (case-insensitive)
                    product = await _db.Products
                        .AsNoTracking()
                        .Where(p => p.Barcode != null && p.Barcode.ToLower() == batchQuery.ToLower())
                        .OrderByDescending(p => p.UpdatedAt)
                        .FirstOrDefaultAsync();
                }

                if (product != null && !string.IsNullOrWhiteSpace(product.Name))
                {
                    _logger.LogInformation("[ExtractedBatchNo] Resolved batch '{BatchNo}' to item name '{Name}'", batchQuery, product.Name);
                    pureText = product.Name;
                }
                else
                {
                    _logger.LogWarning("[ExtractedBatchNo] No product found for batch '{BatchNo}', using raw text", batchQuery);
                }

                if (delay > 0)
                {
                    await Task.Delay(delay);
                }
            }

            return Ok(new { text = pureText });
        }

        [HttpGet]
        [Produces("application/json")]
        [ProducesResponseType(typeof(object), 200)]
        public async Task<IActionResult> ReceiveExtractedBatchNo(
            [FromQuery] string? text,
            [FromQuery] string? batchNo,
            [FromQuery] string? mode,
            [FromQuery] bool? pressEnter,
            [FromQuery] bool? pressTab,
            [FromQuery] int? delayMs)
        {
            string inputMode = mode ?? "write";
            bool shouldPressEnter = pressEnter ?? false;
            bool shouldPressTab = pressTab ?? false;
            int delay = delayMs ?? 0;

            string? input = text ?? batchNo;
            string pureText = ExtractPureText(input, ref inputMode, ref shouldPressEnter, ref shouldPressTab);

            _logger.LogInformation("[ExtractedBatchNo] Received GET batch/text: '{Text}', mode: '{Mode}'", pureText, inputMode);

            if (!string.IsNullOrEmpty(pureText))
            {
                string batchQuery = pureText.Trim();
                
                var product = await _db.Products
                    .AsNoTracking()
                    .Where(p => p.BatchNo.ToLower() == batchQuery.ToLower())
                    .OrderByDescending(p => p.UpdatedAt)
                    .FirstOrDefaultAsync();

                if (product == null)
                {
                    product = await _db.Products
                        .AsNoTracking()
                        .Where(p => p.BatchNo.ToLower().StartsWith(batchQuery.ToLower()))
                        .OrderByDescending(p => p.UpdatedAt)
                        .FirstOrDefaultAsync();
                }

                if (product == null)
                {
                    product = await _db.Products
                        .AsNoTracking()
                        .Where(p => p.Barcode != null && p.Barcode.ToLower() == batchQuery.ToLower())
                        .OrderByDescending(p => p.UpdatedAt)
                        .FirstOrDefaultAsync();
                }

                if (product != null && !string.IsNullOrWhiteSpace(product.Name))
                {
                    _logger.LogInformation("[ExtractedBatchNo] Resolved batch '{BatchNo}' to item name '{Name}'", batchQuery, product.Name);
                    pureText = product.Name;
                }
                else
                {
                    _logger.LogWarning("[ExtractedBatchNo] No product found for batch '{BatchNo}', using raw text", batchQuery);
                }

                if (delay > 0)
                {
                    await Task.Delay(delay);
                }

                _windowsInputService.AutoInput(pureText, inputMode, shouldPressEnter, shouldPressTab);
            }

            return Ok(new { text = pureText });
        }

        private static string ExtractPureText(string? input, ref string inputMode, ref bool shouldPressEnter, ref bool shouldPressTab)
        {
            if (string.IsNullOrWhiteSpace(input)) return string.Empty;

            string trimmed = input.Trim();

            if (trimmed.StartsWith("{") && trimmed.EndsWith("}"))
            {
                try
                {
                    using var jsonDoc = System.Text.Json.JsonDocument.Parse(trimmed);
                    var root = jsonDoc.RootElement;

                    string? extractedText = null;

                    if (root.TryGetProperty("text", out var textProp))
                    {
                        extractedText = textProp.GetString();
                    }
                    else if (root.TryGetProperty("Text", out var textProp2))
                    {
                        extractedText = textProp2.GetString();
                    }
                    else if (root.TryGetProperty("batchNo", out var batchNoProp))
                    {
                        extractedText = batchNoProp.GetString();
                    }
                    else if (root.TryGetProperty("rawText", out var rawTextProp))
                    {
                        extractedText = rawTextProp.GetString();
                    }

                    if (root.TryGetProperty("mode", out var modeProp))
                    {
                        string? modeVal = modeProp.GetString();
                        if (!string.IsNullOrEmpty(modeVal))
                            inputMode = modeVal;
                    }
                    if (root.TryGetProperty("pressEnter", out var enterProp))
                    {
                        if (enterProp.ValueKind == System.Text.Json.JsonValueKind.True || enterProp.ValueKind == System.Text.Json.JsonValueKind.False)
                            shouldPressEnter = enterProp.GetBoolean();
                    }
                    if (root.TryGetProperty("pressTab", out var tabProp))
                    {
                        if (tabProp.ValueKind == System.Text.Json.JsonValueKind.True || tabProp.ValueKind == System.Text.Json.JsonValueKind.False)
                            shouldPressTab = tabProp.GetBoolean();
                    }

                    if (!string.IsNullOrEmpty(extractedText))
                    {
                        return extractedText.Trim();
                    }
                }
                catch
                {
                    var match = Regex.Match(trimmed, @"""text""\s*:\s*""([^""]+)""");
                    if (match.Success)
                    {
                        return match.Groups[1].Value.Trim();
                    }
                }
            }

            if (trimmed.StartsWith("\"") && trimmed.EndsWith("\"") && trimmed.Length >= 2)
            {
                try
                {
                    return System.Text.Json.JsonSerializer.Deserialize<string>(trimmed) ?? trimmed.Trim('"');
                }
                catch
                {
                    return trimmed.Trim('"');
                }
            }

            return trimmed;
        }
    }
}

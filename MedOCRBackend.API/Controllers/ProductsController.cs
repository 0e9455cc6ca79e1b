using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MedOCRBackend.Application.DTOs;
using MedOCRBackend.Application.Services;

namespace MedOCRBackend.API.Controllers
{
    /// <summary>
    /// [Authorize] on the class applies to every action here, including the import and stock pick.
    /// </summary>
    [ApiController]
    [Route("api/[controller]")]
    [Authorize]
    public class ProductsController : ControllerBase
    {
        private readonly IProductService _productService;

        public ProductsController(IProductService productService)
        {
            _productService = productService;
        }

        /// <summary>
        /// page and pageSize are passed to the service unchecked, so zero or negative values are
        /// not rejected here.
        /// </summary>
        [HttpGet]
        public async Task<ActionResult<PagedResult<ProductDto>>> GetAll([FromQuery] int page = 1, [FromQuery] int pageSize = 50, [FromQuery] string? search = null, [FromQuery] string? dosageForm = null)
        {
            var result = await _productService.GetPagedProductsAsync(page, pageSize, search, dosageForm);
            return Ok(result);
        }

        [HttpPost]
        public async Task<ActionResult<ProductDto>> Create([FromBody] CreateProductDto dto)
        {
            // Whitespace-only Name or BatchNo counts as missing. Mrp only needs a value, so an MRP
            // of zero passes.
            if (string.IsNullOrWhiteSpace(dto.Name) || string.IsNullOrWhiteSpace(dto.BatchNo) || !dto.Mrp.HasValue)
            {
                return BadRequest(new { message = "Medicine Name, Batch Number, and MRP are mandatory." });
            }

            var result = await _productService.CreateProductAsync(dto);
            return CreatedAtAction(nameof(GetAll), new { id = result.Id }, result);
        }

        [HttpPut("{id:guid}")]
        public async Task<ActionResult<ProductDto>> Update(Guid id, [FromBody] UpdateProductDto dto)
        {
            var updated = await _productService.UpdateProductAsync(id, dto);
            if (updated == null)
                return NotFound();

            return Ok(updated);
        }

        /// <summary>
        /// qty defaults to 1 when the query string omits it. No range check is done here.
        /// </summary>
        [HttpPost("{id:guid}/pick")]
        public async Task<ActionResult<ProductDto>> PickStock(Guid id, [FromQuery] int qty = 1)
        {
            // A null result from the service becomes 404.
            var updated = await _productService.PickProductStockAsync(id, qty);
            if (updated == null)
                return NotFound();

            return Ok(updated);
        }

        [HttpPost("import")]
        [RequestSizeLimit(262144000)] // 250 MB limit for imports
        public async Task<ActionResult<ImportInventoryResultDto>> Import([FromBody] ImportInventoryRequestDto dto)
        {
            var result = await _productService.ImportProductsAsync(dto);
            return Ok(result);
        }
    }
}

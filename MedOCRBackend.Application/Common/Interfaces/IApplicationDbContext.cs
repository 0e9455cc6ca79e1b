/*
 * Exposes the Entity Framework Core sets for products, scan logs, users, retailers and auto-input
 * configs, plus SaveChangesAsync, so services can query and save data.
 */
using Microsoft.EntityFrameworkCore;
using MedOCRBackend.Application.DTOs;
using Microsoft.AspNetCore.Http;
using MedOCRBackend.Domain.Entities;

namespace MedOCRBackend.Application.Common.Interfaces;

public interface IApplicationDbContext
{
    DbSet<Product> Products { get; }
    DbSet<MedicineScanLog> ScanLogs { get; }
    DbSet<User> Users { get; }
    DbSet<Retailer> Retailers { get; }
    DbSet<ErpAutoInputConfig> AutoInputConfigs { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}

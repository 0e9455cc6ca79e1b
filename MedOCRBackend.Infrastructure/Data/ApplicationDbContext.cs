using MedOCRBackend.Application.Common.Interfaces;
using MedOCRBackend.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace MedOCRBackend.Infrastructure.Data;

/// <summary>
/// Each set is named as the table that ApplicationDbContextInitialiser's SQL creates and alters.
/// </summary>
public class ApplicationDbContext : DbContext, IApplicationDbContext
{
    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    public DbSet<Product> Products => Set<Product>();
    public DbSet<MedicineScanLog> ScanLogs => Set<MedicineScanLog>();
    public DbSet<User> Users => Set<User>();
    public DbSet<Retailer> Retailers => Set<Retailer>();
    public DbSet<ErpAutoInputConfig> AutoInputConfigs => Set<ErpAutoInputConfig>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // ScannedAt, ScannedByUserId and UpdatedAt only rename audit fields, so each is stored in
        // the audit column it stands for rather than in a column of its own.
        modelBuilder.Entity<MedicineScanLog>(log =>
        {
            log.Ignore(l => l.CreatedAt);
            log.Ignore(l => l.CreatedBy);
            log.Property(l => l.ScannedAt).HasColumnName("CreatedAt");
            log.Property(l => l.ScannedByUserId).HasColumnName("CreatedBy");
        });
        modelBuilder.Entity<Product>(product =>
        {
            product.Ignore(p => p.ModifiedAt);
            product.Property(p => p.UpdatedAt).HasColumnName("ModifiedAt");
        });
        // A soft-deleted retailer stays in the table but is hidden from every query.
        modelBuilder.Entity<Retailer>().HasQueryFilter(r => r.DeletedAt == null);
    }
}

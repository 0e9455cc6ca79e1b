using MedOCRBackend.Application.Common.Interfaces;
using MedOCRBackend.Infrastructure.Data;
using MedOCRBackend.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MedOCRBackend.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddInfrastructureServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Enable legacy timestamp handling to prevent DateTime.Kind Unspecified exceptions in Npgsql
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

        var pgConnection = configuration.GetConnectionString("PostgreSQL");

        if (!string.IsNullOrEmpty(pgConnection))
        {
            // PostgreSQL database when a connection string is configured
            services.AddDbContext<ApplicationDbContext>(options =>
                options.UseNpgsql(pgConnection),
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped);
        }
        else
        {
            // Local SQLite fallback
            var sqliteConnection = configuration.GetConnectionString("DefaultConnection") ?? "Data Source=medocr.db";
            services.AddDbContext<ApplicationDbContext>(options =>
                options.UseSqlite(sqliteConnection),
                ServiceLifetime.Scoped,
                ServiceLifetime.Scoped);
        }

        services.AddHttpContextAccessor();
        services.AddScoped<ICurrentUserService, CurrentUserService>();
        services.AddSingleton<IJwtTokenGenerator, JwtTokenGenerator>();
        services.AddScoped<IWindowsInputService, WindowsInputService>();

        services.AddScoped<IApplicationDbContext>(provider => 
            provider.GetRequiredService<ApplicationDbContext>());

        services.AddScoped<ApplicationDbContextInitialiser>();

        // Register HttpClient factory and Registration Server Client for user sync
        services.AddHttpClient();
        services.AddScoped<IRegistrationServerClient, RegistrationServerClient>();

        return services;
    }
}

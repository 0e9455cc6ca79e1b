/*
 * Registers the four application service interfaces with their implementations as scoped, so each
 * DI scope gets its own instance, and returns the collection for chaining.
 */
using Microsoft.Extensions.DependencyInjection;
using MedOCRBackend.Application.Services;

namespace MedOCRBackend.Application;

public static class DependencyInjection
{
    public static IServiceCollection AddApplicationServices(this IServiceCollection services)
    {
        services.AddScoped<IScanService, ScanService>();
        services.AddScoped<IProductService, ProductService>();
        services.AddScoped<IRetailerService, RetailerService>();
        services.AddScoped<IAuthService, AuthService>();

        return services;
    }
}

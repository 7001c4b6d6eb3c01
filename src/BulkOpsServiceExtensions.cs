/*
 * Registers the bulk service for one context type and lets the caller add interceptors through a
 * builder that writes to the same service collection. Both are scoped, so each scope gets one
 * service holding its own interceptor instances.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Solrabex.EFCore.BulkExtensions;

/// <summary>
/// Extension methods for registering bulk operation services.
/// </summary>
public static class BulkOpsServiceExtensions
{
    /// <summary>
    /// Registers <see cref="BulkOpsService{TDbContext}"/> as a scoped <see cref="IBulkOpsService{TDbContext}"/>.
    /// </summary>
    /// <typeparam name="TDbContext">The DbContext type that owns this service.</typeparam>
    /// <param name="services">The <see cref="IServiceCollection"/>.</param>
    /// <param name="configure">Optional configuration callback for interceptors.</param>
    public static void AddBulkOpsService<TDbContext>(
        this IServiceCollection services,
        Action<BulkOpsServiceOptionsBuilder<TDbContext>>? configure = null)
        where TDbContext : DbContext
    {
        // The builder can add interceptors after this registration because the container resolves
        // the interceptor list only when the service is created.
        services.AddScoped<IBulkOpsService<TDbContext>, BulkOpsService<TDbContext>>();

        var builder = new BulkOpsServiceOptionsBuilder<TDbContext>(services);
        configure?.Invoke(builder);
    }
}

/*
 * Collects interceptor registrations for one context type into the service collection while
 * AddBulkOpsService runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Solrabex.EFCore.BulkExtensions;

/// <summary>
/// Fluent builder for configuring a <see cref="BulkOpsService{TDbContext}"/> at registration time.
/// </summary>
/// <typeparam name="TDbContext">The DbContext type this builder is scoped to.</typeparam>
public sealed class BulkOpsServiceOptionsBuilder<TDbContext> where TDbContext : DbContext
{
    private readonly IServiceCollection _services;

    internal BulkOpsServiceOptionsBuilder(IServiceCollection services) => _services = services;

    /// <summary>
    /// Registers an interceptor. Call multiple times to register multiple interceptors.
    /// </summary>
    public BulkOpsServiceOptionsBuilder<TDbContext> AddInterceptors<TInterceptor>()
        where TInterceptor : BulkOpsInterceptor<TDbContext>
    {
        // Each call adds another scoped registration rather than replacing one, so all are
        // resolved, in call order. Adding the same type twice makes it run twice.
        _services.AddScoped<BulkOpsInterceptor<TDbContext>, TInterceptor>();
        return this;
    }
}

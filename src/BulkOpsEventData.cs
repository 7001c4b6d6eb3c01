using Microsoft.EntityFrameworkCore;

namespace Solrabex.EFCore.BulkExtensions;

/// <summary>
/// The bulk operations event data.
/// </summary>
public sealed record BulkOpsEventData<TDbContext, T>(TDbContext Context, IEnumerable<T> Entities, BulkOpsConfig? Config)
    where TDbContext : DbContext
    where T : class;

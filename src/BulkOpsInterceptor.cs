/*
 * Base class whose overridable hooks run before and after each bulk operation of the service.
 * Every before hook takes the event data and the previous interceptor's result, and returns the
 * result passed on; by default it returns that result unchanged. Every after hook does nothing by
 * default. A subclass overrides only the hooks it needs. It can return a suppressed result to skip
 * the operation, or change the event's config before the operation runs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Solrabex.EFCore.BulkExtensions;

/// <summary>
/// Base class for intercepting bulk operations via <see cref="IBulkOpsService{TDbContext}"/>.
/// </summary>
public abstract class BulkOpsInterceptor<TDbContext> where TDbContext : DbContext
{
    /// <summary>
    /// Returning the incoming result, not a fresh one, keeps a suppression set by an earlier
    /// interceptor.
    /// </summary>
    public virtual ValueTask<InterceptionResult> BulkInsertingAsync<T>(BulkOpsEventData<TDbContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) where T : class => new(result);
    /// <summary>
    /// Runs after the insert even when it was suppressed, so an override cannot assume rows were
    /// written.
    /// </summary>
    public virtual Task BulkInsertedAsync<T>(BulkOpsEventData<TDbContext, T> eventData, CancellationToken cancellationToken = default) where T : class => Task.CompletedTask;

    public virtual ValueTask<InterceptionResult> BulkUpdatingAsync<T>(BulkOpsEventData<TDbContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) where T : class => new(result);
    public virtual Task BulkUpdatedAsync<T>(BulkOpsEventData<TDbContext, T> eventData, CancellationToken cancellationToken = default) where T : class => Task.CompletedTask;

    public virtual ValueTask<InterceptionResult> BulkDeletingAsync<T>(BulkOpsEventData<TDbContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) where T : class => new(result);
    public virtual Task BulkDeletedAsync<T>(BulkOpsEventData<TDbContext, T> eventData, CancellationToken cancellationToken = default) where T : class => Task.CompletedTask;

    public virtual ValueTask<InterceptionResult> BulkInsertOrUpdatingAsync<T>(BulkOpsEventData<TDbContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) where T : class => new(result);
    public virtual Task BulkInsertOrUpdatedAsync<T>(BulkOpsEventData<TDbContext, T> eventData, CancellationToken cancellationToken = default) where T : class => Task.CompletedTask;

    public virtual ValueTask<InterceptionResult> BulkInsertOrUpdateOrDeletingAsync<T>(BulkOpsEventData<TDbContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) where T : class => new(result);
    public virtual Task BulkInsertOrUpdateOrDeletedAsync<T>(BulkOpsEventData<TDbContext, T> eventData, CancellationToken cancellationToken = default) where T : class => Task.CompletedTask;

    public virtual ValueTask<InterceptionResult> BulkReadingAsync<T>(BulkOpsEventData<TDbContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) where T : class => new(result);
    public virtual Task BulkReadedAsync<T>(BulkOpsEventData<TDbContext, T> eventData, CancellationToken cancellationToken = default) where T : class => Task.CompletedTask;

    /// <summary>
    /// The save-changes pair receives only the context. There is no event data or config to change
    /// here, because the service converts the config before these hooks run.
    /// </summary>
    public virtual ValueTask<InterceptionResult> BulkSavingChangesAsync(TDbContext context, InterceptionResult result, CancellationToken cancellationToken = default) => new(result);
    public virtual Task BulkSavedChangesAsync(TDbContext context, CancellationToken cancellationToken = default) => Task.CompletedTask;
}

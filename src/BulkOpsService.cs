/*
 * Runs each bulk operation from EFCore.BulkExtensions on a given context, wrapped by a chain of
 * registered interceptors. With no interceptors, a call goes straight to the library. Otherwise
 * the input is listed once and wrapped, with the context and a non-null config, in one event
 * object. That object passes through every before hook in order, the operation runs only if no
 * hook left the result suppressed, and every after hook then receives it. All seven public methods
 * follow this pattern; the save-changes variant passes only the context to its hooks.
 */
using EFCore.BulkExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Solrabex.EFCore.BulkExtensions;

public class BulkOpsService<TDbContext> : IBulkOpsService<TDbContext> where TDbContext : DbContext
{
    /// <summary>
    /// Fixed at construction, in the order the container supplied them. The same array is walked
    /// for both the before and the after hooks of every call, and its length chooses the fast path.
    /// </summary>
    private readonly BulkOpsInterceptor<TDbContext>[] _interceptors;

    /// <summary>
    /// Builds a service with no interceptors, so every call takes the fast path.
    /// </summary>
    public BulkOpsService() : this([]) { }

    /// <summary>
    /// The container can always satisfy this parameter, with an empty sequence when no interceptor
    /// is registered. An array passed in is kept as is rather than copied; any other sequence is
    /// enumerated once into a new array.
    /// </summary>
    public BulkOpsService(IEnumerable<BulkOpsInterceptor<TDbContext>> interceptors)
    {
        _interceptors = interceptors as BulkOpsInterceptor<TDbContext>[] ?? [.. interceptors];
    }

    /// <summary>
    /// Example with two interceptors A and B: A.BulkInsertingAsync runs, then B.BulkInsertingAsync
    /// receives A's result. The insert runs unless that final result is suppressed, then
    /// A.BulkInsertedAsync and B.BulkInsertedAsync run. The after hooks run even when the insert
    /// was skipped, but not if the insert or a hook throws.
    /// </summary>
    public async Task BulkInsertAsync<T>(
        TDbContext context,
        IEnumerable<T> entities,
        BulkOpsConfig? config = null,
        CancellationToken cancellationToken = default) where T : class
    {
        // Fast path: the caller's sequence and a possibly null config go to the library unchanged,
        // with no event object or list built.
        if (_interceptors.Length == 0)
        {
            await context.BulkInsertAsync(entities, ToEfConfig(config), cancellationToken: cancellationToken);
            return;
        }

        // Hooks always see a config object, even when the caller passed none, so they can change
        // settings without a null check.
        config ??= new BulkOpsConfig();
        // The sequence is enumerated just once, so the hooks and the insert see the same items; a
        // caller's list is used directly, not copied.
        IList<T> materialized = entities as IList<T> ?? [.. entities];
        var eventData = new BulkOpsEventData<TDbContext, T>(context, materialized, config);
        // Starts unsuppressed. Each hook receives the previous hook's result and returns the one
        // the next hook sees, so a suppression stays in force unless a later hook returns an
        // unsuppressed result.
        var result = new InterceptionResult();

        foreach (var interceptor in _interceptors)
            result = await interceptor.BulkInsertingAsync(eventData, result, cancellationToken);

        // Reads eventData.Config only now, after all hooks ran, so a config they replaced or
        // changed is the one converted.
        if (!result.IsSuppressed)
            await context.BulkInsertAsync(materialized, ToEfConfig(eventData.Config), cancellationToken: cancellationToken);

        // Same interceptor order as the before hooks, and run whether or not the insert was
        // suppressed.
        foreach (var interceptor in _interceptors)
            await interceptor.BulkInsertedAsync(eventData, cancellationToken);
    }

    /// <summary>
    /// Same flow as BulkInsertAsync, with the update hooks.
    /// </summary>
    public async Task BulkUpdateAsync<T>(
        TDbContext context,
        IEnumerable<T> entities,
        BulkOpsConfig? config = null,
        CancellationToken cancellationToken = default) where T : class
    {
        if (_interceptors.Length == 0)
        {
            await context.BulkUpdateAsync(entities, ToEfConfig(config), cancellationToken: cancellationToken);
            return;
        }

        config ??= new BulkOpsConfig();
        IList<T> materialized = entities as IList<T> ?? [.. entities];
        var eventData = new BulkOpsEventData<TDbContext, T>(context, materialized, config);
        var result = new InterceptionResult();

        foreach (var interceptor in _interceptors)
            result = await interceptor.BulkUpdatingAsync(eventData, result, cancellationToken);

        if (!result.IsSuppressed)
            await context.BulkUpdateAsync(materialized, ToEfConfig(eventData.Config), cancellationToken: cancellationToken);

        foreach (var interceptor in _interceptors)
            await interceptor.BulkUpdatedAsync(eventData, cancellationToken);
    }

    /// <summary>
    /// Same flow as BulkInsertAsync, with the delete hooks; a suppressing hook stops the delete,
    /// but the after hooks still run.
    /// </summary>
    public async Task BulkDeleteAsync<T>(
        TDbContext context,
        IEnumerable<T> entities,
        BulkOpsConfig? config = null,
        CancellationToken cancellationToken = default) where T : class
    {
        if (_interceptors.Length == 0)
        {
            await context.BulkDeleteAsync(entities, ToEfConfig(config), cancellationToken: cancellationToken);
            return;
        }

        config ??= new BulkOpsConfig();
        IList<T> materialized = entities as IList<T> ?? [.. entities];
        var eventData = new BulkOpsEventData<TDbContext, T>(context, materialized, config);
        var result = new InterceptionResult();

        foreach (var interceptor in _interceptors)
            result = await interceptor.BulkDeletingAsync(eventData, result, cancellationToken);

        if (!result.IsSuppressed)
            await context.BulkDeleteAsync(materialized, ToEfConfig(eventData.Config), cancellationToken: cancellationToken);

        foreach (var interceptor in _interceptors)
            await interceptor.BulkDeletedAsync(eventData, cancellationToken);
    }

    /// <summary>
    /// Same flow as BulkInsertAsync for the insert-or-update call and its hooks.
    /// </summary>
    public async Task BulkInsertOrUpdateAsync<T>(
        TDbContext context,
        IEnumerable<T> entities,
        BulkOpsConfig? config = null,
        CancellationToken cancellationToken = default) where T : class
    {
        if (_interceptors.Length == 0)
        {
            await context.BulkInsertOrUpdateAsync(entities, ToEfConfig(config), cancellationToken: cancellationToken);
            return;
        }

        config ??= new BulkOpsConfig();
        IList<T> materialized = entities as IList<T> ?? [.. entities];
        var eventData = new BulkOpsEventData<TDbContext, T>(context, materialized, config);
        var result = new InterceptionResult();

        foreach (var interceptor in _interceptors)
            result = await interceptor.BulkInsertOrUpdatingAsync(eventData, result, cancellationToken);

        if (!result.IsSuppressed)
            await context.BulkInsertOrUpdateAsync(materialized, ToEfConfig(eventData.Config), cancellationToken: cancellationToken);

        foreach (var interceptor in _interceptors)
            await interceptor.BulkInsertOrUpdatedAsync(eventData, cancellationToken);
    }

    /// <summary>
    /// Same flow as BulkInsertAsync for the insert, update or delete call and its hooks.
    /// </summary>
    public async Task BulkInsertOrUpdateOrDeleteAsync<T>(
        TDbContext context,
        IEnumerable<T> entities,
        BulkOpsConfig? config = null,
        CancellationToken cancellationToken = default) where T : class
    {
        if (_interceptors.Length == 0)
        {
            await context.BulkInsertOrUpdateOrDeleteAsync(entities, ToEfConfig(config), cancellationToken: cancellationToken);
            return;
        }

        config ??= new BulkOpsConfig();
        IList<T> materialized = entities as IList<T> ?? [.. entities];
        var eventData = new BulkOpsEventData<TDbContext, T>(context, materialized, config);
        var result = new InterceptionResult();

        foreach (var interceptor in _interceptors)
            result = await interceptor.BulkInsertOrUpdateOrDeletingAsync(eventData, result, cancellationToken);

        if (!result.IsSuppressed)
            await context.BulkInsertOrUpdateOrDeleteAsync(materialized, ToEfConfig(eventData.Config), cancellationToken: cancellationToken);

        foreach (var interceptor in _interceptors)
            await interceptor.BulkInsertOrUpdateOrDeletedAsync(eventData, cancellationToken);
    }

    /// <summary>
    /// Same flow as BulkInsertAsync, but the caller's own list, never a copy, goes to the hooks and
    /// the read, so the read entities reach the caller.
    /// </summary>
    public async Task BulkReadAsync<T>(
        TDbContext context,
        IList<T> entities,
        BulkOpsConfig? config = null,
        CancellationToken cancellationToken = default) where T : class
    {
        if (_interceptors.Length == 0)
        {
            await context.BulkReadAsync(entities, ToEfConfig(config), cancellationToken: cancellationToken);
            return;
        }

        config ??= new BulkOpsConfig();
        var eventData = new BulkOpsEventData<TDbContext, T>(context, entities, config);
        var result = new InterceptionResult();

        foreach (var interceptor in _interceptors)
            result = await interceptor.BulkReadingAsync(eventData, result, cancellationToken);

        if (!result.IsSuppressed)
            await context.BulkReadAsync(entities, ToEfConfig(eventData.Config), cancellationToken: cancellationToken);

        foreach (var interceptor in _interceptors)
            await interceptor.BulkReadedAsync(eventData, cancellationToken);
    }

    /// <summary>
    /// Unlike the other methods, the config is converted once before any hook runs, and the hooks
    /// get only the context. They can suppress the save but cannot change its settings, and a null
    /// config stays null on both paths.
    /// </summary>
    public async Task BulkSaveChangesAsync(
        TDbContext context,
        BulkOpsConfig? config = null,
        CancellationToken cancellationToken = default)
    {
        var efConfig = ToEfConfig(config);

        if (_interceptors.Length == 0)
        {
            await context.BulkSaveChangesAsync(efConfig, cancellationToken: cancellationToken);
            return;
        }

        var result = new InterceptionResult();

        foreach (var interceptor in _interceptors)
            result = await interceptor.BulkSavingChangesAsync(context, result, cancellationToken);

        if (!result.IsSuppressed)
            await context.BulkSaveChangesAsync(efConfig, cancellationToken: cancellationToken);

        foreach (var interceptor in _interceptors)
            await interceptor.BulkSavedChangesAsync(context, cancellationToken);
    }

    /// <summary>
    /// Returns null for a null config; otherwise it builds a new library config on each call, with
    /// every setting copied across.
    /// </summary>
    private static BulkConfig? ToEfConfig(BulkOpsConfig? config) =>
        config is null ? null : new BulkConfig
        {
            // Two settings are reshaped rather than copied. A null BatchSize becomes 0 (null gives
            // 0, 500 stays 500). The OnConflictUpdateWhereSql string becomes a function that
            // ignores both string arguments and returns the string, read from config when the
            // library calls it; a null string gives a null function.
            SetOutputIdentity = config.SetOutputIdentity,
            SetOutputNonIdentityColumns = config.SetOutputNonIdentityColumns,
            LoadOnlyIncludedColumns = config.LoadOnlyIncludedColumns,
            BatchSize = config.BatchSize ?? 0,
            NotifyAfter = config.NotifyAfter,
            BulkCopyTimeout = config.BulkCopyTimeout,
            PreserveInsertOrder = config.PreserveInsertOrder,
            UseTempDB = config.UseTempDB,
            UniqueTableNameTempDb = config.UniqueTableNameTempDb,
            UseUnlogged = config.UseUnlogged,
            UseOptionLoopJoin = config.UseOptionLoopJoin,
            WithHoldlock = config.WithHoldlock,
            CustomDestinationTableName = config.CustomDestinationTableName,
            CustomSourceTableName = config.CustomSourceTableName,
            CustomSourceDestinationMappingColumns = config.CustomSourceDestinationMappingColumns,
            CustomSqlPostProcess = config.CustomSqlPostProcess,
            PropertiesToInclude = config.PropertiesToInclude,
            PropertiesToExclude = config.PropertiesToExclude,
            PropertiesToIncludeOnUpdate = config.PropertiesToIncludeOnUpdate,
            PropertiesToExcludeOnUpdate = config.PropertiesToExcludeOnUpdate,
            PropertiesToIncludeOnCompare = config.PropertiesToIncludeOnCompare,
            PropertiesToExcludeOnCompare = config.PropertiesToExcludeOnCompare,
            UpdateByProperties = config.UpdateByProperties,
            TemporalColumns = config.TemporalColumns,
            OnConflictUpdateWhereSql = config.OnConflictUpdateWhereSql is null
                ? null
                : (string _, string _) => config.OnConflictUpdateWhereSql,
            TrackingEntities = config.TrackingEntities,
            CalculateStats = config.CalculateStats,
            IgnoreRowVersion = config.IgnoreRowVersion,
            EnableShadowProperties = config.EnableShadowProperties,
            ShadowPropertyValue = config.ShadowPropertyValue,
            IncludeGraph = config.IncludeGraph,
            OmitClauseExistsExcept = config.OmitClauseExistsExcept,
            DoNotUpdateIfTimeStampChanged = config.DoNotUpdateIfTimeStampChanged,
            ApplySubqueryLimit = config.ApplySubqueryLimit,
            SRID = config.SRID,
            DateTime2PrecisionForceRound = config.DateTime2PrecisionForceRound,
            OnSaveChangesSetFK = config.OnSaveChangesSetFK,
            IgnoreGlobalQueryFilters = config.IgnoreGlobalQueryFilters,
            ReplaceReadEntities = config.ReplaceReadEntities,
            EnableStreaming = config.EnableStreaming,
            UnderlyingConnection = config.UnderlyingConnection,
            UnderlyingTransaction = config.UnderlyingTransaction,
            DataReader = config.DataReader,
        };
}

/*
 * Stands in for the EFCore.BulkExtensions package, which the NuGet registry here does not serve.
 * It holds only what Solrabex.EFCore.BulkExtensions calls. Each bulk call does its work through
 * EF Core on the context's own database and leaves the given entities untracked. Of the settings,
 * only UpdateByProperties and ReplaceReadEntities are applied: the first names the properties that
 * match a given entity to its stored row, the primary key when it names none; the second is below.
 * The other settings are carried and not applied.
 */
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;

namespace EFCore.BulkExtensions;

/// <summary>
/// The settings of one bulk call.
/// </summary>
public class BulkConfig
{
    public bool SetOutputIdentity { get; set; }
    public bool SetOutputNonIdentityColumns { get; set; }
    public bool LoadOnlyIncludedColumns { get; set; }
    public int BatchSize { get; set; }
    public int? NotifyAfter { get; set; }
    public int? BulkCopyTimeout { get; set; }
    public bool PreserveInsertOrder { get; set; }
    public bool UseTempDB { get; set; }
    public bool UniqueTableNameTempDb { get; set; }
    public bool UseUnlogged { get; set; }
    public bool UseOptionLoopJoin { get; set; }
    public bool WithHoldlock { get; set; }
    public string? CustomDestinationTableName { get; set; }
    public string? CustomSourceTableName { get; set; }
    public Dictionary<string, string>? CustomSourceDestinationMappingColumns { get; set; }
    public string? CustomSqlPostProcess { get; set; }
    public List<string>? PropertiesToInclude { get; set; }
    public List<string>? PropertiesToExclude { get; set; }
    public List<string>? PropertiesToIncludeOnUpdate { get; set; }
    public List<string>? PropertiesToExcludeOnUpdate { get; set; }
    public List<string>? PropertiesToIncludeOnCompare { get; set; }
    public List<string>? PropertiesToExcludeOnCompare { get; set; }
    public List<string>? UpdateByProperties { get; set; }
    public List<string>? TemporalColumns { get; set; }
    public Func<string, string, string>? OnConflictUpdateWhereSql { get; set; }
    public bool TrackingEntities { get; set; }
    public bool CalculateStats { get; set; }
    public bool IgnoreRowVersion { get; set; }
    public bool EnableShadowProperties { get; set; }
    public Func<object, string, object?>? ShadowPropertyValue { get; set; }
    public bool IncludeGraph { get; set; }
    public bool OmitClauseExistsExcept { get; set; }
    public bool DoNotUpdateIfTimeStampChanged { get; set; }
    public int ApplySubqueryLimit { get; set; }
    public int SRID { get; set; }
    public bool DateTime2PrecisionForceRound { get; set; }
    public bool OnSaveChangesSetFK { get; set; }
    public bool IgnoreGlobalQueryFilters { get; set; }
    public bool ReplaceReadEntities { get; set; }
    public bool EnableStreaming { get; set; }
    public Func<DbConnection, DbConnection>? UnderlyingConnection { get; set; }
    public Func<DbTransaction, DbTransaction>? UnderlyingTransaction { get; set; }
    public IDataReader? DataReader { get; set; }
}

/// <summary>
/// The bulk operations on a context.
/// </summary>
public static class DbContextBulkExtensions
{
    public static Task BulkInsertAsync<T>(this DbContext context, IEnumerable<T> entities, BulkConfig? bulkConfig = null, CancellationToken cancellationToken = default) where T : class =>
        WriteAsync(context, entities, bulkConfig, insert: true, update: false, delete: false, deleteOthers: false, cancellationToken);

    public static Task BulkUpdateAsync<T>(this DbContext context, IEnumerable<T> entities, BulkConfig? bulkConfig = null, CancellationToken cancellationToken = default) where T : class =>
        WriteAsync(context, entities, bulkConfig, insert: false, update: true, delete: false, deleteOthers: false, cancellationToken);

    public static Task BulkDeleteAsync<T>(this DbContext context, IEnumerable<T> entities, BulkConfig? bulkConfig = null, CancellationToken cancellationToken = default) where T : class =>
        WriteAsync(context, entities, bulkConfig, insert: false, update: false, delete: true, deleteOthers: false, cancellationToken);

    public static Task BulkInsertOrUpdateAsync<T>(this DbContext context, IEnumerable<T> entities, BulkConfig? bulkConfig = null, CancellationToken cancellationToken = default) where T : class =>
        WriteAsync(context, entities, bulkConfig, insert: true, update: true, delete: false, deleteOthers: false, cancellationToken);

    public static Task BulkInsertOrUpdateOrDeleteAsync<T>(this DbContext context, IEnumerable<T> entities, BulkConfig? bulkConfig = null, CancellationToken cancellationToken = default) where T : class =>
        WriteAsync(context, entities, bulkConfig, insert: true, update: true, delete: false, deleteOthers: true, cancellationToken);

    /// <summary>
    /// Each given entity takes the values of its stored row, key included; an unmatched one stays
    /// as it is. With ReplaceReadEntities, the list instead holds every row that a given entity
    /// matches, in table order.
    /// </summary>
    public static async Task BulkReadAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null, CancellationToken cancellationToken = default) where T : class
    {
        var entityType = context.Model.FindEntityType(typeof(T))!;
        var matchBy = MatchProperties(entityType, bulkConfig);
        List<T> rows = await context.Set<T>().AsNoTracking().ToListAsync(cancellationToken);

        if (bulkConfig?.ReplaceReadEntities == true)
        {
            List<T> read = [.. rows.Where(row => entities.Any(entity => Matches(matchBy, row, entity)))];
            entities.Clear();
            foreach (var row in read)
                entities.Add(row);
            return;
        }

        foreach (var entity in entities)
            if (rows.FirstOrDefault(row => Matches(matchBy, row, entity)) is { } row)
                Copy(entityType.GetProperties(), row, entity);
    }

    public static Task BulkSaveChangesAsync(this DbContext context, BulkConfig? bulkConfig = null, CancellationToken cancellationToken = default) =>
        context.SaveChangesAsync(cancellationToken);

    /// <summary>
    /// Matches each given entity to a stored row, then inserts the unmatched ones, updates (key
    /// aside) or deletes the matched rows, and deletes the rows nothing matched, as the flags ask.
    /// An insert alone matches nothing, so each entity becomes a new row.
    /// </summary>
    private static async Task WriteAsync<T>(DbContext context, IEnumerable<T> entities, BulkConfig? bulkConfig,
        bool insert, bool update, bool delete, bool deleteOthers, CancellationToken cancellationToken) where T : class
    {
        var entityType = context.Model.FindEntityType(typeof(T))!;
        var matchBy = MatchProperties(entityType, bulkConfig);
        List<T> given = [.. entities];
        List<T> rows = insert && !update ? [] : await context.Set<T>().ToListAsync(cancellationToken);
        var unmatched = rows.ToHashSet();

        foreach (var entity in given)
        {
            var row = rows.FirstOrDefault(row => Matches(matchBy, row, entity));
            if (row is null)
            {
                if (insert)
                    context.Add(entity);
                continue;
            }

            unmatched.Remove(row);
            if (delete)
                context.Remove(row);
            else if (update)
                Copy(entityType.GetProperties().Where(property => !property.IsPrimaryKey()), entity, row);
        }

        if (deleteOthers)
            context.RemoveRange(unmatched);

        await context.SaveChangesAsync(cancellationToken);

        foreach (var entity in given.Concat(rows))
            context.Entry(entity).State = EntityState.Detached;
    }

    private static IProperty[] MatchProperties(IEntityType entityType, BulkConfig? bulkConfig) =>
        bulkConfig?.UpdateByProperties is { Count: > 0 } names
            ? [.. names.Select(name => entityType.FindProperty(name)!)]
            : [.. entityType.FindPrimaryKey()!.Properties];

    private static bool Matches(IProperty[] matchBy, object row, object entity) =>
        matchBy.All(property => Equals(property.PropertyInfo!.GetValue(row), property.PropertyInfo.GetValue(entity)));

    private static void Copy(IEnumerable<IProperty> properties, object from, object to)
    {
        foreach (var property in properties.Where(property => property.PropertyInfo is not null))
            property.PropertyInfo!.SetValue(to, property.PropertyInfo.GetValue(from));
    }
}

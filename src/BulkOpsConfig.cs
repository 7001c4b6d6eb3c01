/*
 * The settings a caller passes with a bulk operation, and that a before hook can change in place
 * through the event's config. The service copies each one to the library's config when the
 * operation runs; with no initialisers here, the defaults are the library's own.
 */
using System.Data;
using System.Data.Common;

namespace Solrabex.EFCore.BulkExtensions;

/// <summary>
/// The bulk operations config.
/// </summary>
public class BulkOpsConfig
{
    public bool SetOutputIdentity { get; set; }
    public bool SetOutputNonIdentityColumns { get; set; }
    public bool LoadOnlyIncludedColumns { get; set; }
    /// <summary>
    /// Null is handed on as 0.
    /// </summary>
    public int? BatchSize { get; set; }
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
    /// <summary>
    /// The SQL condition itself; the library gets a function that returns it.
    /// </summary>
    public string? OnConflictUpdateWhereSql { get; set; }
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

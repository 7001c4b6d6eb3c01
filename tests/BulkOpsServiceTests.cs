/*
 * Tests of the bulk service as a caller joins it: a small context on SQLite in memory,
 * AddDbContext and AddBulkOpsService with interceptors, the service resolved from a scope, and the
 * rows read back from the database. Each job runs both with a recording interceptor (the chained
 * path) and with none (the fast path); the rules of the interceptor chain follow.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;

namespace Solrabex.EFCore.BulkExtensions.Tests;

/// <summary>
/// xUnit makes a new instance of this class for each test, so each test gets its own connection,
/// in-memory database and log, and Dispose ends that database.
/// </summary>
public sealed class BulkOpsServiceTests : IDisposable
{
    private readonly SqliteConnection _connection = new("Data Source=:memory:");
    /// <summary>
    /// Registered as a singleton in Start, so every Recorder in a test writes here; entries are in
    /// the order the hooks were called.
    /// </summary>
    private readonly List<string> _log = [];

    /// <summary>
    /// Opened before Start runs EnsureCreated, and kept open so the database lasts until Dispose.
    /// </summary>
    public BulkOpsServiceTests() => _connection.Open();

    public void Dispose() => _connection.Dispose();

    /// <summary>
    /// true adds one Recorder, so the expected log is its before and after hook; false registers no
    /// interceptor, and Hooks then expects an empty log.
    /// </summary>
    [Theory, InlineData(true), InlineData(false)]
    public async Task Insert_adds_the_rows(bool intercepted)
    {
        var (context, bulk, _) = Start(intercepted);

        // Neither item has an Id, so SQLite numbers them 1 and 2 in the order given.
        await bulk.BulkInsertAsync(context, [new Item { Code = "a", Qty = 1 }, new Item { Code = "b", Qty = 2 }]);

        Assert.Equal(["1 a 1", "2 b 2"], Rows(context));
        Assert.Equal(Hooks(intercepted, "BulkInsertingAsync", "BulkInsertedAsync"), _log);
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task Update_changes_the_matching_rows(bool intercepted)
    {
        var (context, bulk, _) = Start(intercepted);
        Seed(context);

        // Both items match by key: row 1's Qty goes from 1 to 10 and row 3's from 3 to 30, while
        // row 2, absent from the list, stays as seeded.
        await bulk.BulkUpdateAsync(context, [new Item { Id = 1, Code = "a", Qty = 10 }, new Item { Id = 3, Code = "c", Qty = 30 }]);

        Assert.Equal(["1 a 10", "2 b 2", "3 c 30"], Rows(context));
        Assert.Equal(Hooks(intercepted, "BulkUpdatingAsync", "BulkUpdatedAsync"), _log);
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task Delete_removes_the_matching_rows(bool intercepted)
    {
        var (context, bulk, _) = Start(intercepted);
        Seed(context);

        // The items carry only an Id, which is enough to match a row by key.
        await bulk.BulkDeleteAsync(context, [new Item { Id = 1 }, new Item { Id = 3 }]);

        Assert.Equal(["2 b 2"], Rows(context));
        Assert.Equal(Hooks(intercepted, "BulkDeletingAsync", "BulkDeletedAsync"), _log);
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task InsertOrUpdate_updates_matched_rows_and_inserts_the_rest(bool intercepted)
    {
        var (context, bulk, _) = Start(intercepted);
        Seed(context);

        // Id 2 matches and is updated; the Code d item has Id 0, matches no row and is inserted as
        // row 4.
        await bulk.BulkInsertOrUpdateAsync(context, [new Item { Id = 2, Code = "b", Qty = 20 }, new Item { Code = "d", Qty = 4 }]);

        Assert.Equal(["1 a 1", "2 b 20", "3 c 3", "4 d 4"], Rows(context));
        Assert.Equal(Hooks(intercepted, "BulkInsertOrUpdatingAsync", "BulkInsertOrUpdatedAsync"), _log);
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task InsertOrUpdateOrDelete_leaves_only_the_given_set(bool intercepted)
    {
        var (context, bulk, _) = Start(intercepted);
        Seed(context);

        // Rows 1 and 3 match nothing in the list and are deleted, so only the given set remains.
        await bulk.BulkInsertOrUpdateOrDeleteAsync(context, [new Item { Id = 2, Code = "b", Qty = 20 }, new Item { Code = "d", Qty = 4 }]);

        Assert.Equal(["2 b 20", "4 d 4"], Rows(context));
        Assert.Equal(Hooks(intercepted, "BulkInsertOrUpdateOrDeletingAsync", "BulkInsertOrUpdateOrDeletedAsync"), _log);
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task Read_fills_the_given_entities_from_their_rows(bool intercepted)
    {
        var (context, bulk, _) = Start(intercepted);
        Seed(context);
        // Only keys are set; the order 3 then 1 survives the read, so each entity is filled in
        // place rather than the array being reordered.
        Item[] items = [new Item { Id = 3 }, new Item { Id = 1 }];

        await bulk.BulkReadAsync(context, items);

        Assert.Equal(["3 c 3", "1 a 1"], items.Select(Row));
        Assert.Equal(Hooks(intercepted, "BulkReadingAsync", "BulkReadedAsync"), _log);
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task Read_with_ReplaceReadEntities_puts_the_read_rows_in_the_callers_list(bool intercepted)
    {
        var (context, bulk, _) = Start(intercepted);
        Seed(context);
        // A List is used because this setting clears and refills the caller's list, which an array
        // cannot do; the rows come back in table order, 1 then 3, not in the given order.
        List<Item> items = [new Item { Id = 3 }, new Item { Id = 1 }];

        await bulk.BulkReadAsync(context, items, new BulkOpsConfig { ReplaceReadEntities = true });

        Assert.Equal(["1 a 1", "3 c 3"], items.Select(Row));
    }

    [Theory, InlineData(true), InlineData(false)]
    public async Task SaveChanges_saves_what_the_context_tracks(bool intercepted)
    {
        var (context, bulk, _) = Start(intercepted);
        Seed(context);
        // Seed cleared the tracker, so Find loads row 1 and tracks it; the Qty change and the new
        // item are both pending for the save.
        context.Items.Find(1)!.Qty = 10;
        context.Items.Add(new Item { Code = "d", Qty = 4 });

        await bulk.BulkSaveChangesAsync(context);

        Assert.Equal(["1 a 10", "2 b 2", "3 c 3", "4 d 4"], Rows(context));
        Assert.Equal(Hooks(intercepted, "BulkSavingChangesAsync", "BulkSavedChangesAsync"), _log);
    }

    [Fact]
    public async Task Interceptors_run_in_the_order_added_and_each_scope_gets_its_own()
    {
        // Recorder is added before SecondRecorder; the log shows both before hooks in that order,
        // then both after hooks in the same order, not reversed.
        var (context, bulk, services) = Start(b => b.AddInterceptors<Recorder>().AddInterceptors<SecondRecorder>());

        await bulk.BulkInsertAsync(context, [new Item { Code = "a" }]);

        Assert.Equal(["Recorder.BulkInsertingAsync", "SecondRecorder.BulkInsertingAsync", "Recorder.BulkInsertedAsync", "SecondRecorder.BulkInsertedAsync"], _log);
        // Interceptors from this test's scope, compared below with those resolved in a fresh scope
        // from the same provider.
        var here = services.GetServices<BulkOpsInterceptor<TestContext>>().ToList();
        var there = services.CreateScope().ServiceProvider.GetServices<BulkOpsInterceptor<TestContext>>().ToList();
        Assert.Equal(2, there.Count);
        // The new scope has both interceptors, and none of its instances is shared with this
        // scope.
        Assert.Empty(here.Intersect(there));
    }

    [Fact]
    public async Task A_suppressing_hook_skips_the_operation_but_not_the_after_hooks()
    {
        // Suppressor comes first, so Recorder's before hook still runs after the suppression and
        // passes the suppressed result on through its base call.
        var (context, bulk, _) = Start(b => b.AddInterceptors<Suppressor>().AddInterceptors<Recorder>());

        await bulk.BulkInsertAsync(context, [new Item { Code = "a" }]);
        // Tracked but never written, because Suppressor also suppresses BulkSavingChangesAsync.
        context.Items.Add(new Item { Code = "b" });
        await bulk.BulkSaveChangesAsync(context);

        // Neither the insert nor the save reached the database, yet both after hooks were still
        // logged.
        Assert.Empty(Rows(context));
        Assert.Equal(["Recorder.BulkInsertingAsync", "Recorder.BulkInsertedAsync", "Recorder.BulkSavingChangesAsync", "Recorder.BulkSavedChangesAsync"], _log);
    }

    [Fact]
    public async Task A_later_unsuppressed_result_lets_the_operation_run()
    {
        // Unsuppressor runs after Suppressor and returns a fresh, unsuppressed result, which
        // replaces the suppressed one, so the insert goes ahead.
        var (context, bulk, _) = Start(b => b.AddInterceptors<Suppressor>().AddInterceptors<Unsuppressor>());

        await bulk.BulkInsertAsync(context, [new Item { Code = "a", Qty = 1 }]);

        Assert.Equal(["1 a 1"], Rows(context));
    }

    [Fact]
    public async Task A_hook_changes_the_config_even_when_the_caller_passed_none()
    {
        var (context, bulk, _) = Start(b => b.AddInterceptors<Changer>());
        Seed(context);

        // The item has no Id, so by key it would match nothing; Changer sets UpdateByProperties to
        // Code, so it matches row 2 by Code b and Qty 2 becomes 20, although the caller passed no
        // config.
        await bulk.BulkUpdateAsync(context, [new Item { Code = "b", Qty = 20 }]);

        Assert.Equal(["1 a 1", "2 b 20", "3 c 3"], Rows(context));
    }

    [Fact]
    public async Task A_sequence_is_enumerated_once_and_the_hooks_see_the_items_the_operation_gets()
    {
        var (context, bulk, _) = Start(b => b.AddInterceptors<Changer>());
        var enumerations = 0;
        // The counter is raised when an enumeration starts, so it counts whole passes over the
        // sequence rather than items.
        IEnumerable<Item> Items()
        {
            enumerations++;
            yield return new Item { Code = "a" };
            yield return new Item { Code = "b" };
        }

        await bulk.BulkInsertAsync(context, Items());

        // One pass in all, though both the hooks and the operation use the items.
        Assert.Equal(1, enumerations);
        // Changer set Qty to 99 on the items its hook received, and those values were stored, so
        // the hook got the very instances that were inserted.
        Assert.Equal(["1 a 99", "2 b 99"], Rows(context));
    }

    [Fact]
    public async Task A_throwing_hook_stops_the_operation_and_the_after_hooks()
    {
        // Recorder runs before Thrower, so its before hook is logged before the exception.
        var (context, bulk, _) = Start(b => b.AddInterceptors<Recorder>().AddInterceptors<Thrower>());
        Seed(context);

        // The exception from Thrower's before hook comes out of BulkDeleteAsync itself.
        await Assert.ThrowsAsync<InvalidOperationException>(() => bulk.BulkDeleteAsync(context, [new Item { Id = 1 }]));

        // Row 1 is still there and no after hook was logged.
        Assert.Equal(["1 a 1", "2 b 2", "3 c 3"], Rows(context));
        Assert.Equal(["Recorder.BulkDeletingAsync"], _log);
    }

    /// <summary>
    /// Passing null when not intercepted registers the service with no interceptors.
    /// </summary>
    private (TestContext Context, IBulkOpsService<TestContext> Bulk, IServiceProvider Services) Start(bool intercepted) =>
        Start(intercepted ? b => b.AddInterceptors<Recorder>() : null);

    /// <summary>
    /// Builds a new provider and scope on each call; the returned provider is the scoped one, so it
    /// resolves the same context the service was resolved with.
    /// </summary>
    private (TestContext Context, IBulkOpsService<TestContext> Bulk, IServiceProvider Services) Start(Action<BulkOpsServiceOptionsBuilder<TestContext>>? configure)
    {
        // Makes the log injectable, which is how Recorder's constructor gets it.
        var services = new ServiceCollection().AddSingleton(_log);
        // Every context built here uses the test's open connection, so all scopes see one
        // database.
        services.AddDbContext<TestContext>(options => options.UseSqlite(_connection));
        services.AddBulkOpsService(configure);
        var scoped = services.BuildServiceProvider().CreateScope().ServiceProvider;
        var context = scoped.GetRequiredService<TestContext>();
        context.Database.EnsureCreated();
        return (context, scoped.GetRequiredService<IBulkOpsService<TestContext>>(), scoped);
    }

    private static void Seed(TestContext context)
    {
        // With an empty table these become rows 1 a 1, 2 b 2 and 3 c 3, the values the assertions
        // start from.
        context.Items.AddRange(new Item { Code = "a", Qty = 1 }, new Item { Code = "b", Qty = 2 }, new Item { Code = "c", Qty = 3 });
        context.SaveChanges();
        // Detaches the seeded items, so the call under test and any Find start from the database
        // rather than from tracked instances.
        context.ChangeTracker.Clear();
    }

    /// <summary>
    /// Recorder logs under its type name, hence the prefix.
    /// </summary>
    private static string[] Hooks(bool intercepted, string before, string after) =>
        intercepted ? [$"Recorder.{before}", $"Recorder.{after}"] : [];

    private static string Row(Item item) => $"{item.Id} {item.Code} {item.Qty}";

    /// <summary>
    /// AsNoTracking keeps the check from attaching rows to the context; rows are ordered by Id and
    /// formatted with Row in memory.
    /// </summary>
    private static string[] Rows(TestContext context) => [.. context.Items.AsNoTracking().OrderBy(item => item.Id).AsEnumerable().Select(Row)];
}

public class Item
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
    public int Qty { get; set; }
}

public class TestContext(DbContextOptions<TestContext> options) : DbContext(options)
{
    public DbSet<Item> Items => Set<Item>();
}

/// <summary>
/// Logs each hook it gets, under its own type's name, and passes the result on as the base does.
/// </summary>
public class Recorder(List<string> log) : BulkOpsInterceptor<TestContext>
{
    /// <summary>
    /// Every override below calls the base hook first and returns its value unchanged, so recording
    /// never alters a result; GetType gives the run-time type, so SecondRecorder logs under its own
    /// name.
    /// </summary>
    private TResult Record<TResult>(string hook, TResult passOn)
    {
        log.Add($"{GetType().Name}.{hook}");
        return passOn;
    }

    public override ValueTask<InterceptionResult> BulkInsertingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Record(nameof(BulkInsertingAsync), base.BulkInsertingAsync(eventData, result, cancellationToken));
    public override Task BulkInsertedAsync<T>(BulkOpsEventData<TestContext, T> eventData, CancellationToken cancellationToken = default) => Record(nameof(BulkInsertedAsync), base.BulkInsertedAsync(eventData, cancellationToken));
    public override ValueTask<InterceptionResult> BulkUpdatingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Record(nameof(BulkUpdatingAsync), base.BulkUpdatingAsync(eventData, result, cancellationToken));
    public override Task BulkUpdatedAsync<T>(BulkOpsEventData<TestContext, T> eventData, CancellationToken cancellationToken = default) => Record(nameof(BulkUpdatedAsync), base.BulkUpdatedAsync(eventData, cancellationToken));
    public override ValueTask<InterceptionResult> BulkDeletingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Record(nameof(BulkDeletingAsync), base.BulkDeletingAsync(eventData, result, cancellationToken));
    public override Task BulkDeletedAsync<T>(BulkOpsEventData<TestContext, T> eventData, CancellationToken cancellationToken = default) => Record(nameof(BulkDeletedAsync), base.BulkDeletedAsync(eventData, cancellationToken));
    public override ValueTask<InterceptionResult> BulkInsertOrUpdatingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Record(nameof(BulkInsertOrUpdatingAsync), base.BulkInsertOrUpdatingAsync(eventData, result, cancellationToken));
    public override Task BulkInsertOrUpdatedAsync<T>(BulkOpsEventData<TestContext, T> eventData, CancellationToken cancellationToken = default) => Record(nameof(BulkInsertOrUpdatedAsync), base.BulkInsertOrUpdatedAsync(eventData, cancellationToken));
    public override ValueTask<InterceptionResult> BulkInsertOrUpdateOrDeletingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Record(nameof(BulkInsertOrUpdateOrDeletingAsync), base.BulkInsertOrUpdateOrDeletingAsync(eventData, result, cancellationToken));
    public override Task BulkInsertOrUpdateOrDeletedAsync<T>(BulkOpsEventData<TestContext, T> eventData, CancellationToken cancellationToken = default) => Record(nameof(BulkInsertOrUpdateOrDeletedAsync), base.BulkInsertOrUpdateOrDeletedAsync(eventData, cancellationToken));
    public override ValueTask<InterceptionResult> BulkReadingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Record(nameof(BulkReadingAsync), base.BulkReadingAsync(eventData, result, cancellationToken));
    public override Task BulkReadedAsync<T>(BulkOpsEventData<TestContext, T> eventData, CancellationToken cancellationToken = default) => Record(nameof(BulkReadedAsync), base.BulkReadedAsync(eventData, cancellationToken));
    public override ValueTask<InterceptionResult> BulkSavingChangesAsync(TestContext context, InterceptionResult result, CancellationToken cancellationToken = default) => Record(nameof(BulkSavingChangesAsync), base.BulkSavingChangesAsync(context, result, cancellationToken));
    public override Task BulkSavedChangesAsync(TestContext context, CancellationToken cancellationToken = default) => Record(nameof(BulkSavedChangesAsync), base.BulkSavedChangesAsync(context, cancellationToken));
}

/// <summary>
/// A separate type with the same hooks, so two interceptors in one chain can be told apart in the
/// log.
/// </summary>
public class SecondRecorder(List<string> log) : Recorder(log);

/// <summary>
/// Ignores the incoming result and suppresses the insert and the save; its other hooks are not
/// overridden.
/// </summary>
public class Suppressor : BulkOpsInterceptor<TestContext>
{
    public override ValueTask<InterceptionResult> BulkInsertingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => new(InterceptionResult.Suppress());
    public override ValueTask<InterceptionResult> BulkSavingChangesAsync(TestContext context, InterceptionResult result, CancellationToken cancellationToken = default) => new(InterceptionResult.Suppress());
}

public class Unsuppressor : BulkOpsInterceptor<TestContext>
{
    /// <summary>
    /// A default InterceptionResult is not suppressed, so this overrides whatever earlier hooks
    /// returned.
    /// </summary>
    public override ValueTask<InterceptionResult> BulkInsertingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => new(new InterceptionResult());
}

/// <summary>
/// Sets every inserted item's Qty to 99, and makes an update match rows by Code.
/// </summary>
public class Changer : BulkOpsInterceptor<TestContext>
{
    public override ValueTask<InterceptionResult> BulkInsertingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default)
    {
        // OfType<Item> picks the Items out of the generic entity list and skips anything else.
        foreach (var item in eventData.Entities.OfType<Item>())
            item.Qty = 99;
        return new(result);
    }

    public override ValueTask<InterceptionResult> BulkUpdatingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default)
    {
        // Config is non-null here even when the caller passed no config, which the null-forgiving
        // operator relies on.
        eventData.Config!.UpdateByProperties = ["Code"];
        return new(result);
    }
}

public class Thrower : BulkOpsInterceptor<TestContext>
{
    /// <summary>
    /// Throws before the delete runs.
    /// </summary>
    public override ValueTask<InterceptionResult> BulkDeletingAsync<T>(BulkOpsEventData<TestContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => throw new InvalidOperationException();
}

/*
 * Example: registers the bulk service for a small SQLite context in memory, with one interceptor
 * that prints each before hook it gets, then runs each of the seven operations once and prints
 * the table after each.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Solrabex.EFCore.BulkExtensions;

// The in-memory database lives as long as this connection stays open.
using var connection = new SqliteConnection("Data Source=:memory:");
// Opened before the context is built, so EnsureCreated and every bulk call below work on this one
// connection and so on one database.
connection.Open();

var services = new ServiceCollection();
// Every ShopContext the provider makes gets this same open connection rather than a connection
// string of its own.
services.AddDbContext<ShopContext>(options => options.UseSqlite(connection));
// PrintingInterceptor overrides only the seven before hooks, each printing its own name; none of
// its after hooks is overridden.
services.AddBulkOpsService<ShopContext>(b => b.AddInterceptors<PrintingInterceptor>());
using var provider = services.BuildServiceProvider();
// The context and the bulk service come from the same scope, and the service is still handed the
// context as an argument on each call.
using var scope = provider.CreateScope();
var context = scope.ServiceProvider.GetRequiredService<ShopContext>();
var bulk = scope.ServiceProvider.GetRequiredService<IBulkOpsService<ShopContext>>();
// Creates the Products table from the model; it has to run before the first bulk call, which would
// otherwise find no table to write to.
context.Database.EnsureCreated();

// Each call prints its before hook's name, then the table. The three products carry no Id, so
// SQLite numbers them 1, 2 and 3 in the order given.
await bulk.BulkInsertAsync(context, [new Product { Name = "apple", Price = 3 }, new Product { Name = "pear", Price = 4 }, new Product { Name = "plum", Price = 5 }]);
await PrintAsync("insert");

// Matched on the key, Id 1: the non-key columns are overwritten, so apple's price goes from 3 to
// 30 while pear and plum stay as they were.
await bulk.BulkUpdateAsync(context, [new Product { Id = 1, Name = "apple", Price = 30 }]);
await PrintAsync("update");

// Only the key is needed to pick the row; afterwards the table holds #1 apple 30 and #3 plum 5.
await bulk.BulkDeleteAsync(context, [new Product { Id = 2 }]);
await PrintAsync("delete");

// Id 3 matches and plum's price becomes 50; fig has Id 0, which matches no stored row, so it is
// inserted with a new Id.
await bulk.BulkInsertOrUpdateAsync(context, [new Product { Id = 3, Name = "plum", Price = 50 }, new Product { Name = "fig", Price = 6 }]);
await PrintAsync("insert or update");

// Apple is updated to 300 and kiwi is inserted; plum and fig, which nothing in the list matches,
// are deleted, leaving just apple and kiwi.
await bulk.BulkInsertOrUpdateOrDeleteAsync(context, [new Product { Id = 1, Name = "apple", Price = 300 }, new Product { Name = "kiwi", Price = 7 }]);
await PrintAsync("insert or update or delete");

var read = new Product { Name = "kiwi" };
// Matches by Name instead of the key, since read has no Id: the stored kiwi row's Id and Price are
// written into read and printed below.
await bulk.BulkReadAsync(context, [read], new BulkOpsConfig { UpdateByProperties = ["Name"] });
Console.WriteLine($"read: kiwi is #{read.Id} at {read.Price}");
await PrintAsync("read");

// Added to the change tracker only; BulkSaveChangesAsync then saves what the context tracks, here
// the one lime row.
context.Products.Add(new Product { Name = "lime", Price = 8 });
await bulk.BulkSaveChangesAsync(context);
await PrintAsync("save changes");

// Local function that captures context; it runs after each step so each table can be compared with
// the one before.
async Task PrintAsync(string operation)
{
    Console.WriteLine($"after {operation}:");
    // AsNoTracking keeps the listed rows out of the change tracker, and ordering by Id gives the
    // same listing order every time.
    foreach (var product in await context.Products.AsNoTracking().OrderBy(p => p.Id).ToListAsync())
        Console.WriteLine($"  #{product.Id} {product.Name} {product.Price}");
}

/// <summary>
/// Id is the key by EF Core convention, and as an int key SQLite generates its value on insert.
/// </summary>
class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public decimal Price { get; set; }
}

/// <summary>
/// The primary constructor hands the options that AddDbContext registers on to DbContext.
/// </summary>
class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();
}

class PrintingInterceptor : BulkOpsInterceptor<ShopContext>
{
    public override ValueTask<InterceptionResult> BulkInsertingAsync<T>(BulkOpsEventData<ShopContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Print(nameof(BulkInsertingAsync), result);
    public override ValueTask<InterceptionResult> BulkUpdatingAsync<T>(BulkOpsEventData<ShopContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Print(nameof(BulkUpdatingAsync), result);
    public override ValueTask<InterceptionResult> BulkDeletingAsync<T>(BulkOpsEventData<ShopContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Print(nameof(BulkDeletingAsync), result);
    public override ValueTask<InterceptionResult> BulkInsertOrUpdatingAsync<T>(BulkOpsEventData<ShopContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Print(nameof(BulkInsertOrUpdatingAsync), result);
    public override ValueTask<InterceptionResult> BulkInsertOrUpdateOrDeletingAsync<T>(BulkOpsEventData<ShopContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Print(nameof(BulkInsertOrUpdateOrDeletingAsync), result);
    public override ValueTask<InterceptionResult> BulkReadingAsync<T>(BulkOpsEventData<ShopContext, T> eventData, InterceptionResult result, CancellationToken cancellationToken = default) => Print(nameof(BulkReadingAsync), result);
    public override ValueTask<InterceptionResult> BulkSavingChangesAsync(ShopContext context, InterceptionResult result, CancellationToken cancellationToken = default) => Print(nameof(BulkSavingChangesAsync), result);

    /// <summary>
    /// Hands back the incoming result unchanged, so printing neither suppresses an operation nor
    /// lifts a suppression set earlier in the chain.
    /// </summary>
    static ValueTask<InterceptionResult> Print(string hook, InterceptionResult result)
    {
        Console.WriteLine(hook);
        return new(result);
    }
}

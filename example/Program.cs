// Wires both repository classes to a SQLite file through the stand-in for SQL Server's stored
// procedures in stubs/, and runs each job. In real use the context is configured with UseSqlServer.
using System.Data;
using Microsoft.EntityFrameworkCore;
using CalteRel.Common.SqlServer;
using CalteRel.Common.Types;
using SqlServerStandIn;

// File.Delete does nothing when the file is absent, and clearing an old file lets EnsureCreated
// build a fresh table whose keys start at 1.
var path = Path.Combine(Path.GetTempPath(), "calterel-example.db");
File.Delete(path);
// Each entry is the SQLite statement run when a command reads exec followed by that name;
// @Category binds from the InputParameter named Category.
var factory = new ShopContextFactory($"Data Source={path};Pooling=False", new Dictionary<string, string>
{
    ["dbo.ProductsByCategory"] = "SELECT * FROM Products WHERE Category = @Category",
    ["dbo.CountByCategory"] = "SELECT COUNT(*) AS Total FROM Products WHERE Category = @Category",
});
// A short-lived context creates the Products table, and the repositories below each open their own
// context from the same factory.
using (var context = factory.CreateDbContext())
    context.Database.EnsureCreated();

using var products = new SqlRepository<Product>(factory);
// ShopContextFactory serves both repositories; the one-type-argument repository receives it as
// IDbContextFactory<DbContext>.
using var typed = new SqlRepository<ShopContext, Product>(factory);
// Three inserts on a fresh table give Tea key 1, Coffee 2 and Bread 3, which the calls below use.
foreach (var (name, category) in new[] { ("Tea", "drink"), ("Coffee", "drink"), ("Bread", "food") })
    Console.WriteLine($"AddAsync: {(await products.AddAsync(new Product { Name = name, Category = category })).Id}");

var drinks = new List<InputParameter> { new() { ParameterName = "Category", ParameterValue = "drink" } };
var page = new PagedQueryBase { Page = 1, Results = 2 };
Console.WriteLine($"GetAsync(2): {(await typed.GetAsync(2)).Name}");
Console.WriteLine($"GetAsync(food): {(await typed.GetAsync(p => p.Category == "food")).Name}");
Console.WriteLine($"FindAsync(drink): {Names(await products.FindAsync(p => p.Category == "drink"))}");
// Page 1 of size 2 over three rows gives (3 + 2 - 1) / 2 = 2 pages.
Print("BrowseAsync", await typed.BrowseAsync(page));
Print("BrowseAsync(drink)", await products.BrowseAsync(p => p.Category == "drink", new PagedQueryBase { Page = 2, Results = 1 }));
// The update runs on typed's context, so GetAsync(3) on that same context prints the new name.
await typed.UpdateAsync(new Product { Id = 3, Name = "Rye bread", Category = "food" }, 3);
Console.WriteLine($"UpdateAsync(3): {(await typed.GetAsync(3)).Name}");
await products.DeleteAsync(1);
// AnyAsync queries the database, so this context sees the deletion made through products and
// prints False.
Console.WriteLine($"DeleteAsync(1), ExistsAsync(Tea): {await typed.ExistsAsync(p => p.Name == "Tea")}");
Console.WriteLine($"ExecuteAsync(dbo.ProductsByCategory): {Names(await typed.ExecuteAsync("dbo.ProductsByCategory", drinks))}");
// With Tea deleted, COUNT over drinks is 1, and the output parameter Total takes it from the
// statement's Total column.
var outputs = await products.ExecuteAsyncOutput("dbo.CountByCategory", drinks,
    new List<OutputParameter> { new() { ParameterName = "Total", ParamType = SqlDbType.Int } });
Console.WriteLine($"ExecuteAsyncOutput(dbo.CountByCategory): Total = {outputs.Single().Value}");
Print("ExecuteAsync(page, dbo.ProductsByCategory)", await products.ExecuteAsync(page, "dbo.ProductsByCategory", drinks));

static string Names(IEnumerable<Product> items) => string.Join(", ", items.Select(p => p.Name));

static void Print(string job, PagedResult<Product> result) => Console.WriteLine(
    $"{job}: {Names(result.Items)} (page {result.CurrentPage} of {result.TotalPages}, {result.TotalResults} rows)");

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
}

public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();
}

// IDbContextFactory<T> is not covariant: SqlRepository<TEntity> takes the factory as IDbContextFactory<DbContext>.
public class ShopContextFactory(string connectionString, IReadOnlyDictionary<string, string> procedures)
    : IDbContextFactory<ShopContext>, IDbContextFactory<DbContext>
{
    /// <summary>
    /// Each context gets its own connection and disposes it, because contextOwnsConnection is true.
    /// </summary>
    public ShopContext CreateDbContext() => new(new DbContextOptionsBuilder<ShopContext>()
        .UseSqlite(new StoredProcedureConnection(connectionString, procedures), contextOwnsConnection: true)
        .Options);

    DbContext IDbContextFactory<DbContext>.CreateDbContext() => CreateDbContext();
}

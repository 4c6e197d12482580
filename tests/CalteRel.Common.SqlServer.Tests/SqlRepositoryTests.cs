/*
 * Runs the same xUnit facts against both repository classes: the abstract base holds every test,
 * and each subclass supplies Create. Each test instance gets its own SQLite file, which the
 * constructor seeds with three authors. Repository() records every repository it hands out, so
 * Dispose can dispose them all before deleting the file. Procedure calls resolve to the statements
 * in Procedures, which the factory's connections run when a command starts with exec.
 */
using Microsoft.EntityFrameworkCore;
using CalteRel.Common.Types;

namespace CalteRel.Common.SqlServer.Tests;

// Every job runs through both repository classes, on a temporary SQLite file behind the stand-in in stubs/.
public abstract class SqlRepositoryTests<TContext> : IDisposable where TContext : class
{
    private static readonly Dictionary<string, string> Procedures = new()
    {
        ["dbo.AuthorsByRole"] = "SELECT * FROM Authors WHERE Role = @Role",
        ["dbo.CountByRole"] = "SELECT COUNT(*) AS Total FROM Authors WHERE Role = @Role",
        ["dbo.CountAuthors"] = "SELECT COUNT(*) AS Total FROM Authors",
    };

    /// <summary>
    /// xUnit builds one instance per test, so a new GUID file here keeps tests from sharing rows.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.db");
    private readonly List<IDisposable> _repositories = new();
    protected readonly LibraryContextFactory Factory;

    protected SqlRepositoryTests()
    {
        Factory = new LibraryContextFactory(_path, Procedures);
        using var context = Factory.CreateDbContext();
        context.Database.EnsureCreated();
        // Seeding gives key 1 to Ann (admin, two books), 2 to Bob (user) and 3 to Cid (admin), and
        // the tests rely on these keys.
        context.Authors.AddRange(
            new Author { Name = "Ann", Role = "admin", Books = { new Book { Title = "A" }, new Book { Title = "B" } } },
            new Author { Name = "Bob", Role = "user" },
            new Author { Name = "Cid", Role = "admin" });
        context.SaveChanges();
    }

    protected abstract ISqlRepository<TContext, Author> Create();

    protected ISqlRepository<TContext, Author> Repository()
    {
        var repository = Create();
        // Both repository classes implement IDisposable, so the cast holds and every repository
        // handed out is disposed at the end.
        _repositories.Add((IDisposable)repository);
        return repository;
    }

    public void Dispose()
    {
        _repositories.ForEach(repository => repository.Dispose());
        File.Delete(_path);
    }

    protected static List<InputParameter> Role(string role)
        => new() { new InputParameter { ParameterName = "Role", ParameterValue = role } };

    private static List<OutputParameter> Total()
        => new() { new OutputParameter { ParameterName = "Total", ParamType = System.Data.SqlDbType.Int } };

    /// <summary>
    /// Sorting keeps the assertions independent of row order.
    /// </summary>
    private static IEnumerable<string> Names(IEnumerable<Author> authors) => authors.Select(a => a.Name).Order();

    [Fact]
    public async Task GetsByKey() => Assert.Equal("Bob", (await Repository().GetAsync(2)).Name);

    [Fact]
    public async Task GetsTheSingleMatchOrNullAndThrowsOnTwo()
    {
        var repository = Repository();
        Assert.Equal("Bob", (await repository.GetAsync(a => a.Role == "user")).Name);
        Assert.Null(await repository.GetAsync(a => a.Role == "guest"));
        // Ann and Cid are both admins, so SingleOrDefault throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.GetAsync(a => a.Role == "admin"));
    }

    [Fact]
    public async Task FindsTheMatchingRows()
        => Assert.Equal(["Ann", "Cid"], Names(await Repository().FindAsync(a => a.Role == "admin")));

    [Fact]
    public async Task BrowsesAPageWithRelatedRows()
    {
        var repository = Repository();
        var page = await repository.BrowseAsync(new PagedQueryBase { Page = 1, Results = 2 }, a => a.Books);
        // Three rows at two per page give (3 + 2 - 1) / 2 = 2 pages, and page 1 holds two items.
        Assert.Equal((2, 2, 3L), (page.Items.Count(), page.TotalPages, page.TotalResults));
        Assert.Equal(2, page.Items.Single(a => a.Name == "Ann").Books.Count);

        // A page past the last is empty, but the counts are still computed from all rows.
        var pastTheLast = await repository.BrowseAsync(new PagedQueryBase { Page = 3, Results = 2 });
        Assert.Empty(pastTheLast.Items);
        Assert.Equal((2, 3L), (pastTheLast.TotalPages, pastTheLast.TotalResults));

        // A page below 1 is read as 1, and a size below 1 as 10.
        var unset = await repository.BrowseAsync(new PagedQueryBase());
        // All three rows fit in the default size of 10.
        Assert.Equal((1, 10, 3), (unset.CurrentPage, unset.ResultsPerPage, unset.Items.Count()));
    }

    [Fact]
    public async Task BrowsesAPageOfTheMatchingRows()
    {
        var page = await Repository().BrowseAsync(a => a.Role == "admin", new PagedQueryBase { Page = 2, Results = 1 });
        // The admins are Ann and Cid, so page 2 of size 1 holds Cid, out of 2 pages.
        Assert.Equal(("Cid", 2, 2L), (page.Items.Single().Name, page.TotalPages, page.TotalResults));
    }

    [Fact]
    public async Task AddsARow()
    {
        var added = await Repository().AddAsync(new Author { Name = "Dee", Role = "user" });
        // A second repository has its own empty context, so this read comes from the file, not
        // from the tracked entity.
        Assert.Equal("Dee", (await Repository().GetAsync(added.Id)).Name);
    }

    [Fact]
    public async Task UpdatesARowByKeyAndNothingForAMissingKey()
    {
        await Repository().UpdateAsync(new Author { Id = 2, Name = "Bo", Role = "user" }, 2);
        // No row has key 9, so this call changes nothing.
        await Repository().UpdateAsync(new Author { Id = 9, Name = "Nobody" }, 9);
        Assert.Equal(["Ann", "Bo", "Cid"], Names(await Repository().FindAsync(a => true)));
    }

    [Fact]
    public async Task DeletesARowByKeyAndNothingForAMissingKey()
    {
        await Repository().DeleteAsync(3);
        await Repository().DeleteAsync(9);
        Assert.Equal(["Ann", "Bob"], Names(await Repository().FindAsync(a => true)));
    }

    [Fact]
    public async Task TellsWhetherAnyRowMatches()
    {
        Assert.True(await Repository().ExistsAsync(a => a.Role == "user"));
        Assert.False(await Repository().ExistsAsync(a => a.Role == "guest"));
    }

    [Fact]
    public async Task DisposesItsContextOnce()
    {
        var repository = Repository();
        ((IDisposable)repository).Dispose();
        ((IDisposable)repository).Dispose();
        // The second Dispose does not throw, but any later call fails on the disposed context.
        await Assert.ThrowsAsync<ObjectDisposedException>(() => repository.GetAsync(1));
    }

    [Fact]
    public async Task ExecutesAProcedureAndAnUnknownOneGivesNoRows()
    {
        var repository = Repository();
        Assert.Equal(["Ann", "Cid"], Names(await repository.ExecuteAsync("dbo.AuthorsByRole", Role("admin"))));
        // The unknown name throws inside the repository, which reports it and returns an empty
        // list.
        Assert.Empty(await repository.ExecuteAsync("dbo.Missing", Role("admin")));
    }

    [Fact]
    public async Task ExecutesAProcedureForItsOutputsAndThrowsWhenItFails()
    {
        var repository = Repository();
        // SQLite returns COUNT as a 64-bit integer, hence 2L rather than 2.
        Assert.Equal(2L, (await repository.ExecuteAsyncOutput("dbo.CountByRole", Role("admin"), Total())).Single().Value);
        // With no inputs, the first output takes no leading comma.
        Assert.Equal(3L, (await repository.ExecuteAsyncOutput("dbo.CountAuthors", new(), Total())).Single().Value);
        // A failed call throws, so no unset output is read as a result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => repository.ExecuteAsyncOutput("dbo.Missing", Role("admin"), Total()));
    }

    [Fact]
    public async Task ExecutesAProcedureForAPageAndAnUnknownOneGivesAnEmptyPage()
    {
        var repository = Repository();
        var query = new PagedQueryBase { Page = 2, Results = 1 };
        var page = await repository.ExecuteAsync(query, "dbo.AuthorsByRole", Role("admin"));
        Assert.Equal(("Cid", 2, 2L), (page.Items.Single().Name, page.TotalPages, page.TotalResults));

        var empty = await repository.ExecuteAsync(query, "dbo.Missing", Role("admin"));
        // The failed call echoes Page 2 and Results 1 and reports zero items, pages and rows.
        Assert.Equal((0, 2, 1, 0, 0L),
            (empty.Items.Count(), empty.CurrentPage, empty.ResultsPerPage, empty.TotalPages, empty.TotalResults));
    }
}

public class SqlRepositoryOfEntityTests : SqlRepositoryTests<DbContext>
{
    /// <summary>
    /// LibraryContextFactory also implements IDbContextFactory&lt;DbContext&gt;, which this
    /// constructor takes.
    /// </summary>
    protected override ISqlRepository<DbContext, Author> Create() => new SqlRepository<Author>(Factory);
}

public class SqlRepositoryOfContextAndEntityTests : SqlRepositoryTests<LibraryContext>
{
    protected override ISqlRepository<LibraryContext, Author> Create()
        => new SqlRepository<LibraryContext, Author>(Factory);

    /// <summary>
    /// QuoteProcedureName leaves the bracketed parts as they are, and the connection strips the
    /// brackets when it parses exec, so the registered procedure is found.
    /// </summary>
    [Fact]
    public async Task ABracketedNameReachesTheProcedure()
        => Assert.Equal(2, (await Repository().ExecuteAsync("[dbo].[AuthorsByRole]", Role("admin"))).Count());
}

/*
 * Defines the test model, authors each holding a list of books linked by Book.AuthorId. Also
 * defines a factory that gives every context a new StoredProcedureConnection to one SQLite file
 * with the given procedures.
 */
using Microsoft.EntityFrameworkCore;
using SqlServerStandIn;

namespace CalteRel.Common.SqlServer.Tests;

public class Author
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    public List<Book> Books { get; set; } = new();
}

public class Book
{
    public int Id { get; set; }
    public string Title { get; set; } = "";
    public int AuthorId { get; set; }
}

public class LibraryContext(DbContextOptions<LibraryContext> options) : DbContext(options)
{
    public DbSet<Author> Authors => Set<Author>();
    public DbSet<Book> Books => Set<Book>();
}

// IDbContextFactory<T> is not covariant, so the factory is also typed IDbContextFactory<DbContext>
// for SqlRepository<TEntity>.
public class LibraryContextFactory(string path, IReadOnlyDictionary<string, string> procedures)
    : IDbContextFactory<LibraryContext>, IDbContextFactory<DbContext>
{
    /// <summary>
    /// contextOwnsConnection: true makes each context dispose its own connection, so disposing a
    /// repository's context releases the file.
    /// </summary>
    public LibraryContext CreateDbContext() => new(new DbContextOptionsBuilder<LibraryContext>()
        .UseSqlite(new StoredProcedureConnection($"Data Source={path};Pooling=False", procedures),
            contextOwnsConnection: true)
        .Options);

    DbContext IDbContextFactory<DbContext>.CreateDbContext() => CreateDbContext();
}

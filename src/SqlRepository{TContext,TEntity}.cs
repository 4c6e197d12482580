/*
 * A generic EF Core repository that creates one context from the factory at construction and runs
 * every data method through that context and its DbSet until Dispose. Key lookups use FindAsync
 * and predicate queries are translated to SQL, while paged reads go through
 * Pagination.PaginateAsync, which reads every row and slices the page in memory. Stored procedures
 * are called by building "exec [schema].[name] @A,@B" text with QuoteProcedureName and binding
 * SqlParameters. Row-returning procedure calls report failures to the Elastic APM tracer and
 * return empty results, while ExecuteAsyncOutput lets them throw. Writes call SaveChangesAsync at
 * once.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using CalteRel.Common.Types;

namespace CalteRel.Common.SqlServer;

public class SqlRepository<TContext, TEntity> : IDisposable, ISqlRepository<TContext, TEntity>
    where TContext : DbContext
    where TEntity : class
{
    /// <summary>
    /// Every call shares this context, and it keeps tracking entities between calls, so calls on
    /// one instance must not overlap.
    /// </summary>
    private TContext _context;
    private DbSet<TEntity> _objectSet;
    private bool _disposed = false;

    public SqlRepository(IDbContextFactory<TContext> contextFactory)
    {
        // The factory is not kept; this context belongs to the repository and is disposed in
        // Dispose.
        _context = contextFactory.CreateDbContext();
        _objectSet = _context.Set<TEntity>();
    }

    /// <summary>
    /// FindAsync first checks entities this context already tracks, then queries by primary key,
    /// and yields null when no row has that key.
    /// </summary>
    public async Task<TEntity> GetAsync(object id)
    => await _objectSet.FindAsync(id);

    /// <summary>
    /// SingleOrDefaultAsync yields null when nothing matches and throws InvalidOperationException
    /// on two or more matches, as with the two admin rows in the tests.
    /// </summary>
    public async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate)
        => await _objectSet.Where(predicate).SingleOrDefaultAsync();

    public async Task<IEnumerable<TEntity>> FindAsync(Expression<Func<TEntity, bool>> predicate)
        => await _objectSet.Where(predicate).ToListAsync();

    /// <summary>
    /// The predicate runs in SQL, but PaginateAsync still reads every matching row before taking
    /// the page.
    /// </summary>
    public async Task<PagedResult<TEntity>> BrowseAsync<TQuery>(
        Expression<Func<TEntity, bool>> predicate, TQuery query)
            where TQuery : PagedQueryBase
    => await Pagination.PaginateAsync(_objectSet.Where(predicate), query);

    public async Task<PagedResult<TEntity>> BrowseAsync<TQuery>(TQuery query,
        params Expression<Func<TEntity, object>>[] includes)
            where TQuery : PagedQueryBase
    {
        var entities = _objectSet.AsQueryable();
        // Each expression becomes an Include, so a => a.Books loads each author's books along with
        // the page.
        if (includes != null)
            entities = includes.Aggregate(entities,
                (current, include) => current.Include(include));

        return await Pagination.PaginateAsync(entities, query);
    }

    public async Task<TEntity> AddAsync(TEntity entity)
    {
        await _objectSet.AddAsync(entity);
        // Saving at once writes any store-generated key back onto the entity that is returned.
        await _context.SaveChangesAsync();

        return entity;
    }

    public async Task<IEnumerable<SqlParameter>> ExecuteAsyncOutput(string name,
        List<InputParameter> input, List<OutputParameter> output)
    {
        // With input Role and output Total, the text grows to "exec [dbo].[CountByRole] @Role,
        // @Total OUT ".
        string command = $"exec {QuoteProcedureName(name)} ";

        var sqlParams = new List<SqlParameter>();
        for (int i = 0; i < input.Count; i++)
        {
            if (i != 0)
                command += ",";
            command += $"@{input[i].ParameterName}";

            var param = new SqlParameter("@" + input[i].ParameterName, input[i].ParameterValue);
            sqlParams.Add(param);
        }

        if (output != null)
        {
            for (int i = 0; i < output.Count; i++)
            {
                // The first output gets a comma only when inputs came before it, so with no inputs
                // the text is "exec [dbo].[CountAuthors]  @Total OUT ".
                if (i != 0 || input.Count > 0)
                    command += ",";
                command += $" @{output[i].ParameterName} OUT ";

                // This overload takes the SqlDbType, not a value; the value is written back after
                // execution.
                var param = new SqlParameter("@" + output[i].ParameterName, output[i].ParamType);
                param.Direction = System.Data.ParameterDirection.Output;
                param.IsNullable = true;

                if (output[i].ParamSize.HasValue)
                {
                    param.Size = output[i].ParamSize.Value;
                }

                param.SourceColumn = $"@{output[i].ParameterName}";
                sqlParams.Add(param);
            }
        }

        // Nothing is caught here, so a failed call throws to the caller and no unset output is
        // returned as a result.
        await _context.Database.ExecuteSqlRawAsync(command, sqlParams);

        // Only the output parameters are returned, each holding in Value what the call wrote back.
        return sqlParams.Where(p => p.Direction == System.Data.ParameterDirection.Output).ToList();
    }

    public async Task<IEnumerable<TEntity>> ExecuteAsync(string name, List<InputParameter> parameters)
    {
        string command = $"exec {QuoteProcedureName(name)} ";

        var sqlParams = new List<SqlParameter>();
        for (int i = 0; i < parameters.Count; i++)
        {
            if (i != 0)
                command += ",";
            command += $"@{parameters[i].ParameterName}";

            var param = new SqlParameter("@" + parameters[i].ParameterName, parameters[i].ParameterValue);
            sqlParams.Add(param);
        }

        try
        {
            return await _objectSet.FromSqlRaw(command, sqlParams.ToArray()).ToListAsync();
        }
        catch (Exception ex)
        {
            // Any failure, an unknown procedure name included, goes to the tracer with the command
            // and each input as labels, and the caller gets an empty list.
            var labels = new Dictionary<string, Elastic.Apm.Api.Label>();
            labels.Add("command", command);
            foreach (var p in parameters)
            {
                labels.Add(p.ParameterName, $"{p.ParameterValue}");
            }
            Elastic.Apm.Agent.Tracer.CaptureException(ex, command, true, null, labels);
            return new List<TEntity>();
        }
    }

    public async Task<PagedResult<TEntity>> ExecuteAsync<TQuery>(TQuery query, string name, List<InputParameter> parameters)
        where TQuery : PagedQueryBase
    {
        string command = $"exec {QuoteProcedureName(name)} ";

        var sqlParams = new List<SqlParameter>();
        for (int i = 0; i < parameters.Count; i++)
        {
            if (i != 0)
                command += ",";
            command += $"@{parameters[i].ParameterName}";

            var param = new SqlParameter("@" + parameters[i].ParameterName, parameters[i].ParameterValue);
            sqlParams.Add(param);
        }

        try
        {
            // PaginateAsync runs the exec query through ToListAsync, so its failures are caught
            // here as well.
            return await Pagination.PaginateAsync(_objectSet.FromSqlRaw(command, sqlParams.ToArray()), query);
        }
        catch (Exception ex)
        {
            var labels = new Dictionary<string, Elastic.Apm.Api.Label>();
            labels.Add("command", command);
            foreach (var p in parameters)
            {
                labels.Add(p.ParameterName, $"{p.ParameterValue}");
            }
            Elastic.Apm.Agent.Tracer.CaptureException(ex, command, true, null, labels);
            // The failed page echoes query.Page and query.Results as given, without the clamping
            // PaginateAsync applies: Page 2 and Results 1 give (2, 1, 0 pages, 0 rows).
            return PagedResult<TEntity>.Create(new List<TEntity>(), query.Page, query.Results, 0, 0);
        }
    }

    public async Task UpdateAsync(TEntity entity, object id)
    {
        var existingEntity = await _objectSet.FindAsync(id);
        // A missing key leaves the table unchanged and raises no error.
        if (existingEntity == null) return;

        // SetValues copies the passed entity's property values onto the tracked row, so
        // SaveChangesAsync writes only the columns that changed.
        _context.Entry(existingEntity).CurrentValues.SetValues(entity);
        await _context.SaveChangesAsync();
    }

    public async Task DeleteAsync(object id)
    {
        var existingEntity = await _objectSet.FindAsync(id);
        if (existingEntity is null)
        {
            return;
        }

        _objectSet.Remove(existingEntity);
        await _context.SaveChangesAsync();
    }

    public async Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> predicate)
        => await _objectSet.AnyAsync(predicate);

    public void Dispose()
    {
        Dispose(true);
        GC.Collect();
    }

    protected virtual void Dispose(bool disposing)
    {
        // The flag turns a second Dispose into a no-op, and any later call throws
        // ObjectDisposedException from the disposed context.
        if (_disposed)
            return;
        if (disposing)
        {
            _context.Database.CloseConnection();
            _context.Dispose();
        }
        _disposed = true;
    }

    /// <summary>
    /// Splits on dots and wraps each trimmed part in brackets, doubling any "]" inside it.
    /// "dbo.AuthorsByRole" and "[dbo].[AuthorsByRole]" both give "[dbo].[AuthorsByRole]", "a]b"
    /// gives "[a]]b]", and null or empty comes back unchanged.
    /// </summary>
    internal static string? QuoteProcedureName(string? name)
    {
        if (string.IsNullOrEmpty(name))
            return name;

        return string.Join(".", name.Split('.').Select(part =>
        {
            var trimmed = part.Trim();
            // A part already in brackets is unwrapped first, with "]]" read back as "]", so it is
            // not bracketed twice; a lone "[" is too short and becomes "[[]".
            if (trimmed.Length >= 2 && trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Replace("]]", "]");
            return "[" + trimmed.Replace("]", "]]") + "]";
        }));
    }
}

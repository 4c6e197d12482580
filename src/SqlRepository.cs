/*
 * Provides Entity Framework Core data access for one entity type: key and predicate lookups,
 * filtered and paged queries, add, update, delete, existence checks and stored-procedure calls.
 * Each instance creates its own DbContext from the injected factory and releases it in Dispose, so
 * the repository must be disposed to free that context. Every query runs against the DbSet taken
 * from that context, and paged results go through Pagination.PaginateAsync. The three procedure
 * methods build an exec command with @name placeholders next to a matching SqlParameter list and
 * run it raw. The two entity-returning ones report failures to the Elastic APM tracer and return
 * empty results instead of throwing.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Elastic.Apm;
using Elastic.Apm.Api;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using CalteRel.Common.Types;

#endregion

namespace CalteRel.Common.SqlServer
{
    public class SqlRepository<TEntity> : IDisposable, ISqlRepository<TEntity> where TEntity : class

    {
        /// <summary>
        /// Set by Dispose(bool) so that a second dispose does nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Owned by this instance: created in the constructor and disposed in Dispose(bool).
        /// </summary>
        private DbContext _context;
        private DbSet<TEntity> _objectSet;


        /// <summary>
        /// Every repository gets its own context, so changes tracked here are not shared with other
        /// repositories built from the same factory.
        /// </summary>
        public SqlRepository(IDbContextFactory<DbContext> contextFactory)
        {
            _context = contextFactory.CreateDbContext();
            _objectSet = _context.Set<TEntity>();
        }

        public async Task<TEntity> GetAsync(object id)
        {
            // FindAsync checks entities already tracked by this context before querying, and
            // yields null when no row has that key; id must match the key's type.
            return await _objectSet.FindAsync(id);
        }

        public async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate)
        {
            // Yields null on no match and throws InvalidOperationException when more than one row
            // matches.
            return await _objectSet.Where(predicate).SingleOrDefaultAsync();
        }

        public async Task<IEnumerable<TEntity>> FindAsync(Expression<Func<TEntity, bool>> predicate)
        {
            // Loads every matching row into memory; no match gives an empty list.
            return await _objectSet.Where(predicate).ToListAsync();
        }

        /// <summary>
        /// The filter is applied to the query before it reaches PaginateAsync together with the
        /// page settings in query.
        /// </summary>
        public async Task<PagedResult<TEntity>> BrowseAsync<TQuery>(Expression<Func<TEntity, bool>> predicate,
            TQuery query) where TQuery : PagedQueryBase
            => await Pagination.PaginateAsync(_objectSet.Where(predicate), query);


        public async Task<PagedResult<TEntity>> BrowseAsync<TQuery>(TQuery query,
            params Expression<Func<TEntity, object>>[] includes) where TQuery : PagedQueryBase
        {
            IQueryable<TEntity> objset = _objectSet.AsQueryable<TEntity>();

            // Aggregate chains each include onto the previous query, so includes a and b give
            // objset.Include(a).Include(b); an empty array leaves the query unchanged.
            if (includes != null)
                objset =
                    includes.Aggregate(objset,
                        (current, include) => current.Include(include));
            

            return await Pagination.PaginateAsync(objset, query);
        }

        public async Task<TEntity> AddAsync(TEntity entity)
        {
            // AddAsync only marks the entity Added; the insert happens in SaveChangesAsync, which
            // also writes store-generated keys back onto the returned entity.
            await _objectSet.AddAsync(entity);
            await _context.SaveChangesAsync();
            return entity;
        }

        public async Task<IEnumerable<SqlParameter>> ExecuteAsyncOutput(string? name,
            List<InputParameter>? input, List<OutputParameter>? output)
        {
            // The procedure name is passed through QuoteProcedureName before it enters the
            // command; parameter names are placed in the text as they are.
            string command = $"exec {SqlRepository<DbContext, TEntity>.QuoteProcedureName(name)} ";
            List<SqlParameter> sqlParameters = new List<SqlParameter>();
            if (input != null)
                for (int i = 0; i < input.Count; i++)
                {
                    if (i != 0)
                    {
                        command += ",";
                    }

                    // The placeholder and the SqlParameter name come from the same ParameterName,
                    // so they always match, and values travel as parameters rather than in the
                    // command text.
                    command += $"@{input[i].ParameterName}";
                    SqlParameter param = new SqlParameter($"@{input[i].ParameterName}",
                        input[i].ParameterValue);
                    sqlParameters.Add(param);
                }

            if (output != null)
                for (int i = 0; i < output.Count; i++)
                {
                    // The first output gets a leading comma only after an input. For example,
                    // inputs A, B and output C give "exec proc @A,@B, @C OUT ", and output C alone
                    // gives "exec proc  @C OUT ".
                    if (i != 0 || input?.Count > 0)
                    {
                        command += ",";
                    }

                    command += $" @{output[i].ParameterName} OUT ";
                    SqlParameter param = new SqlParameter($"@{output[i].ParameterName}",
                        output[i].ParamType);
                    param.Direction = System.Data.ParameterDirection.Output;
                    param.IsNullable = true;
                    // Size is set only when ParamSize has a value; otherwise the provider default
                    // applies.
                    if (output[i].ParamSize != null)
                    {
                        param.Size = (int)output[i].ParamSize!;
                    }

                    param.SourceColumn = $"@{output[i].ParameterName}";
                    sqlParameters.Add(param);
                }

            // After execution SqlClient writes returned values into each output parameter's Value,
            // which is why these same objects are returned.
            await _context.Database.ExecuteSqlRawAsync(sql: command, parameters: sqlParameters);

            // Drops the inputs; outputs come back in the order of the output list.
            return sqlParameters.Where(p => p.Direction == System.Data.ParameterDirection.Output).ToList();
        }

        public async Task<IEnumerable<TEntity>> ExecuteAsync(string? name,
            List<InputParameter>? parameters)
        {
            string command = $"exec {SqlRepository<DbContext, TEntity>.QuoteProcedureName(name)} ";
            List<SqlParameter> sqlParameters = new List<SqlParameter>();
            if (parameters != null)
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (i != 0)
                    {
                        command += ",";
                    }

                    command += $"@{parameters[i].ParameterName}";

                    SqlParameter param = new SqlParameter($"@{parameters[i].ParameterName}",
                        parameters[i].ParameterValue);
                    sqlParameters.Add(param);
                }

            try
            {
                // Errors from the server surface while ToListAsync runs, inside this try.
                return await _objectSet
                    .FromSqlRaw(command,
                        sqlParameters.ToArray()).ToListAsync();
            }
            catch (Exception ex)
            {
                // Dictionary.Add throws on a repeated key, so a parameter named "command" or two
                // parameters sharing a name raise an exception here that escapes the catch.
                Dictionary<string, Label> labels = new();
                labels.Add("command", command);

                if (parameters != null)
                    foreach (var parameter in parameters)
                    {
                        labels.Add(parameter.ParameterName, $"{parameter.ParameterValue}");
                    }
                
                Agent.Tracer.CaptureException(ex, culprit: command, isHandled: true, labels: labels);
                // A failed call returns the same empty list as a procedure that found no rows.
                return new List<TEntity>();
            }
        }

        public async Task<PagedResult<TEntity>> ExecuteAsync<TQuery>(TQuery query, string? name,
            List<InputParameter>? parameters)
            where TQuery : PagedQueryBase
        {
            string command = $"exec {SqlRepository<DbContext, TEntity>.QuoteProcedureName(name)} ";
            List<SqlParameter> sqlParameters = new List<SqlParameter>();
            if (parameters != null)
                for (int i = 0; i < parameters.Count; i++)
                {
                    if (i != 0)
                    {
                        command += ",";
                    }

                    command += $"@{parameters[i].ParameterName}";

                    SqlParameter param = new SqlParameter($"@{parameters[i].ParameterName}",
                        parameters[i].ParameterValue);
                    sqlParameters.Add(param);
                }

            try
            {
                // The raw procedure query is handed to PaginateAsync, so the call runs there and
                // its errors reach the catch below.
                return await
                    Pagination
                        .PaginateAsync(_objectSet
                            .FromSqlRaw(command,
                                sqlParameters.ToArray()), query);
            }
            catch (Exception ex)
            {
                Dictionary<string, Label> labels = new();
                labels.Add("command", command);

                if (parameters != null)
                    foreach (var parameter in parameters)
                    {
                        labels.Add(parameter.ParameterName, $"{parameter.ParameterValue}");
                    }
                
                Agent.Tracer.CaptureException(ex, culprit: command, isHandled: true, labels: labels);
                // The empty page keeps the requested Page and Results and sets the two remaining
                // counts to 0.
                return PagedResult<TEntity>.Create(new List<TEntity>(), query.Page, query.Results, 0,
                    0);
            }
        }

        public async Task UpdateAsync(TEntity entity, object id)
        {
            var item = await _objectSet.FindAsync(id);
            if (item != null)
            {
                // SetValues copies entity's scalar property values onto the tracked row, and
                // SaveChangesAsync then updates only properties whose values changed; when no row
                // has id, nothing happens and no error is raised.
                _context.Entry(item).CurrentValues.SetValues(entity);
                await _context.SaveChangesAsync();
            }
        }

        public async Task DeleteAsync(object id)
        {
            var item = await _objectSet.FindAsync(id);
            if (item != null)
            {
                // As in UpdateAsync, a missing id leaves the method without error; otherwise the
                // row is deleted on save.
                _objectSet.Remove(item);
                await _context.SaveChangesAsync();
            }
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
            if (_disposed)
            {
                return;
            }

            if (disposing)
            {
                // The connection is closed and the context disposed only on the first explicit
                // dispose; later calls return at the _disposed check.
                _context.Database.CloseConnection();
                _context.Dispose();
            }

            _disposed = true;
        }
    }
}

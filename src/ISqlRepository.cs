/*
 * Declares an asynchronous data-access contract for one entity class: lookups by key or predicate,
 * paged browsing, add, update and delete, existence checks, and named executions that take input
 * and output parameter lists.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using CalteRel.Common.Types;

namespace CalteRel.Common.SqlServer;

/// <summary>
/// TContext is only constrained to be a reference type, and no member here uses it.
/// </summary>
public interface ISqlRepository<TContext, TEntity>
    where TContext : class
    where TEntity : class
{
    Task<TEntity> GetAsync(object id);

    Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate);

    Task<IEnumerable<TEntity>> FindAsync(
        Expression<Func<TEntity, bool>> predicate);

    Task<PagedResult<TEntity>> BrowseAsync<TQuery>(
        TQuery query,
        params Expression<Func<TEntity, object>>[] includes)
            where TQuery : PagedQueryBase;

    Task<PagedResult<TEntity>> BrowseAsync<TQuery>(
        Expression<Func<TEntity, bool>> predicate, TQuery query)
            where TQuery : PagedQueryBase;

    Task<TEntity> AddAsync(TEntity entity);

    Task UpdateAsync(TEntity entity, object id);

    Task DeleteAsync(object id);

    Task<bool> ExistsAsync(
        Expression<Func<TEntity, bool>> predicate);

    Task<IEnumerable<TEntity>> ExecuteAsync(string name, List<InputParameter> inputParameters);

    /// <summary>
    /// Returns Microsoft.Data.SqlClient parameter objects rather than entities.
    /// </summary>
    Task<IEnumerable<Microsoft.Data.SqlClient.SqlParameter>> ExecuteAsyncOutput(string name, List<InputParameter> inputParameters, List<OutputParameter> outputParameters);

    Task<PagedResult<TEntity>> ExecuteAsync<TQuery>(TQuery query, string name, List<InputParameter> inputParameters)
            where TQuery : PagedQueryBase;
}

/// <summary>
/// Fixes the context type to DbContext, so callers name only the entity type.
/// </summary>
public interface ISqlRepository<TEntity> : ISqlRepository<DbContext, TEntity>
    where TEntity : class
{
}

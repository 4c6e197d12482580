using Microsoft.EntityFrameworkCore;
using CalteRel.Common.Types;

namespace CalteRel.Common;

public static class Pagination
{
    public static async Task<PagedResult<T>> PaginateAsync<T>(IQueryable<T> collection, PagedQueryBase query)
    {
        var page = query.Page < 1 ? 1 : query.Page;
        var results = query.Results < 1 ? 10 : query.Results;

        // EF Core composes no Count, Skip or Take over "exec", so the rows are read once and paged here.
        var rows = await collection.ToListAsync();
        var totalPages = (rows.Count + results - 1) / results;

        return PagedResult<T>.Create(rows.Skip((page - 1) * results).Take(results).ToList(), page, results,
            totalPages, rows.Count);
    }
}

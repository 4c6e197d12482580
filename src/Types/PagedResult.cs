/*
 * Holds one page of items together with its page number, page size, page count and total row
 * count, all read-only.
 */
namespace CalteRel.Common.Types;

public class PagedResult<T>
{
    public IEnumerable<T> Items { get; }

    public int CurrentPage { get; }

    public int ResultsPerPage { get; }

    public int TotalPages { get; }

    public long TotalResults { get; }

    private PagedResult(IEnumerable<T> items, int currentPage, int resultsPerPage, int totalPages,
        long totalResults)
    {
        Items = items;
        CurrentPage = currentPage;
        ResultsPerPage = resultsPerPage;
        TotalPages = totalPages;
        TotalResults = totalResults;
    }

    /// <summary>
    /// Values are stored as passed: Pagination passes clamped numbers, and failed procedure calls
    /// pass the raw query values and zeros.
    /// </summary>
    public static PagedResult<T> Create(IEnumerable<T> items, int currentPage, int resultsPerPage,
        int totalPages, long totalResults)
        => new(items, currentPage, resultsPerPage, totalPages, totalResults);
}

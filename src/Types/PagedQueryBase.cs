namespace CalteRel.Common.Types;

public class PagedQueryBase
{
    // Page counts from 1; Results is the page size.
    public int Page { get; set; }

    public int Results { get; set; }
}

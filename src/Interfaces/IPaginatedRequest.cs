/*
 * Adds a page size and an optional page number to sorting.
 */
namespace Aldavo.Labs.Abstractions.Repository.Interfaces;

public interface IPaginatedRequest : ISortableRequest
{
    public int PageSize { get; set; }

    public int? Page { get; set; }
}

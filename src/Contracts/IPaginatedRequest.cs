/*
 * Adds a page size and an optional page to sorting; when IsPaginated is true, Page is non-null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Aldavo.Labs.Abstractions.Repository.Contracts;

public interface IPaginatedRequest : ISortableRequest
{
    int PageSize { get; set; }
    int? Page { get; set; }

    [MemberNotNullWhen(true, nameof(Page))]
    bool IsPaginated { [MemberNotNullWhen(true, nameof(Page))] get; }
}

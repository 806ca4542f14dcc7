using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Linq.Expressions;
using Aldavo.Labs.Abstractions.Repository.Contracts;
using Aldavo.Labs.Abstractions.Repository.Models;
using Aldavo.Labs.Abstractions.Repository.Requests;
using System.Linq.Dynamic.Core;

namespace Aldavo.Labs.Abstractions.Repository.Extensions;

/// <summary>
/// <para>Define approved extensions for <i>IQueryable</i></para>
/// <para>List of implemented extension methods can be found below:</para>
/// <list type="bullet">
///   <item><term><see cref="Paginate{TEntity}"/></term><description>Configure the query to enable pagination</description></item>
/// </list>
/// </summary>
public static class QueryableExtensions
{
    /// <summary>
    /// Extension method used to enable pagination of queries based on the given PaginationRequest.
    /// Use this extension method whenever a PaginationRequest is passed as search filters to dbContext.
    ///
    /// Each database provider will handle execution of complex queries in a slightly different way.
    /// Also, several provider will not accept correct SQL, because of Linq limitations while converting lambda expression to SQL.
    /// </summary>
    /// <typeparam name="TEntity">The type of the entity to interact with</typeparam>
    /// <param name="queryable">The initial <see cref="IQueryable{TEntity}"/> instance</param>
    /// <param name="request">An instance of paginated request used to configure pagination</param>
    /// <returns>Returns a new <see cref="IQueryable{TEntity}"/> based on current pagination request</returns>
    public static IQueryable<TEntity> Paginate<TEntity>(this IQueryable<TEntity> queryable, IPaginatedRequest request)
    {
        // Sorting is applied first so Skip/Take operate on a stable order; paging an unordered
        // query can return overlapping pages.
        queryable = queryable.SmartSort(request);
        
        // If not pagination has been requested...
        if (!request.IsPaginated) return queryable;
        
        // Page is 1-based: page 3 with PageSize 25 skips 50 rows and takes 25. Page and PageSize
        // are not range-checked here.
        return queryable
            .Skip((request.Page!.Value - 1) * request.PageSize)
            .Take(request.PageSize);
    }

    public static IQueryable<TEntity> SmartSort<TEntity>(this IQueryable<TEntity> queryable, ISortableRequest request)
    {
        // A null OrderBy is treated as empty, which leaves the query unsorted.
        var properties = SmartProperty.ForPropertiesOf<TEntity>(request.OrderBy ?? string.Empty);

        // Fields become one comma-joined dynamic expression, e.g. "code,-name" gives "np(Code),
        // np(Name) desc", so the first field is primary. The parser must accept np() as well as
        // plain properties.
        return properties.Any()
            ? queryable.OrderBy(new ParsingConfig { RestrictOrderByToPropertyOrField = false }, string.Join(", ", properties.Select(sp => sp.SortingString)))
            : queryable;
    }
}

using Microsoft.AspNetCore.Mvc;
using Aldavo.Labs.Abstractions.Repository.Interfaces;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Aldavo.Labs.Abstractions.Repository.Models;

/// <summary>
///     Define a sortable and pagination aware request that could be used as
///     the base request of your pagination API
/// </summary>
public class PaginatedRequest : SortableRequest, IPaginatedRequest
{
    /// <summary>
    ///     Define the default page size if the client omit to define it
    /// </summary>
    public const int DefaultPageSize = 25;

    /// <summary>
    ///     Define a pagination request<br />
    ///     <br />
    ///     To enable pagination, you <b>must</b> set the <see cref="Page"/> parameter.
    /// </summary>
    /// <remarks>
    ///     The <see cref="Page"/> attribute this won't be injected by the pagination extension on IQueryable(T) so it must
    ///     be written in the controllers.
    /// </remarks>

    [FromQuery]
    [Range(1, int.MaxValue)]
    [Description("Ask a specific page.<br /><b>N.B.</b> This parameter is <b>mandatory</b> to enable pagination. If omitted, pagination won't work.")]
    public int? Page { get; set; }

    /// <summary>
    ///     Define the page size.
    /// </summary>
    [FromQuery]
    [Range(1, int.MaxValue)]
    [Description("Define the page size. Eg. setting to 5 will return an array up to 5 elements.")]
    public int PageSize { get; set; } = DefaultPageSize;
}

using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc;
using Aldavo.Labs.Abstractions.Repository.Contracts;

namespace Aldavo.Labs.Abstractions.Repository.Requests;

/// <summary>
/// Define the request structure used to extend sortable pagination
/// </summary>
public class PaginatedRequest : SortableRequest, IPaginatedRequest
{
    /// <summary>
    /// Define the default page size.
    /// By default, PaginatedRequest uses this value as PageSize.
    /// </summary>
    public const int DefaultPageSize = 25;
    
    /// <summary>
    /// Define the minimum value allowed as Page Size
    /// </summary>
    public const int MinimumPageSize = 1;
    
    /// <summary>
    /// Define the max value allowed as Page Size
    /// </summary>
    public const int MaximumPageSize = 1000;
    
    /// <summary>
    /// Define the page requested
    /// </summary>
    [FromQuery]
    [Range(1, int.MaxValue)]
    [Description("Ask a specific page.<br /><b>N.B.</b> This parameter is <b>mandatory</b> to enable pagination. If omitted, pagination won't work.")]
    public int? Page { get; set; }
    
    /// <summary>
    /// Identify if the request is paginated or not
    /// </summary>
    public bool IsPaginated => Page.HasValue;
    
    /// <summary>
    /// Define the page size
    /// </summary>
    [FromQuery]
    [Range(1, MaximumPageSize)]
    [Description("Define the page size. Eg. setting to 5 will return an array up to 5 elements.")]
    public int PageSize { get; set; } = DefaultPageSize;
}

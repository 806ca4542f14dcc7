using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Aldavo.Labs.Abstractions.Repository.Contracts;

namespace Aldavo.Labs.Abstractions.Repository.Requests;

/// <summary>
/// Define the request structure used to enable sorting while querying database
/// </summary>
public class SortableRequest : ISortableRequest
{
    /// <summary>
    /// Define the field name which should be used as sorting value and its direction:
    /// To define field name, nested field and multiple values could be used:
    ///   - To sort only by "name" ascending order, use "name"
    ///   - To sort by "name" descending order, use "-name"
    ///   - To first sort by "code" ascending and then by "name" descending, use "code,-name"
    ///   - To sort by nested field "city.code" ascending order, use "city.code"
    /// </summary>
    [FromQuery]
    [Description("Change the default order of array elements.<br />To ask for descending order, prefix field with <code>-</code> <i>(minus)</i> char.<br />Multiple fields could be defined, using <code>,</code> <i>(comma)</i> separator.<br />Nested fields could be defined using <i>dot-notation</i>, for example <code>object.nestedField</code>")]
    public string? OrderBy { get; set; }
}

/*
 * Binds OrderBy from the query string of an ASP.NET Core request, with the Description text
 * documenting its syntax for API clients.
 */
using Microsoft.AspNetCore.Mvc;
using Aldavo.Labs.Abstractions.Repository.Interfaces;
using System.ComponentModel;

namespace Aldavo.Labs.Abstractions.Repository.Models;

public class SortableRequest : ISortableRequest
{
    /// <summary>
    /// Per that syntax, -name,owner.city asks for descending name plus ascending nested owner.city.
    /// </summary>
    [FromQuery]
    [Description("Change the default order of array elements.<br />" +
                 "To ask for descending order, prefix field with <code>-</code> <i>(minus)</i> char.<br />" +
                 "Multiple fields could be defined, using <code>,</code> <i>(comma)</i> separator.<br />" +
                 "Nested fields could be defined using <i>dot-notation</i>, for example <code>object.nestedField</code>")]
    public string? OrderBy { get; set; }
}

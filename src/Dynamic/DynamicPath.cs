using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Enums;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Extensions;

namespace Aldavo.Labs.Abstractions.Repository.Dynamic;

public class DynamicPath : DynamicValue
{
    public DynamicPath(string source) : base(source) { }

    /// <summary>
    /// Define the sorting direction: Ascending (Default) | Descending
    /// </summary>
    public DynamicSorting SortDirection => StartingModifier switch
    {
        DynamicConstants.Modifiers.DescendingSorting => DynamicSorting.Descending,
        _ => DynamicSorting.Ascending
    };
    
    /// <summary>
    /// Define the 3-tier paths: rootProperty.subProperty.nestedProperty
    /// </summary>
    public IEnumerable<string> PathThree => ToString()
        .Split(DynamicConstants.Separators.PropertiesPath, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    
    /// <summary>
    /// Define the root property requested, parsing the provided path
    /// </summary>
    public string Root => PathThree.First();

    /// <summary>
    /// Define the remaining nested property part parsing the provided path
    /// </summary>
    public IEnumerable<string> Nested => PathThree.Skip(1);

    /// <summary>
    /// Builds e =&gt; (object)e.Root.Nested... for use as a sort or grouping key.
    /// </summary>
    public Expression<Func<T, object>> GetPropertyGetter<T>()
    {
        var parameter = Expression.Parameter(typeof(T), "e");
        var property = parameter.GetNestedProperty(Root, Nested.ToArray());
        
        // Convert the value expression type to object to use [e] as method argument
        var conversion = Expression.Convert(property, typeof(object));
        
        // The object conversion boxes value-type properties, which lets one getter type serve
        // every property type.
        return Expression.Lambda<Func<T, object>>(conversion, parameter);
    }
}

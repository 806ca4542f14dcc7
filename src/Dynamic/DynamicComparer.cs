/*
 * Turns a dotted property path and one or more filter values into a LINQ predicate over T.
 * Construction resolves the root property of T. When the path has more segments, it also builds a
 * nested DynamicComparer for the root property's type on the remaining segments, so the chain is
 * resolved level by level up front. GetPredicate later builds the member access from the full path
 * and joins one filter per value with OrElse or AndAlso.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.Primitives;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Enums;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Exceptions;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Extensions;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Helpers;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Models;

namespace Aldavo.Labs.Abstractions.Repository.Dynamic;

public class DynamicComparer<T> : IDynamicComparer where T : class
{
    private readonly DynamicPath _path;
    private readonly IEnumerable<DynamicValue> _values;
    private readonly IDynamicComparer? _childProperty;
    private readonly PropertyInfo _propertyInfo;

    public DynamicComparer(string path, string value) : this(new DynamicPath(path), new DynamicValue(value)) { }

    public DynamicComparer(KeyValuePair<string, StringValues> pair) : this(pair.Key, pair.Value) { }
    
    /// <summary>
    /// Null or empty entries are dropped, so a key sent with only empty values ends up with no
    /// values at all.
    /// </summary>
    public DynamicComparer(string path, StringValues values) : this(new DynamicPath(path), values
        .Where(v => !string.IsNullOrEmpty(v))
        .Select(v => new DynamicValue(v!))) { }

    public DynamicComparer(DynamicPath path, DynamicValue value) : this(path, new[] { value }) { }
    
    public DynamicComparer(DynamicPath path, IEnumerable<DynamicValue> values)
    {
        _path = path;
        _values = values;

        var (matchingProperty, matchingChild) = GetPropertyInfo();
        _propertyInfo = matchingProperty;
        _childProperty = matchingChild;
    }

    /// <summary>
    /// Returns the property at the end of the path: the deepest child's, or this level's when the
    /// path has no nested segments.
    /// </summary>
    public PropertyInfo TargetProperty => _childProperty?.TargetProperty ?? _propertyInfo;

    public Expression<Func<T, bool>> GetPredicate()
    {
        // Create an expression tree that represents the expression 'e.[property] == [arg]'.
        // This expression represents a lambda expression like '... => e.[property] == [arg]'
        var parameter = Expression.Parameter(typeof(T), "e");
        var property = parameter.GetNestedProperty(_path.Root, _path.Nested.ToArray());
        
        // Extract current filter and modifier - if any - for current property
        // Convert filter value to proper type
        var value = _values.First();
        var otherValues = _values.Skip(1);

        var expression = value.CreateFiler(property);
        // Left fold with no precedence: values a, b (Or), c (And) give ((a || b) && c). Any
        // operator other than Or joins with AndAlso.
        expression = otherValues.Aggregate(expression, (current, other) => other.Operator is DynamicOperator.Or
            ? Expression.OrElse(current, other.CreateFiler(property))
            : Expression.AndAlso(current, other.CreateFiler(property)));

        return Expression.Lambda<Func<T, bool>>(expression, parameter);
    }

    private (PropertyInfo matchingProperty, IDynamicComparer? matchingChild) GetPropertyInfo()
    {
        var matchingProperty = DynamicPropertyCache<T>.GetMatchingProperty(_path.Root);
        if (!_path.Nested.Any()) return (matchingProperty, null);
        
        // Closes the generic type over the property's type, so 'city.code' on T becomes a
        // DynamicComparer for the type of T's city property with path 'code'.
        var comparerType = typeof(DynamicComparer<>).MakeGenericType(matchingProperty.PropertyType);
        var nestedPath = new DynamicPath(string.Join(DynamicConstants.Separators.PropertiesPath, _path.Nested));

        try
        {
            var instance = Activator.CreateInstance(comparerType, nestedPath, _values);
            return instance is IDynamicComparer nestedComparer
                ? (matchingProperty, nestedComparer)
                : throw new Exception($"Could not created nested DynamicProperty for '{nestedPath}'");
        }
        catch (TargetInvocationException ex)
        {
            // Activator wraps constructor exceptions in TargetInvocationException, so the inner
            // one is rethrown to show callers the nested level's own exception.
            throw ex.InnerException ?? ex;
        }
    }
}

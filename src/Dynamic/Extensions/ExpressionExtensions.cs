/*
 * Builds the expression-tree pieces that dynamic filters need: nested member access, conversion to
 * string, an int view of enum members, a contains test chosen by member type and a tolerant
 * equality. The public IQueryable entry points hand a request to DynamicExpression. DynamicValue
 * composes these helpers, and none of them keeps state.
 */
using System.Collections;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;

namespace Aldavo.Labs.Abstractions.Repository.Dynamic.Extensions;

internal static class ExpressionExtensions
{
    /// <summary>
    /// Chains member access from left to right, e.g. (x, "Customer", "Address", "City") yields
    /// x.Customer.Address.City.
    /// </summary>
    internal static MemberExpression GetNestedProperty(this Expression param, string property, params string[] properties)
    {
        var toReturn = Expression.Property(param, property);
        return properties.Aggregate(toReturn, Expression.Property);
    }

    internal static Expression ToStringConstant(this Expression constant)
    {
        return constant.Type == DynamicConstants.Types.String
            ? constant
            : Expression.Call(constant, DynamicConstants.Methods.ToStringMethod);
    }

    /// <summary>
    /// Enums are compared as Int32; any other non-numeric type, such as string or DateTime, throws.
    /// </summary>
    internal static Expression GetNumberComparingValue(this MemberExpression prop)
    {
        if (prop.Type.IsNumericType() && !prop.Type.GetRealType().IsEnum)
            return prop;

        // We assume that the mapping Enum => Int32 is the right one to do

        if (prop.Type.GetRealType().IsEnum)
            return Expression.Convert(prop, typeof(int));

        throw new InvalidOperationException($"{prop.Type} could not be used as comparing value");
    }

    /// <summary>
    /// The string case must come before the IEnumerable case, because string itself implements
    /// IEnumerable. Numeric members, enums included, are tested through their ToString text, so
    /// 1234 contains "23". Other sequences use Enumerable.Contains closed over string, which only
    /// binds when the member is a sequence of strings.
    /// </summary>
    internal static Expression GetContainsMethodCallExpression(this MemberExpression prop, ConstantExpression constant)
    {
        // String contains is trivial, and can be done by the SQL provider

        if (prop.Type.GetRealType() == DynamicConstants.Types.String)
            return Expression.Call(
                prop,
                DynamicConstants.Methods.StringContainsMethod,
                constant.ToStringConstant()
            );

        if (prop.Type.IsNumericType())
            // Cast to string is considered to be trivial
            return Expression.Call(
                prop.ToStringConstant(),
                DynamicConstants.Methods.StringContainsMethod,
                constant.ToStringConstant()
            );

        if (prop.Type.GetInterfaces().Contains(typeof(IEnumerable)))
            // Enum.Any(e => e == value)
            return Expression.Call(
                DynamicConstants.Methods.EnumerableContainsMethod,
                prop,
                constant.ToStringConstant()
            );


        throw new NotImplementedException($"{prop.Type} contains is not implemented");
    }

    /// <summary>
    /// A bool member with parseable text is compared as a bool. Everything else compares both sides
    /// as text, e.g. an int member holding 5 against "5" matches because "5" == "5".
    /// </summary>
    internal static Expression RobustEqualsTo(this MemberExpression prop, ConstantExpression constant)
    {
        if (constant.Value != null && prop.Type == typeof(bool) && bool.TryParse(constant.Value.ToString()!, out var value))
            return Expression.Equal(prop, Expression.Constant(value));
        
        return Expression.Equal(prop.ToStringConstant(), constant.ToStringConstant());
    }
}

public static class QueryableExtensions
{
    /// <summary>
    /// Wraps the raw query collection in a DynamicExpression and applies it to the query.
    /// </summary>
    public static IQueryable<T> DynamicRefine<T>(this IQueryable<T> query, IQueryCollection queryCollection) where T : class
    {
        return query.DynamicRefine(new DynamicExpression<T>(queryCollection));
    }

    public static IQueryable<T> DynamicRefine<T>(this IQueryable<T> query, DynamicExpression<T> dynamicExpression) where T : class
    {
        return dynamicExpression.RefineQuery(query);
    }
}

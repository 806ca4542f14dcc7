/*
 * Parses one raw filter value into an optional negation, an optional leading and trailing modifier
 * and the remaining text, then turns these into a LINQ expression that tests a member against that
 * text. The constructor strips the markers in a fixed order. Operator derives the comparison from
 * what was stripped. CreateFiler joins the operator with a constant that
 * GetConstantExpressionForProp parses to the member's type. Equality and hashing use the raw text,
 * while ToString returns the stripped text that the constant is built from.
 */
using System.Linq.Expressions;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Enums;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Extensions;

namespace Aldavo.Labs.Abstractions.Repository.Dynamic;

public class DynamicValue : IEquatable<DynamicValue>
{
    /// <summary>
    /// Raw value including all markers; equality and hashing are based on it.
    /// </summary>
    private readonly string _source;
    /// <summary>
    /// Value with negation and modifiers removed; ToString returns it and the filter constant is
    /// parsed from it.
    /// </summary>
    private readonly string _purgedSource;
    
    protected readonly bool HasNegation;
    protected readonly string? StartingModifier;
    protected readonly string? EndingModifier;

    /// <summary>
    /// Order matters here: "!" is stripped first, so it must come before any other marker, and
    /// "^!abc" keeps "!abc" as its text. For "!^abc$", negation is set, "^" and "$" are removed and
    /// the text is "abc". Only one leading and one trailing character are stripped, so "--x" keeps
    /// "-x".
    /// </summary>
    public DynamicValue(string source)
    {
        this._source = source;
        this._purgedSource = source;
        
        if (this._purgedSource.StartsWith(DynamicConstants.Modifiers.Negation))
        {
            this.HasNegation = true;
            this._purgedSource = this._purgedSource[DynamicConstants.Modifiers.Negation.Length..];
        }

        if (DynamicConstants.Modifiers.HasStartingModifier(this._purgedSource, out this.StartingModifier))
            this._purgedSource = this._purgedSource[this.StartingModifier.Length..];
        
        if (DynamicConstants.Modifiers.HasEndingModifier(this._purgedSource, out this.EndingModifier))
            this._purgedSource = this._purgedSource[..^this.EndingModifier.Length];
    }

    /// <summary>
    /// The "*" test runs on the stripped text before the modifier checks, so "*", "!*" and "^*$"
    /// yield IsNotEmpty, IsEmpty and IsNotEmpty. "^" together with "$" means Contains, and either
    /// one alone means StartsWith or EndsWith. A leading "-" matches no case and falls through to
    /// Equals, like a value with no marker. "!" turns each result into its negated counterpart.
    /// </summary>
    public DynamicOperator Operator
    {
        get
        {
            if (this._purgedSource == DynamicConstants.Modifiers.IsNotEmpty)
                return this.HasNegation ? DynamicOperator.IsEmpty : DynamicOperator.IsNotEmpty;
        
            if (this.StartingModifier == DynamicConstants.Modifiers.StartsWith && this.EndingModifier == DynamicConstants.Modifiers.EndsWith)
                return this.HasNegation ? DynamicOperator.NotContains : DynamicOperator.Contains;
            if (this.StartingModifier == DynamicConstants.Modifiers.StartsWith)
                return this.HasNegation ? DynamicOperator.NotStartsWith : DynamicOperator.StartsWith;
            if (this.EndingModifier == DynamicConstants.Modifiers.EndsWith)
                return this.HasNegation ? DynamicOperator.NotEndsWith : DynamicOperator.EndsWith;

            return this.StartingModifier switch
            {
                DynamicConstants.Modifiers.LessThan => this.HasNegation ? DynamicOperator.NotLessThan : DynamicOperator.LessThan,
                DynamicConstants.Modifiers.GreaterThan => this.HasNegation ? DynamicOperator.NotGreaterThan : DynamicOperator.GreaterThan,
                _ => this.HasNegation ? DynamicOperator.NotEquals : DynamicOperator.Equals
            };
        }
    }

    /// <summary>
    /// The empty tests need no constant: strings use string.IsNullOrEmpty, other members compare
    /// their boxed value with null, and IsNotEmpty wraps the result in Not. Every other operator
    /// parses the stripped text first, so a value that does not fit the member type throws before
    /// any expression is built.
    /// </summary>
    public Expression CreateFiler(MemberExpression prop)
    {
        if (this.Operator is DynamicOperator.IsEmpty or DynamicOperator.IsNotEmpty)
        {
            Expression expr = prop.Type == DynamicConstants.Types.String
                ? Expression.Call(DynamicConstants.Methods.IsNullOrEmptyMethod, ExpressionExtensions.ToStringConstant(prop))
                : Expression.Equal(Expression.Convert(prop, typeof(object)), Expression.Constant(null));

            return this.Operator is DynamicOperator.IsNotEmpty ? Expression.Not(expr) : expr;
        }
        
        var constant = this.GetConstantExpressionForProp(prop);
        // On the Equals paths, enum members are converted to int to match the int constant
        // produced for enums. Greater-than and less-than comparisons go through
        // GetNumberComparingValue, which throws for members that are neither numeric nor enum.
        // StartsWith and EndsWith call string methods directly on the member, so they need a
        // string member. The negated forms wrap the positive form in Not, e.g. "!>5" on an int
        // becomes !(x > 5).
        return this.Operator switch
        {
            DynamicOperator.Equals =>
                Expression.Equal(prop.Type.GetRealType().IsEnum ? prop.GetNumberComparingValue() : prop, constant),
            DynamicOperator.NotEquals =>
                Expression.Not(Expression.Equal(prop.Type.GetRealType().IsEnum ? prop.GetNumberComparingValue() : prop, constant)),

            DynamicOperator.GreaterThan =>
                Expression.GreaterThan(prop.GetNumberComparingValue(), constant),
            DynamicOperator.NotGreaterThan =>
                Expression.Not(Expression.GreaterThan(prop.GetNumberComparingValue(), constant)),

            DynamicOperator.LessThan =>
                Expression.LessThan(prop.GetNumberComparingValue(), constant),
            DynamicOperator.NotLessThan =>
                Expression.Not(Expression.LessThan(prop.GetNumberComparingValue(), constant)),

            DynamicOperator.Contains =>
                ExpressionExtensions.GetContainsMethodCallExpression(prop, constant),
            DynamicOperator.NotContains =>
                Expression.Not(ExpressionExtensions.GetContainsMethodCallExpression(prop, constant)),

            DynamicOperator.StartsWith =>
                Expression.Call(prop, DynamicConstants.Methods.StartsWithMethod, constant),
            DynamicOperator.NotStartsWith =>
                Expression.Not(Expression.Call(prop, DynamicConstants.Methods.StartsWithMethod, constant)),

            DynamicOperator.EndsWith =>
                Expression.Call(prop, DynamicConstants.Methods.EndsWithMethod, constant),
            DynamicOperator.NotEndsWith =>
                Expression.Not(Expression.Call(prop, DynamicConstants.Methods.EndsWithMethod, constant)),

            _ => throw new ArgumentOutOfRangeException()
        };
    }

    /// <summary>
    /// Picks the constant by member type, checking in this order: numbers, enums (enum types count
    /// as numeric through their underlying type code), dates, bool, and finally the text as a
    /// string. Numeric and date constants are typed as the member's declared type, nullable
    /// included, so they match the member operand.
    /// </summary>
    private ConstantExpression GetConstantExpressionForProp(Expression prop)
    {
        if (prop.Type.IsNumericType() && !prop.Type.GetRealType().IsEnum)
        {
            // Only integer text is accepted, even for decimal or double members: "42" on a
            // decimal? member becomes the constant 42m of type decimal?, while "1.5" throws.
            if (!int.TryParse(this.ToString(), out var n))
                throw new InvalidCastException($"Value {this} could not be parsed to a valid integer value");
            return Expression.Constant(Convert.ChangeType(n, prop.Type.GetRealType()), prop.Type);
        }
        
        if (prop.Type.IsNumericType() && prop.Type.GetRealType().IsEnum)
        {
            // Parsing ignores case and accepts member names, and the error message lists the valid
            // names. The GetHashCode result of the parsed value is stored as an int constant, to
            // pair with the member converted to int.
            if (!Enum.TryParse(prop.Type.GetRealType(), this.ToString(), true, out var enumValue) || enumValue == null)
                throw new InvalidCastException($"Value {this} could not be parsed to a valid enumerator value: " +
                                               $"possible values are {string.Join(", ", Enum.GetNames(prop.Type.GetRealType()))}");
            return Expression.Constant(enumValue.GetHashCode(), typeof(int));
        }
        
        if (prop.Type.IsDateTimeType())
        {
            if (!DateTime.TryParse(this.ToString(), out var dateTime))
                throw new InvalidCastException($"Value {this} could not be parsed to a valid DateTime value");

            // Rejects dates outside the limits of SqlDateTime.
            if (dateTime < System.Data.SqlTypes.SqlDateTime.MinValue.Value)
                throw new InvalidOperationException($"Value {this} is lower of the minimum acceptable DateTime {System.Data.SqlTypes.SqlDateTime.MinValue.Value}");
            if (dateTime > System.Data.SqlTypes.SqlDateTime.MaxValue.Value)
                throw new InvalidOperationException($"Value {this} is higher of the maximum acceptable DateTime {System.Data.SqlTypes.SqlDateTime.MaxValue.Value}");
            
            return Expression.Constant(dateTime, prop.Type);
        }
        
        if (prop.Type == typeof(bool))
        {
            if (!bool.TryParse(this.ToString(), out var booleanValue))
                throw new InvalidOperationException($"Value {this} could not be parsed into a valid Boolean");
            
            return Expression.Constant(booleanValue, typeof(bool));
        }
        
        // Any other member type, string included, gets the stripped text unchanged.
        return Expression.Constant(this.ToString(), typeof(string));
    }

    #region Equality

    /// <summary>
    /// Hashing and equality use the raw source, so "!abc" and "abc" are unequal even though both
    /// return "abc" from ToString.
    /// </summary>
    public override int GetHashCode()
    {
        return this._source.GetHashCode();
    }
    public override string ToString()
    {
        return this._purgedSource;
    }
    
    public override bool Equals(object? obj)
    {
        return obj is DynamicValue val && this.Equals(val);
    }
    public bool Equals(DynamicValue? other)
    {
        if (other is null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        
        return this._source == other._source;
    }

    /// <summary>
    /// The static object.Equals handles a null on either side before it calls the virtual Equals.
    /// </summary>
    public static bool operator ==(DynamicValue? left, DynamicValue? right)
    {
        return Equals(left, right);
    }
    public static bool operator !=(DynamicValue? left, DynamicValue? right)
    {
        return !Equals(left, right);
    }
    #endregion
}

/*
 * Holds the shared vocabulary for parsing dynamic query values: the one-character markers that
 * prefix or suffix a value, the reserved query keys, the path separators, and reflected string and
 * LINQ methods used to build expression trees. DynamicValue uses the modifier helpers to strip one
 * leading and one trailing marker from a raw value. The cached MethodInfo fields are resolved
 * once, when their nested class is first used, so later expression building does not repeat the
 * reflection lookups.
 */
namespace Aldavo.Labs.Abstractions.Repository.Dynamic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

// ReSharper disable once InconsistentNaming
internal static class DynamicConstants
{
    internal static class Modifiers
    {
        internal const string DescendingSorting = "-";
        internal const string Negation          = "!";
        internal const string GreaterThan       = ">";
        internal const string LessThan          = "<";
        internal const string StartsWith        = "^";
        internal const string EndsWith          = "$";
        internal const string IsNotEmpty        = "*";

        /// <summary>
        /// Recognises only "-", "&gt;", "&lt;" and "^" as leading markers. "!" and "*" are not
        /// matched here, so the caller must strip negation before calling. On a match the modifier
        /// is the first character, e.g. "^abc" gives "^". An empty source returns false.
        /// </summary>
        internal static bool HasStartingModifier(string source, [NotNullWhen(true)] out string? modifier)
        {
            modifier = null;

            if (source.StartsWith(DescendingSorting) || source.StartsWith(GreaterThan) ||
                source.StartsWith(LessThan) || source.StartsWith(StartsWith))
            {
                modifier = source[..1];
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// Only "$" counts as a trailing marker, e.g. "abc$" gives "$".
        /// </summary>
        internal static bool HasEndingModifier(string source, [NotNullWhen(true)] out string? modifier)
        {
            modifier = null;
            
            if (source.EndsWith(EndsWith))
            {
                modifier = source[^1..];
                return true;
            }
            
            return false;
        }
    }

    internal static class Types
    {
        internal static readonly Type String = typeof(string);
    }
    
    internal static class Methods
    {
        internal static readonly MethodInfo ToStringMethod =
            typeof(object).GetMethod(nameof(object.ToString))!;
        
        internal static readonly MethodInfo StringContainsMethod =
            typeof(string).GetMethod(nameof(string.Contains), new []{typeof(string)})!;
        
        internal static readonly MethodInfo StartsWithMethod =
            typeof(string).GetMethod(nameof(string.StartsWith), new []{typeof(string)})!;
        
        internal static readonly MethodInfo EndsWithMethod =
            typeof(string).GetMethod(nameof(string.EndsWith), new []{typeof(string)})!;
        
        internal static readonly MethodInfo IsNullOrEmptyMethod =
            typeof(string).GetMethod(nameof(string.IsNullOrEmpty), new []{typeof(string)})!;

        /// <summary>
        /// Picks the two-parameter Enumerable.Contains overload (value only, no comparer) and
        /// closes it over string, so it can only be applied to sequences of strings. Single throws
        /// during type initialisation if the filter matches no method or more than one.
        /// </summary>
        internal static readonly MethodInfo EnumerableContainsMethod =
            typeof(Enumerable).GetMethods()
                .Where(x => string.Equals(x.Name, nameof(Enumerable.Contains), StringComparison.OrdinalIgnoreCase))
                .Where(x => x.GetParameters().Length == 2)
                .Single()
                .MakeGenericMethod(typeof(string));
    }

    internal static class QueryKeys
    {
        internal const string OrderBy  = "_OrderBy";
        internal const string Skip     = "_Skip";
        internal const string Take     = "_Take";
        internal const string PageSize = "_PageSize";
        internal const string Page     = "_Page";
        internal const string Distinct = "_Distinct";
    }

    internal static class Separators
    {
        internal const char PropertiesPath = '.';
        internal const char Paths          = ',';
    }
}

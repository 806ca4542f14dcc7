/*
 * Parses a comma-separated sort specification into one typed property descriptor per field and
 * renders each one as a null-propagating dynamic sort term. Each descriptor resolves its first
 * dotted segment against TEntity's public properties at construction. For any remaining segments
 * it creates a child descriptor for that property's type through reflection, so a path is checked
 * level by level. Path joins the resolved names down the child chain, and a leading '-' on the
 * top-level field selects descending order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Aldavo.Labs.Abstractions.Repository.Contracts;

namespace Aldavo.Labs.Abstractions.Repository.Models
{
    internal class SmartProperty
    {
        protected static class CompareLogic
        {
            public const string Equal = nameof(Equal);
            public const string Like = nameof(Like);
            public const string StartsWith = nameof(StartsWith);
            public const string EndsWith = nameof(EndsWith);
        }

        protected static class Modifiers
        {
            public const char FieldsSeparator = ',';
            public const char StartsWith = '^';
            public const char EndsWith = '$';
            public const char DescendingSort = '-';
        }

        protected static class Sorting
        {
            public const string Ascending = nameof(Ascending);
            public const string Descending = nameof(Descending);
        }

        internal static SmartProperty<TEntity>[] ForPropertiesOf<TEntity>(string properties)
        {
            // Blank and whitespace-only fields are dropped, so "code, ,-name" yields two
            // descriptors, and their compare values are null here.
            return properties
                .Split(Modifiers.FieldsSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(s => new SmartProperty<TEntity>(s, null))
                .ToArray();
        }
    }

    internal class SmartProperty<TEntity> : SmartProperty, ISmartProperty
    {
        private readonly string? _defaultCompareValue;
        private readonly string _defaultPropertyName;
        private readonly PropertyInfo _propertyInfo;
        private ISmartProperty? _child;
        /// <summary>
        /// Matches one leading '^' or one trailing '$', which CompareValue strips, turning "^abc$"
        /// into "abc".
        /// </summary>
        private static readonly string ValueModifiersReplaceTemplate = $"(^\\{Modifiers.StartsWith})|(\\{Modifiers.EndsWith}$)";

        public SmartProperty(string propertyName, string? compareValue)
        {
            _defaultPropertyName = propertyName;
            _defaultCompareValue = compareValue;
            // Must run after both fields are set, because GetMatchingProperty reads them and also
            // assigns _child.
            _propertyInfo = GetMatchingProperty();
        }
        
        public string PropertyName => _propertyInfo.Name;

        public string Path
        {
            get
            {
                var entries = new List<string> { PropertyName };
                if (_child != null) entries.Add(_child.Path);
                return string.Join('.', entries);
            }
        }
        
        [MemberNotNullWhen(true, nameof(_defaultCompareValue))]
        public bool HasCompareValue => !string.IsNullOrEmpty(_defaultCompareValue);
        
        public string? CompareValue => HasCompareValue
            ? Regex.Replace(_defaultCompareValue, ValueModifiersReplaceTemplate, "")
            : null;

        public string SortDirection => _defaultPropertyName.StartsWith(Modifiers.DescendingSort)
            ? Sorting.Descending
            : Sorting.Ascending;

        /// <summary>
        /// Example: "-city.code" with properties City and Code gives Path "City.Code" and
        /// "np(City.Code) desc". The direction comes from the top-level name alone, since the child
        /// receives the path after the '-' is stripped.
        /// </summary>
        public string SortingString => SortDirection == Sorting.Descending ? $"np({Path}) desc" : $"np({Path})";

        private PropertyInfo GetMatchingProperty()
        {
            var propertyToMatch = _defaultPropertyName.StartsWith(Modifiers.DescendingSort)
                ? _defaultPropertyName[1..]
                : _defaultPropertyName;

            var accessTree = propertyToMatch.Split('.');
        
            var rootPropertyName = accessTree.First();
            var children = accessTree.Skip(1).ToArray();
        
            var match = typeof(TEntity)
                .GetProperties()
                .Where(p => p.GetGetMethod()?.IsVirtual is false && p.CanRead)
                .FirstOrDefault(p => p.Name.Equals(rootPropertyName, StringComparison.InvariantCultureIgnoreCase));

            if (match is null)
            {
                throw new Exception($"Invalid property named {rootPropertyName} has been requested for entity {typeof(TEntity).Name}.");
            }

            if (!children.Any()) return match;

            var nestedType = typeof(SmartProperty<>).MakeGenericType(match.PropertyType);
            var nestedPropertyPath = string.Join('.', children);

            // The child gets the same compare value and resolves deeper segments recursively
            // through its own constructor. An unknown name at a deeper level surfaces wrapped in
            // TargetInvocationException by Activator.
            var instance = Activator.CreateInstance(nestedType, nestedPropertyPath, _defaultCompareValue);
            _child = (ISmartProperty)instance!;

            return match;
        }
    }
}

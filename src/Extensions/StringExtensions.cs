/*
 * Turns a comma-separated list of property names into SmartProperty<T> objects with a null second
 * argument.
 */
using Aldavo.Labs.Abstractions.Repository.Contracts;
using Aldavo.Labs.Abstractions.Repository.Models;

namespace Aldavo.Labs.Abstractions.Repository.Extensions;

internal static class StringExtensions
{
    internal static IEnumerable<ISmartProperty> AsSmartPropertiesOf<T>(this string propertiesName)
        => propertiesName
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(static s => new SmartProperty<T>(s, null));
}

/*
 * Describes a property reference for sorting or comparison; HasCompareValue true tells nullable
 * analysis that CompareValue is non-null.
 */
using System.Diagnostics.CodeAnalysis;

namespace Aldavo.Labs.Abstractions.Repository.Interfaces;

public interface ISmartProperty
{
    public string? PropertyName { get; }

    public string? Path { get; }

    [MemberNotNullWhen(true, nameof(CompareValue))]
    public bool HasCompareValue { get; }

    public string? CompareValue { get; }

    public string? SortDirection { get; }

    public string? SortingString { get; }
}

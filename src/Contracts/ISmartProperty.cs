/*
 * Describes a property by name and path, with an optional compare value and sorting text.
 */
namespace Aldavo.Labs.Abstractions.Repository.Contracts;

public interface ISmartProperty
{
    string PropertyName { get; }
    string Path { get; }
    
    bool HasCompareValue { get; }
    string? CompareValue { get; }
    
    string SortDirection { get; }
    string SortingString { get; }
}

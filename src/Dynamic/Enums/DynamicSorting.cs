/*
 * The two directions a dynamic ordering can take, ascending or descending.
 */
namespace Aldavo.Labs.Abstractions.Repository.Dynamic.Enums;

public enum DynamicSorting
{
    Ascending, Descending
}

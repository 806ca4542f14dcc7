/*
 * Lists comparison operators, each but Or paired with a negated form, including emptiness checks.
 */
namespace Aldavo.Labs.Abstractions.Repository.Dynamic.Enums;

public enum DynamicOperator
{
    Equals, NotEquals,
    GreaterThan, NotGreaterThan,
    LessThan, NotLessThan,
    Contains, NotContains,
    StartsWith, NotStartsWith,
    EndsWith, NotEndsWith,
    IsEmpty, IsNotEmpty,
    Or
}

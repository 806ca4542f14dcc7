using System.Reflection;

namespace Aldavo.Labs.Abstractions.Repository.Dynamic;

/// <summary>Describe a dynamic <see cref="IComparable"/> instrument</summary>
public interface IDynamicComparer
{
    /// <summary>Provider the targeted property using c# reflection</summary>
    PropertyInfo TargetProperty { get; }
}

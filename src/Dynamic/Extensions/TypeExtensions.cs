/*
 * Classifies types for filter building, looking through Nullable<T> so that int? counts as numeric
 * and DateTime? counts as a date.
 */
namespace Aldavo.Labs.Abstractions.Repository.Dynamic.Extensions;

public static class TypeExtensions
{
    /// <summary>
    /// Compares against an open generic definition, e.g. typeof(int?) with typeof(Nullable&lt;&gt;)
    /// gives true.
    /// </summary>
    public static bool IsGenericType(this Type type, Type genericType)
    {
        return type.IsGenericType && type.GetGenericTypeDefinition() == genericType;
    }
    public static bool IsNullableType(this Type type)
    {
        return type.IsGenericType(typeof(Nullable<>));
    }
    public static Type GetRealType(this Type type)
    {
        return type.IsNullableType()
            ? Nullable.GetUnderlyingType(type) ?? throw new Exception($"Could not get Underlying type from {type}")
            : type;
    }
    
    /// <summary>
    /// Enums count as numeric because their type code is that of their underlying type; bool, char
    /// and string do not.
    /// </summary>
    public static bool IsNumericType(this Type type)
    {
        return Type.GetTypeCode(type.GetRealType()) switch
        {
            TypeCode.Byte or TypeCode.SByte or TypeCode.UInt16 or TypeCode.UInt32 or TypeCode.UInt64
            or TypeCode.Int16 or TypeCode.Int32  or TypeCode.Int64 or TypeCode.Decimal or TypeCode.Double
            or TypeCode.Single =>  true,
            _ => false
        };
    }
    
    public static bool IsDateTimeType(this Type type)
    {
        return Type.GetTypeCode(type.GetRealType()) switch
        {
            TypeCode.DateTime => true,
            _ => false
        };
    }
}

/*
 * Resolves property names to readable PropertyInfo objects for a type, matching names without
 * regard to case and remembering each result per name. The static generic class keeps one
 * dictionary for each T, keyed only by typeof(T). That dictionary hands out the per-type cache,
 * which does the actual lookup.
 */
using System.Collections.Concurrent;
using System.Reflection;
namespace Aldavo.Labs.Abstractions.Repository.Dynamic.Helpers;

internal static class DynamicPropertyCache<T> where T : class
{
    private static readonly ConcurrentDictionary<Type, TypeDynamicPropertiesCache<T>> CachedProperties = new();
    
    internal static PropertyInfo GetMatchingProperty(string propertyName)
    {
        return GetTypeDynamicPropertiesCache().GetPropertyInfo(propertyName);
    }
    
    #region Cache
    private static TypeDynamicPropertiesCache<T> GetTypeDynamicPropertiesCache()
    {
        return CachedProperties.GetOrAdd(typeof(T), new TypeDynamicPropertiesCache<T>());
    }
    #endregion
}

internal class TypeDynamicPropertiesCache<T> where T : class
{
    private readonly ConcurrentDictionary<string, PropertyInfo> _propertiesCache = new();

    internal PropertyInfo GetPropertyInfo(string propertyName)
    {
        return this._propertiesCache.GetOrAdd(propertyName, _ =>
        {
            // GetProperties returns only public properties. When names differ only in case, the
            // first one found is used. A failed lookup throws from inside the factory, so nothing
            // is stored and the same name fails again on the next call.
            var baseProp = typeof(T).GetProperties().FirstOrDefault(p => p.Name.Equals(propertyName, StringComparison.InvariantCultureIgnoreCase));
            if (baseProp == null)
                throw new Exception($"Could not find a property named '{propertyName}' in object {typeof(T).FullName}");
            
            if (!baseProp.CanRead)
                throw new Exception($"Matching property named '{propertyName}' has been found on {typeof(T).FullName}, but is not readable");

            return baseProp;
        });
    }
}

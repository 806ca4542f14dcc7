/*
 * Finds the name of an entity's single-column primary key in a DbContext model and caches it in a
 * process-wide concurrent dictionary. The cache is keyed by entity type alone, so a name cached
 * through one context type is returned for any other.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using System.Collections.Concurrent;

namespace Aldavo.Labs.Abstractions.Repository.Helpers;

public static class EntityKeyPropertyCache
{
    private static readonly ConcurrentDictionary<Type, string> CachedKeyProperties = new();

    public static string? GetPrimaryKeyPropertyName<TEntity, TDbContext>(TDbContext dbContext) where TEntity : class where TDbContext : DbContext
    {
        if (dbContext is null)
            throw new ArgumentNullException(nameof(dbContext));

        Type entityType = typeof(TEntity);
        if (CachedKeyProperties.ContainsKey(entityType))
        {
            return CachedKeyProperties[entityType];
        }

        IEntityType? entityMetadata = dbContext.Model.FindEntityType(entityType);
        if (entityMetadata is null)
            throw new InvalidOperationException($"Provided DbContext {typeof(TDbContext).FullName} does not contain {typeof(TEntity).FullName}");

        IReadOnlyList<IProperty>? primaryKeyProps = entityMetadata.FindPrimaryKey()?.Properties;
        // A composite key with Count 2, or no key at all, gives null. That result returns before
        // caching, so it is read from the model again on every call.
        var primaryKeyPropertyName = primaryKeyProps?.Count is 1 ? primaryKeyProps[0].Name : null;
        if (primaryKeyPropertyName is null)
            return default;

        // If another thread stored the name first, TryAdd keeps that entry and the read-back
        // returns it.
        CachedKeyProperties.TryAdd(entityType, primaryKeyPropertyName);
        var keyName = CachedKeyProperties[entityType];
        if (string.IsNullOrEmpty(keyName))
            throw new Exception("Error saving and retrieving the primaryKey for entity " + entityType.FullName);

        return keyName;
    }
}

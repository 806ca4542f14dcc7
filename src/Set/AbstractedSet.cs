using System.Data;
using AgileObjects.AgileMapper;
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Abstractions.Repository.Helpers;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;

namespace Aldavo.Labs.Abstractions.Repository.Set;

internal partial class AbstractedSet<TEntity, TDbContext> : IAbstractedSet<TEntity>
    where TEntity : class
    where TDbContext : DbContext
{
    // Database context instance
    private readonly TDbContext _dbContext;

    // Primary key property name
    private readonly string _identityPropertyName;
    
    // Abstracted repository context
    private readonly IAbstractedRepository<TEntity> _repository;

    /// <inheritdoc />
    public async Task<IEnumerable<TEntity>> CreateAsync<TDto>(
        IEnumerable<TDto> dtoModels,
        CancellationToken cancellationToken = default
    ) where TDto : class
    {
        // Get the typed Db Set
        var dbSet = _dbContext.Set<TEntity>();

        // Reflect TDto models over TEntity
        // Ensures that if TDto == TEntity, the actual reflection won't be performed
        var newEntities = dtoModels.Select(ReflectToNewEntity).ToArray();

        // Save the selected entities
        await dbSet.AddRangeAsync(newEntities);
        // Nothing is sent to the database until this call, and the entities in the returned array
        // are the same instances that were added, so store-generated keys appear on them after
        // this save.
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Return the persisted entities
        return newEntities;
    }

    /// <inheritdoc />
    public async Task<TEntity> CreateAsync<TDto>(
        TDto dtoModel,
        CancellationToken cancellationToken = default
    ) where TDto : class
    {
        // Create a single entity
        return (await CreateAsync(new[] { dtoModel }.AsEnumerable(), cancellationToken)).First();
    }

    /// <inheritdoc />
    public Task<TEntity> CreateAsync(
        Action<TEntity> createAction,
        CancellationToken cancellationToken = default
    )
    {
        // A new model instance
        var instance = Activator.CreateInstance<TEntity>();

        // Apply the defined setters
        createAction(instance);

        // Create the item
        return CreateAsync(instance, cancellationToken);
    }

    /// <summary>
    ///     Create a new Subset context bound to a speciic database context and repository
    /// </summary>
    /// <param name="dbContext">Database context shared with the repository</param>
    /// <param name="repository">Repository that define the entities set</param>
    public AbstractedSet(TDbContext dbContext, IAbstractedRepository<TEntity> repository)
    {
        // Init variables
        _dbContext = dbContext;
        _repository = repository;

        // Discover primary key
        // The primary key name is looked up once per instance. An empty result is stored as it is
        // and only fails later, when GetEntityKey or a key-based operation needs it.
        _identityPropertyName = EntityKeyPropertyCache.GetPrimaryKeyPropertyName<TEntity, TDbContext>(dbContext);
    }

    // Define if the current Entity has a valid primary key business
    [MemberNotNullWhen(true, nameof(_identityPropertyName))]
    private bool HasKeyAttribute => !string.IsNullOrEmpty(_identityPropertyName);

    /// <inheritdoc />
    public T GetEntityKey<T>(TEntity entity)
    {
        // Check model has a primary key attribute
        if (HasKeyAttribute is false)
        {
            // Entities with no key, or with a composite key, end up here; any method that reads
            // the key throws before any database work is done.
            throw new InvalidOperationException(typeof(TEntity).FullName + " doesn't have a unique primary Key");
        }

        // Get the entity identifier
        var rawProperty = entity.GetType().GetProperty(_identityPropertyName)?.GetValue(entity);

        // Cast and return the typed value. If the action fails, throw an exception.
        return rawProperty switch
        {
            T property => property,
            null => throw new Exception(typeof(TEntity).FullName + " returned key is null"),
            _ => throw new StrongTypingException(
                $"{typeof(TEntity).FullName} has not key of type {typeof(T).FullName}. Returned key is of type {rawProperty.GetType().FullName}"
            )
        };
    }

    /// <inheritdoc />
    public IQueryable<TEntity> Empty()
        => AsQueryable(_ => false);

    /// <inheritdoc />
    public IQueryable<TEntity> AsQueryable(Expression<Func<TEntity, bool>> predicate)
        => AsQueryable(predicate, set => set);

    /// <inheritdoc />
    public IQueryable<TEntity> AsQueryable(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig)
        => GetQueryableDbSet(setConfig)
            .Where(predicate);

    /// <inheritdoc />
    public IQueryable<TResult> AsQueryable<TResult>(
        Expression<Func<TEntity, bool>> predicate
    )
        => AsQueryable<TResult>(predicate, set => set);

    /// <inheritdoc />
    public IQueryable<TResult> AsQueryable<TResult>(
        Expression<Func<TEntity, bool>> predicate,
        Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig
    )
        => AsQueryable(predicate, setConfig)
            .Project().To<TResult>();

    /// <summary>
    /// The config delegate must return a DbSet rather than a query, so it can only swap the set and
    /// cannot add filters or includes.
    /// </summary>
    private DbSet<TEntity> GetDbSet(Func<DbSet<TEntity>, DbSet<TEntity>>? dbSetConfig = null)
    {
        // Extract DbSet
        var dbSet = _dbContext.Set<TEntity>();

        // Check if a DbSet should be configured
        if (dbSetConfig is not null)
        {
            // This branch never runs inside this class, because GetQueryableDbSet always calls
            // GetDbSet without a config.
            dbSet = dbSetConfig(dbSet);
        }

        // Return the transformed DbSet
        return dbSet;
    }

    /// <summary>
    /// The setConfig delegate runs before the predicate is applied, so any Include, AsNoTracking or
    /// ordering it adds ends up beneath the Where clause.
    /// </summary>
    private IQueryable<TEntity> GetQueryableDbSet(Func<DbSet<TEntity>, IQueryable<TEntity>>? queryConfig = null)
    {
        // Extract DbSet
        var dbSet = GetDbSet();

        // Check if a DbSet should be configured
        if (queryConfig is null)
        {
            // A null config behaves the same as the identity config (set => set) that the public
            // overloads pass in.
            return dbSet.AsQueryable();
        }

        // Whatever this delegate returns becomes the base of the query. It can narrow the rows
        // further but cannot widen them past the predicate that is applied next.
        return queryConfig(dbSet);
    }

    // If TSource is already TEntity, skip reflection
    private static TEntity ReflectToNewEntity<TSource>(TSource source)
        where TSource : class
        => typeof(TSource) == typeof(TEntity)
            ? (TEntity)(object)source
            : Mapper.Map(source).ToANew<TEntity>();

    /// <inheritdoc />
    public Task<int> DeleteManyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
    {
        // Retrieve DbSet
        var dbSet = _dbContext.Set<TEntity>();
        
        // Ask to delete all entities related to a specific predicate
        dbSet.RemoveRange(AsQueryable(predicate));

        // Save the changes
        return _dbContext.SaveChangesAsync(cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> DeleteOneAsync(object referenceKey, CancellationToken cancellationToken = default)
    {
        // Fetch current entity
        var entity = await GetOneAsync(referenceKey, cancellationToken);
        
        // Delete the entity
        return await DeleteOneAsync(entity, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<bool> DeleteOneAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
    {
        // Fetch current entity
        var entity = await GetOneAsync(predicate, cancellationToken);
        
        // Delete the entity
        return await DeleteOneAsync(entity, cancellationToken);
    }

    // After fetching the entity, actually try to delete it
    private async Task<bool> DeleteOneAsync(TEntity? entity, CancellationToken cancellationToken = default)
    {
        // Entity not found
        if (entity is null)
        {
            // A missing entity returns false without calling SaveChanges, so "not found" and
            // "nothing deleted" give the same result.
            return false;
        }
        
        // Retrieve DbSet
        var dbSet = _dbContext.Set<TEntity>();

        // Mark entity as deleted
        dbSet.Remove(entity);

        // Save changes
        return await _dbContext.SaveChangesAsync(cancellationToken) > 0;
    }

    /// <inheritdoc />
    public Task<IEnumerable<TEntity>> GetManyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        => GetManyAsync(predicate, set => set, cancellationToken);

    /// <inheritdoc />
    public async Task<IEnumerable<TEntity>> GetManyAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig, CancellationToken cancellationToken = default)
        => await AsQueryable(predicate, setConfig)
            .ToArrayAsync(cancellationToken);

    /// <inheritdoc />
    public Task<TEntity?> GetOneAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        => GetOneAsync(predicate, set => set, cancellationToken);

    /// <inheritdoc />
    public async Task<TEntity?> GetOneAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig, CancellationToken cancellationToken = default) 
        => await AsQueryable(predicate, setConfig)
            .FirstOrDefaultAsync(cancellationToken);

    /// <inheritdoc />
    public Task<TEntity?> GetOneAsync(object referenceKey, CancellationToken cancellationToken = default)
        => GetOneAsync(referenceKey, set => set, cancellationToken);

    /// <inheritdoc />
    public Task<TEntity?> GetOneAsync(object referenceKey, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig, CancellationToken cancellationToken = default)
    {
        // Check model has a primary key attribute
        if (HasKeyAttribute is false)
        {
            throw new InvalidOperationException(typeof(TEntity).FullName + " doesn't have a unique primary Key");
        }

        // Match the primary key column against the given key
        return GetOneAsync(entity => EF.Property<object>(entity, _identityPropertyName).Equals(referenceKey), setConfig, cancellationToken);
    }

    /// <inheritdoc />
    public Task<IEnumerable<TResult>> SelectManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default)
        => SelectManyAsync<TResult>(predicate, set => set, cancellationToken);

    /// <inheritdoc />
    public async Task<IEnumerable<TResult>> SelectManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig, CancellationToken cancellationToken = default) 
        => await AsQueryable<TResult>(predicate, setConfig)
            .ToArrayAsync(cancellationToken);

    /// <inheritdoc />
    public Task<IEnumerable<TResult>> SelectManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate, Func<TEntity, TResult> selector, CancellationToken cancellationToken = default)
        => SelectManyAsync(predicate, selector, set => set, cancellationToken);

    /// <inheritdoc />
    public async Task<IEnumerable<TResult>> SelectManyAsync<TResult>(
        Expression<Func<TEntity, bool>> predicate, Func<TEntity, TResult> selector,
        Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig,
        CancellationToken cancellationToken = default
    ) => (await GetQueryableDbSet(setConfig)
        .Where(predicate)
        .ToArrayAsync(cancellationToken))
        .Select(selector)
        .ToArray();

    /// <inheritdoc />
    public async Task<IEnumerable<TEntity>> UpdateManyAsync(
        Expression<Func<TEntity, bool>> predicate,
        Action<TEntity> updateAction,
        CancellationToken cancellationToken = default
    )
    {
        // Retrieve the matches once: the update may take them out of the predicate
        var entities = await AsQueryable(predicate).ToArrayAsync(cancellationToken);

        // Update all entities
        foreach (var entity in entities)
        {
            // Update entity
            updateAction(entity);

            // Mark as dirty
            _dbContext.Entry(entity).State = EntityState.Modified;
        }

        // Save changes
        await _dbContext.SaveChangesAsync(cancellationToken);

        // Return the updated entities
        return entities;
    }

    /// <inheritdoc />
    public Task<IEnumerable<TEntity>> UpdateManyAsync<TDto>(
        Expression<Func<TEntity, bool>> predicate, TDto dtoModel,
        CancellationToken cancellationToken = default
    ) where TDto : class => UpdateManyAsync(predicate, entity =>
    {
        // Map every property into entity
        Mapper.Map(dtoModel).Over(entity);
    }, cancellationToken);

    /// <inheritdoc />
    public async Task<TEntity?> UpdateOneAsync(
        Expression<Func<TEntity, bool>> predicate,
        Action<TEntity> updateAction,
        CancellationToken cancellationToken = default
    )
    {
        // Fetch entity
        var entity = await GetOneAsync(predicate, cancellationToken);

        // Save it
        return await UpdateOneAsync(entity, updateAction, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<TEntity?> UpdateOneAsync(
        object referenceKey,
        Action<TEntity> updateAction,
        CancellationToken cancellationToken = default
    )
    {
        // Fetch entity
        var entity = await GetOneAsync(referenceKey, cancellationToken);

        // Save it
        return await UpdateOneAsync(entity, updateAction, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<TEntity?> UpdateOneAsync<TDto>(
        Expression<Func<TEntity, bool>> predicate,
        TDto dtoModel,
        CancellationToken cancellationToken = default
    ) where TDto : class
    {
        // Fetch entity
        var entity = await GetOneAsync(predicate, cancellationToken);

        // Save it
        return await UpdateOneAsync(entity, dtoModel, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<TEntity?> UpdateOneAsync<TDto>(
        object referenceKey,
        TDto dtoModel,
        CancellationToken cancellationToken = default
    ) where TDto : class
    {
        // Fetch entity
        var entity = await GetOneAsync(referenceKey, cancellationToken);

        // Save it
        return await UpdateOneAsync(entity, dtoModel, cancellationToken);
    }

    // Apply changes to a given entity
    private Task<TEntity?> UpdateOneAsync<TDto>(
        TEntity? entity, TDto dtoModel,
        CancellationToken cancellationToken = default
    ) where TDto : class => UpdateOneAsync(entity, target =>
    {
        // Map entity
        Mapper.Map(dtoModel).Over(target);
    }, cancellationToken);

    /// <summary>
    /// The entity is marked Modified as a whole, so every column is written back, including those
    /// the action left unchanged. ReloadAsync then replaces in-memory values with what the database
    /// stored, such as triggers or computed columns. A null entity is passed straight through with
    /// no database call.
    /// </summary>
    private async Task<TEntity?> UpdateOneAsync(
        TEntity? entity,
        Action<TEntity> updateAction,
        CancellationToken cancellationToken = default
    )
    {
        // Apply model changes if entity has been found
        if (entity is not null)
        {
            // The action runs on the tracked instance, so a throw here leaves the context holding
            // partial changes that have not been saved.
            updateAction(entity);

            // Mark entity as dirty
            _dbContext.Entry(entity).State = EntityState.Modified;

            //Save the changes
            await _dbContext.SaveChangesAsync(cancellationToken);

            // Reload the entity data
            await _dbContext.Entry(entity).ReloadAsync(cancellationToken);
        }

        // Return updated entity
        return entity;
    }
}

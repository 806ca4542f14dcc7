using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Abstractions.Repository.Contracts;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Aldavo.Labs.Abstractions.Repository.Middlewares;
using Aldavo.Labs.Abstractions.Repository.Models;

namespace Aldavo.Labs.Abstractions.Repository;

/// <summary>
/// This class represents a custom implementation of <see cref="IBaseRepository"/>. Any specialized repository SHOULD derives from this type.
/// </summary>
/// <typeparam name="TEntity">Type of the derived <see cref="DbSet{T}"/>, how the context refers to that given table.</typeparam>
/// <typeparam name="TContext">Type of the derived <see cref="DbContext"/>, which at the moment, allow accessing to that given table.</typeparam>
public abstract class BaseRepository<TEntity, TContext> : IBaseRepository<TEntity> where TEntity : class where TContext : DbContext
{
    // The reference to the concrete instance of the IMapper type
    private readonly IMapper? _mapper;


    /// <summary>
    /// External Constructor
    /// </summary>
    /// <param name="serviceProvider">a reference to the <see cref="IServiceProvider"/> instance.</param>
    protected BaseRepository(IServiceProvider serviceProvider)
    {
        // The provider given here is also used to create every middleware scope, so the scopes are
        // children of whatever provider built the repository.
        ServiceProvider = serviceProvider;
        // GetService is used so a missing AutoMapper registration does not fail construction. The
        // failure is deferred to the first use of Mapper.
        _mapper = serviceProvider.GetService<IMapper>();
        // The context is required, so construction throws InvalidOperationException when TContext
        // is not registered. All reads, writes and hooks of this instance share this one context
        // and its change tracker.
        DbContext = serviceProvider.GetRequiredService<TContext>();
    }

    # region Utilities

    /// <summary>
    /// This method allow accessing to the AutoMapper instance, which could be used for building custom mapping structure.
    /// </summary>
    /// <value>
    /// A <see cref="IMapper"/> instance.
    /// </value>
    /// <exception cref="InvalidOperationException">If the AutoMapper instance is null - usually for a missing registration process.</exception>
    public IMapper Mapper => _mapper ?? throw new InvalidOperationException("No instance of the Mapper service could be found. Remember to use the services.AddAutoMapper() method to allow the IMapper service be loaded");


    // The reference to the current ApplicationDbContext
    protected readonly TContext DbContext;

    // The reference to the current ServiceProvider
    protected readonly IServiceProvider ServiceProvider;

    // Given a collection of assemblies, it retrieves all types which implement a given interface
    private static IEnumerable<Type> GetImplementationsOf<T>() =>
        AppDomain.CurrentDomain.GetAssemblies()
                 .SelectMany(a => a.GetTypes())
                 .Where(t => t.IsAssignableTo(typeof(T)) && t.IsClass && !t.IsAbstract);

    // This collection act as a cache for speeding up the middlewares loading (cause loading assemblies is a heavy task)
    // The `Type` key is the interface type, and the value is a collection of types implementing the given interface
    private readonly ConcurrentDictionary<Type, IEnumerable<Type>> _middlewareTypes = new();

    // At creation time, the code
    // [0] retrieves all the possible implementations of the interface
    // [2] Since the middlewares are abstract, in this step, the runtime instanced a proper object (using the given service provider)
    // [3] All entities are cast to the interfaces and saved in a List
    private T[] GetMiddlewares<T>(IServiceScope scope)
    {
        // [0]
        var implementationTypes = _middlewareTypes.GetOrAdd(typeof(T), _ => GetImplementationsOf<T>());

        // Instances are built on every call, not cached. Only the list of implementing types is
        // cached.
        var list = new List<T>();
        foreach (var implementationType in implementationTypes)
        {
            // [2]
            // [3]
            if (ActivatorUtilities.CreateInstance(scope.ServiceProvider, implementationType) is T instance)
            {
                // The pattern check keeps only results assignable to T. Middlewares run in the
                // order the type scan returned them.
                list.Add(instance);
            }
        }

        // An empty array means no hook applies. The callers rely on this to skip their work.
        return list.ToArray();
    }

    // This should be called BEFORE creating a new entity
    private async Task OnCreatingAsync(IEnumerable<EntityCreationDescriptor<TEntity>> operationDescriptors)
    {
        using var scope = ServiceProvider.CreateScope();

        // Middlewares are created inside this scope, and the scope is disposed when the method
        // returns. Scoped or transient dependencies that a middleware pulls from it live only for
        // this one call. The DbContext passed to ExecuteAsync, however, is the repository's own
        // context, not one resolved from the scope.
        var middlewares = GetMiddlewares<IBeforeCreateMiddleware<TEntity>>(scope);
        if (!middlewares.Any())
        {
            // When no middleware exists, the descriptors are never enumerated, so the Select that
            // builds them costs nothing.
            return;
        }

        var entityCreationDescriptors = operationDescriptors as EntityCreationDescriptor<TEntity>[] ?? operationDescriptors.ToArray();
        foreach (var middleware in middlewares)
        {
            // Each middleware gets its own copy of the array. If one middleware reorders or
            // replaces elements, the next one still sees the original order; the entities inside
            // are shared.
            await middleware.ExecuteAsync(entityCreationDescriptors.ToArray(), DbContext);
        }
    }

    // This should be called AFTER creating a new entity
    private async Task OnCreatedAsync(IEnumerable<EntityCreationDescriptor<TEntity>> operationDescriptors)
    {
        using var scope = ServiceProvider.CreateScope();

        // Same lifetime rule as the before-create hooks: the scope covers only this call.
        var middlewares = GetMiddlewares<IAfterCreateMiddleware<TEntity>>(scope);
        if (!middlewares.Any())
        {
            return;
        }

        var entityCreationDescriptors = operationDescriptors as EntityCreationDescriptor<TEntity>[] ?? operationDescriptors.ToArray();
        foreach (var middleware in middlewares)
        {
            // Each middleware gets a fresh copy of the array; the entities inside are shared.
            await middleware.ExecuteAsync(entityCreationDescriptors.ToArray(), DbContext);
        }
    }
    
    // This should be called BEFORE deleting an existing entity
    private async Task OnDeletingAsync(IEnumerable<EntityEntry<TEntity>> entities)
    {
        using var scope = ServiceProvider.CreateScope();

        // Same lifetime rule: the scope is disposed when the method returns.
        var middlewares = GetMiddlewares<IBeforeDeleteMiddleware<TEntity>>(scope);
        if (!middlewares.Any())
        {
            return;
        }

        var entityEntries = entities as EntityEntry<TEntity>[] ?? entities.ToArray();
        foreach (var middleware in middlewares)
        {
            // Each middleware gets a fresh copy of the array; the entries and entities inside are
            // shared.
            await middleware.ExecuteAsync(entityEntries.ToArray(), DbContext);
        }
    }

    // This should be called AFTER deleting an existing entity
    private async Task OnDeletedAsync(IEnumerable<EntityEntry<TEntity>> entities)
    {
        using var scope = ServiceProvider.CreateScope();

        // Same lifetime rule: the scope is disposed when the method returns.
        var middlewares = GetMiddlewares<IAfterDeleteMiddleware<TEntity>>(scope);
        if (!middlewares.Any())
        {
            return;
        }

        var entityEntries = entities as EntityEntry<TEntity>[] ?? entities.ToArray();
        foreach (var middleware in middlewares)
        {
            // Each middleware gets a fresh copy of the array, holding the same detached entries.
            await middleware.ExecuteAsync(entityEntries.ToArray(), DbContext);
        }
    }

    #endregion

    #region Entities
    
    // Retrieves the `DbSet<TEntity>` instance from the current context
    protected DbSet<TEntity> AsSet() => DbContext.Set<TEntity>();


    /// <summary>
    /// Retrieves a service from the service provider associated with this object.
    /// </summary>
    /// <typeparam name="T">The type of service to retrieve.</typeparam>
    /// <returns>An instance of the requested service type. If the service is not available and <typeparamref name="T"/> is a
    /// reference type, the return value is null.</returns>
    public T? GetService<T>() => ServiceProvider.GetService<T>();

    /// <summary>
    /// Retrieves a required service of the specified type. If the service is not found, an exception is thrown.
    /// </summary>
    /// <typeparam name="T">The type of service to retrieve.</typeparam>
    /// <returns>The requested service instance of type <typeparamref name="T"/>.</returns>
    /// <exception cref="System.InvalidOperationException">Thrown if the specified service type cannot be located and the return type is not a reference type.</exception>
    public T GetRequiredService<T>() where T : notnull => ServiceProvider.GetRequiredService<T>();
    
    
    /// <summary>
    /// Create an <see cref="IQueryable{TEntity}"/> instance
    /// </summary>
    /// <returns>An <see cref="IQueryable{TEntity}"/> instance</returns>
    public IQueryable<TEntity> Query() => AsSet().AsQueryable();

    /// <summary>
    /// Create an <see cref="IQueryable{TEntity}"/> instance, built by the given function
    /// </summary>
    /// <param name="builder">A function which could contain 'Include' and other instruction in order to build the query.</param>
    /// <returns>An <see cref="IQueryable{TEntity}"/> instance</returns>
    public IQueryable<TEntity> Query(Func<DbSet<TEntity>, IQueryable<TEntity>> builder) => builder(AsSet());

    /// <summary>
    /// Create an **_EMPTY_** collection
    /// </summary>
    /// <returns>An <see cref="IQueryable{TEntity}"/> instance, where each execution return 0 items</returns>
    public IQueryable<TEntity> Empty() => Query().Where(_ => false);

    /// <summary>
    /// Given an existing <see cref="IQueryable{TEntity}"/> instance it will return an <see cref="IQueryable{TResult}"/> where each item is a projection of the original type.
    /// </summary>
    /// <typeparam name="TResult">Type where a given item will be **MAPPED** to</typeparam>
    /// <param name="queryConfiguration">
    /// Additional Configuration for the derived query
    /// The base implementation is: AsNoTracking.
    /// The function body should not perform any execution (IE: ToList or First, etc..)
    /// </param>
    /// <returns>An <see cref="IQueryable{TResult}"/> instance</returns>
    public IQueryable<TResult> ProjectQueryTo<TResult>(Func<IQueryable<TEntity>, IQueryable<TEntity>> queryConfiguration) => ProjectQueryTo<TResult>(queryConfiguration(Query()));

    /// <summary>
    /// Given an existing <see cref="IQueryable{TEntity}"/> instance it will return an <see cref="IQueryable{TResult}"/> where each item is a projection of the original type.<br />
    /// The <see cref="BaseRepository{TEntity, TContext}"/> automatically applies the 'AsNoTracking' disabling the change tracker, in order to maximise performances, since no change are being made from the given query.
    /// </summary>
    /// <typeparam name="TResult">Type where a given item will be **MAPPED** to</typeparam>
    /// <param name="query">
    /// Additional Configuration for the derived query
    /// Before applying the projection, the repository is applying an 'AsNoTracking' on the given query. This behaviour disable the ChangeTracker
    /// </param>
    /// <returns>An <see cref="IQueryable{TResult}"/> instance</returns>
    public IQueryable<TResult> ProjectQueryTo<TResult>(IQueryable<TEntity> query) => query.AsNoTracking().ProjectTo<TResult>(Mapper.ConfigurationProvider);

    /// <summary>
    /// Given an existing collection of instance of <see cref="IEnumerable{TEntity}"/>, it will return a collection of instance which type is <see cref="IEnumerable{TResult}"/>
    /// </summary>
    /// <typeparam name="TResult">Type where a given item will be **MAPPED** to</typeparam>
    public IEnumerable<TResult> MapTo<TResult>(IEnumerable<TEntity> entities) => Mapper.Map<IEnumerable<TResult>>(entities);

    /// <summary>
    /// Given an existing instance of type <see cref="TEntity"/>, it will return a new instance of <see cref="TResult"/>
    /// </summary>
    /// <typeparam name="TResult">Type where a given item will be **MAPPED** to</typeparam>
    public TResult MapTo<TResult>(TEntity entity) => Mapper.Map<TResult>(entity);
    #endregion


    /// <summary>
    /// A virtual method allowing custom behaviour of the delete operation depending on the scenario
    /// </summary>
    /// <param name="entity">The entity object</param>
    /// <returns>Boolean where true to indicate that the deletion could proceed. False otherwise.</returns>
    protected virtual bool CouldDelete(TEntity entity) => true;

    #region Creation

    /// <summary>
    /// Create a new instance of the derived <see cref="TEntity"/> type.  
    /// </summary>
    /// <param name="entity">The instance of the <see cref="TEntity"/> type</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>A newly created instance of the same type of <see cref="TEntity"/></returns>
    public async Task<TEntity> CreateAsync(TEntity entity, CancellationToken cancellationToken = new())
    {
        // The batch overload returns the one-element array it was given, so First() always finds
        // the single entity.
        return (await CreateAsync(new[] { entity }, cancellationToken)).First();
    }


    /// <summary>
    /// Create multiple instances of the derived <see cref="TEntity"/> type.  
    /// </summary>
    /// <param name="entities">An <see cref="IEnumerable{TEntity}"/> instance, created before calling this method.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>A newly created instance of the same type of <see cref="TEntity"/></returns>
    public async Task<IEnumerable<TEntity>> CreateAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = new())
    {
        // The input is materialized once, so the same instances are hooked, added, saved and
        // returned. Without this, a lazy sequence such as the mapping Select in CreateFromAsync
        // would produce new objects on each enumeration.
        var items = entities as TEntity[] ?? entities.ToArray();

        // If there is any middleware instance
        // Then invokes them before going forward
        await OnCreatingAsync(items.Select(e => new EntityCreationDescriptor<TEntity>(e, e)));

        // Do save data
        await AsSet().AddRangeAsync(items, cancellationToken);
        // The array is already materialized by this point, so any keys the store generates are
        // written onto these instances by SaveChanges and appear in the returned items.
        await DbContext.SaveChangesAsync(cancellationToken);

        // If there is any middleware instance
        // Then invokes them after having completed operations
        await OnCreatedAsync(items.Select(e => new EntityCreationDescriptor<TEntity>(e, e)));
        // The returned value is the input array itself, not copies.
        return items;
    }


    /// <summary>
    /// Create a new instance of the derived <see cref="TEntity"/> type. 
    /// An empty instance is provided and through the <see cref="creator"/> function the caller can set the values for the new instance. 
    /// </summary>
    /// <param name="creator">An instance of <see cref="Action{T}"/> where <see cref="TEntity"/> is the given type, allowing creating a new instance with custom parameters</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>A newly created instance of the same type of <see cref="TEntity"/></returns>
    public async Task<TEntity> CreateAsync(Action<TEntity> creator, CancellationToken cancellationToken = new())
    {
        // TEntity needs a public parameterless constructor. Without one, Activator throws
        // MissingMethodException before any hook runs.
        var entity = Activator.CreateInstance<TEntity>();
        creator(entity);
        return await CreateAsync(entity, cancellationToken);
    }


    /// <summary>
    /// Create a new instance of a derived <see cref="TEntity"/> type, starting from a given instance of an object.  
    /// </summary>
    /// <typeparam name="T">The type of the given instance</typeparam>
    /// <param name="model">An instance of type <see cref="T"/> converted by the AutoMapper engine</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>A newly created instance of the same type of <see cref="TEntity"/></returns>
    public Task<TEntity> CreateFromAsync<T>(T model, CancellationToken cancellationToken = new()) where T : class => CreateAsync(Mapper.Map<TEntity>(model), cancellationToken);

    /// <summary>
    /// Create a new collection of instance of the derived <see cref="TEntity"/> type, starting from a given collection of objects.
    /// </summary>
    /// <typeparam name="T">The type of the given collection items</typeparam>
    /// <param name="models">A collections of instances of type <see cref="T"/> converted by the AutoMapper engine</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>A newly created instance of the same type of <see cref="TEntity"/></returns>
    public Task<IEnumerable<TEntity>> CreateFromAsync<T>(IEnumerable<T> models, CancellationToken cancellationToken = new()) => CreateAsync(models.Select(m => Mapper.Map<TEntity>(m)), cancellationToken);
    #endregion
    #region Delete
    /// <summary>
    /// Given a (potentially composite) primary key value, delete the corresponding entity from the database. 
    /// </summary>
    /// <param name="key">Primary Key, that could be composite (multiple values)</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>(true) if the deletion was operated correctly, (false) otherwise</returns>
    public async Task<bool> DeleteOneAsync(object key, CancellationToken cancellationToken = new())
    {
        // A missing key gives a null entity, and the delete then returns false without touching
        // the database.
        var entity = await GetOneAsync(key, cancellationToken);
        return await DeleteOneAsync(entity, cancellationToken);
    }

    /// <summary>
    /// Given a predicate function (in LINQ format) delete all records which match that predicate
    /// </summary>
    /// <param name="predicate">a function where the parameter is the current <see cref="TEntity"/> value  and the return type is <see cref="bool"/></param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>(true) if the deletion was operated correctly, (false) otherwise</returns>
    public async Task<bool> DeleteOneAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = new())
    {
        // The match is loaded with tracking, so it is found by the change-tracker join in
        // DeleteManyAsync. When nothing matches, the result is false.
        var entity = await GetOneAsync(predicate, cancellationToken);
        return await DeleteOneAsync(entity, cancellationToken);
    }

    /// <summary>
    /// Given an existing instance of <see cref="TEntity"/>, delete that values from the database.
    /// </summary>
    /// <param name="entity">value to delete</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>(true) if the deletion was operated correctly, (false) otherwise</returns>
    public async Task<bool> DeleteOneAsync([NotNullWhen(true)] TEntity? entity, CancellationToken cancellationToken = new()) => entity is not null && (await DeleteManyAsync(new[] { entity }, cancellationToken)) > 0;

    /// <summary>
    /// Remove all records from the given table
    /// <strong>BE CAREFUL AS IT MIGHT REMOVE DATA FROM SEVERAL TABLES</strong>
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>An <see cref="int"/> value where the caller can observe how many records were removed</returns>
    public async Task<int> DeleteManyAsync(CancellationToken cancellationToken = new())
    {
        // This loads every row into memory and tracks it before removing it. Hooks and CouldDelete
        // see each entity individually.
        var entities = await GetManyAsync(cancellationToken);
        return await DeleteManyAsync(entities, cancellationToken);
    }

    /// <summary>
    /// Remove a set of records from a given table, defining a predicate function in LINQ format.
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the delete is a item should be deleted from the database 
    /// </param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>An <see cref="int"/> value where the caller can observe how many records were removed</returns>
    public async Task<int> DeleteManyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = new())
    {
        // Matches are loaded tracked first, so CouldDelete and the hooks run per entity. The
        // filtering does not happen in a single database statement.
        var entities = await GetManyAsync(predicate, cancellationToken);
        return await DeleteManyAsync(entities, cancellationToken);
    }

    /// <summary>
    /// Remove a set of records from a given table, given a collection of instances of a given type. 
    /// </summary>
    /// <param name="entities">a collection of <see cref="TEntity"/> objects which should be removed from the database</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>An <see cref="int"/> value where the caller can observe how many records were removed</returns>
    public async Task<int> DeleteManyAsync(IEnumerable<TEntity>? entities, CancellationToken cancellationToken = new())
    {
        // Only entities the context already tracks can be deleted. The given items are matched by
        // reference against the change tracker, so a detached or AsNoTracking copy is skipped and
        // counts for nothing. Items rejected by CouldDelete are dropped here too. Duplicates in
        // the input collapse into the single tracked entry per entity on the outer side of the
        // join, but each duplicate in the input produces its own joined row. A null collection
        // falls back to Empty(), which matches nothing.
        var entries = DbContext
                      .ChangeTracker.Entries<TEntity>()
                      .Join(entities ?? Empty(), e => e.Entity, o => o, (e, _) => e)
                      .Where(e => CouldDelete(e.Entity)).ToImmutableArray();

        // With nothing to delete, no hook runs and SaveChanges is not called, so other pending
        // changes in the context stay unsaved.
        if (entries.Length <= 0)
        {
            return 0;
        }

        // Hooks run in this order: before-delete hooks, then removal, then one SaveChanges, then
        // after-delete hooks. The before-delete hooks get the same context, so anything they
        // change or add is saved in the same SaveChangesAsync call as the removal.
        await OnDeletingAsync(entries);
        AsSet().RemoveRange(entries.Select(e => e.Entity));
        // The returned count is what SaveChanges reports. It covers every change pending in the
        // context, including cascades and edits made by hooks, so it can be higher than the number
        // of entries. For example, 2 entries plus 3 cascaded children give 5.
        var value = await DbContext.SaveChangesAsync(cancellationToken);
        // After SaveChanges, Entity Framework detaches deleted entities. The after-delete hooks
        // therefore receive entries whose State is Detached, and the matching rows are already
        // gone from the database.
        await OnDeletedAsync(entries);
        return value;
    }
    #endregion
    #region Get
    /// <summary>
    /// Given a (potentially composite) primary key value, get the corresponding entity from the database
    /// </summary>
    /// <param name="key">Primary Key, that could be composite (multiple values)</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>(null) if the item wasn't found, an instance of the given type otherwise</returns>
    public Task<TEntity?> GetOneAsync(object key, CancellationToken cancellationToken = new()) => AsSet().FindAsync(key as object[] ?? new[] { key }, cancellationToken).AsTask()!;


    /// <summary>
    /// Get the first item (if any) which matches the given predicate.
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>(null) if the query didn't returned any result, an instance of the given type otherwise</returns>
    public Task<TEntity?> GetOneAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = new()) => AsSet().Where(predicate).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Get the first item (if any) which matches the given predicate and applying the given <see cref="IQueryable{TResult}"/> configuration.
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="builder">A function which could contain 'Include' and other instruction in order to build the query.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>(null) if the query didn't returned any result, an instance of the given type otherwise</returns>
    public Task<TEntity?> GetOneAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> builder, CancellationToken cancellationToken = new()) => Query(builder).Where(predicate).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Get the first item (if any) which matches the given predicate and applying the given <see cref="IQueryable{TResult}"/> configuration.  
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>(null) if the query didn't returned any result, an instance of the given type otherwise</returns>
    public Task<TResult?> GetOneAsync<TResult>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = new()) => ProjectQueryTo<TResult>(AsSet().Where(predicate)).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Get the first item (if any) which matches the given predicate and applying the given <see cref="IQueryable{TResult}"/> configuration.  
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="builder">A function which could contain 'Include' and other instruction in order to build the query.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>(null) if the query didn't returned any result, an instance of the given type otherwise</returns>
    public Task<TResult?> GetOneAsync<TResult>(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> builder, CancellationToken cancellationToken = new()) => ProjectQueryTo<TResult>(Query(builder).Where(predicate)).FirstOrDefaultAsync(cancellationToken);

    /// <summary>
    /// Return all <see cref="TEntity"/> objects.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>an <see cref="IEnumerable{TEntity}"/> instance, where each record match the original type</returns>
    public async Task<IEnumerable<TEntity>> GetManyAsync(CancellationToken cancellationToken = new()) => await AsSet().ToListAsync(cancellationToken);

    /// <summary>
    /// Get all items which matches the given predicate.
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>an <see cref="IEnumerable{TEntity}"/> instance, where each record match the original type</returns>
    public async Task<IEnumerable<TEntity>> GetManyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = new()) => await AsSet().Where(predicate).ToListAsync(cancellationToken);

    /// <summary>
    /// Get all items which matches the given predicate and applying the given <see cref="IQueryable{TResult}"/> configuration.
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="builder">A function which could contain 'Include' and other instruction in order to build the query.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>an <see cref="IEnumerable{TEntity}"/> instance, where each record match the original type</returns>
    public async Task<IEnumerable<TEntity>> GetManyAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> builder, CancellationToken cancellationToken = new()) => await Query(builder).Where(predicate).ToListAsync(cancellationToken);

    /// <summary>
    /// Return all <see cref="TEntity"/> objects. Each of them will be <strong>MAPPED</strong> to a new instance of a given type.
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>an <see cref="IEnumerable{TResult}"/> instance, where each record match the original type</returns>
    public async Task<IEnumerable<TResult>> GetManyAsync<TResult>(CancellationToken cancellationToken = new()) => await ProjectQueryTo<TResult>(AsSet()).ToListAsync(cancellationToken);

    /// <summary>
    /// Get all items which matches the given predicate. Each of them will be <strong>MAPPED</strong> to a new instance of a given type. 
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>an <see cref="IEnumerable{TResult}"/> instance, where each record match the original type</returns>
    public async Task<IEnumerable<TResult>> GetManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = new()) => await ProjectQueryTo<TResult>(AsSet().Where(predicate)).ToListAsync(cancellationToken);

    /// <summary>
    /// Get all items which matches the given predicate. Each of them will be <strong>MAPPED</strong> to a new instance of a given type. 
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="builder">A function which could contain 'Include' and other instruction in order to build the query.</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>an <see cref="IEnumerable{TResult}"/> instance, where each record match the original type</returns>
    public async Task<IEnumerable<TResult>> GetManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> builder, CancellationToken cancellationToken = new()) => await ProjectQueryTo<TResult>(Query(builder).Where(predicate)).ToListAsync(cancellationToken);
    
    /// <summary>
    /// Execute the given query and return its value
    /// </summary>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>A List of Object with the given query struct</returns>
    public async Task<IEnumerable<TResult>> GetManyAsync<TResult>(IQueryable<TEntity> query, CancellationToken cancellationToken = new()) => await ProjectQueryTo<TResult>(query).ToListAsync(cancellationToken);

    /// <summary>
    /// Given a default <see cref="IQueryable{TEntity}"/> instance, apply some configuration and return its value.
    /// </summary>
    /// <param name="queryConfiguration">Instructions for improving the query</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>A List of Object with the given query struct</returns>
    public async Task<IEnumerable<TResult>> GetManyAsync<TResult>(Func<IQueryable<TEntity>, IQueryable<TEntity>> queryConfiguration, CancellationToken cancellationToken = new()) => await ProjectQueryTo<TResult>(queryConfiguration).ToListAsync(cancellationToken);
    #endregion
    #region Patch
    /// <summary>
    /// Update a given value from the database, defining an update function which will be applied.
    /// </summary>
    /// <param name="key">The primary key</param>
    /// <param name="updater">The update function</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>An instance of <see cref="TEntity"/> is the resource was updated, <see langword="null"/> otherwise</returns>
    public async Task<TEntity?> UpdateOneAsync(object key, Action<TEntity> updater, CancellationToken cancellationToken = new())
    {
        // FindAsync checks entities already tracked by this context before querying, so a tracked
        // entity with pending edits is returned as it is.
        var entity = await GetOneAsync(key, cancellationToken);
        // A null result from the lookup flows through to the entity overload, which returns null.
        return await UpdateOneAsync(entity, updater, cancellationToken);
    }
    /// <summary>
    /// Update a given value from the database, defining an update function which will be applied.
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="updater">The update function</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>An instance of <see cref="TEntity"/> is the resource was updated, <see langword="null"/> otherwise</returns>
    public async Task<TEntity?> UpdateOneAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updater, CancellationToken cancellationToken = new())
    {
        // The entity is loaded with tracking, which the entity overload depends on for SaveChanges
        // to detect the edits.
        var entity = await GetOneAsync(predicate, cancellationToken);
        return await UpdateOneAsync(entity, updater, cancellationToken);
    }
    /// <summary>
    /// Update a given value from the database, defining an update function which will be applied.
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="builder">The builder function necessary to perform a custom query</param>
    /// <param name="updater">The update function</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>An instance of <see cref="TEntity"/> is the resource was updated, <see langword="null"/> otherwise</returns>
    public async Task<TEntity?> UpdateOneAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> builder, Action<TEntity> updater, CancellationToken cancellationToken = new())
    {
        // The builder must not add AsNoTracking. An untracked result would be changed in memory
        // while SaveChanges writes nothing for it.
        var entity = await GetOneAsync(predicate, builder, cancellationToken);
        return await UpdateOneAsync(entity, updater, cancellationToken);
    }
    /// <summary>
    /// Update a given value from the database, defining an update function which will be applied.
    /// </summary>
    /// <param name="entity">The <see cref="TEntity"/> object to change before applying.</param>
    /// <param name="updater">The update function</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>An instance of <see cref="TEntity"/> is the resource was updated, <see langword="null"/> otherwise</returns>
    /// <exception cref="System.ArgumentNullException">If the model or the update introduce a problem with constrained values</exception>
    public async Task<TEntity?> UpdateOneAsync(TEntity entity, Action<TEntity> updater, CancellationToken cancellationToken = new())
    {
        // Null means the lookup found nothing. The updater is not invoked and no save happens.
        if (entity is null)
        {
            return null;
        }

        // The edit is only persisted if the entity is tracked by DbContext; the change tracker
        // detects it.
        updater(entity);
        // SaveChanges writes every pending change in the shared context, not only this entity.
        await DbContext.SaveChangesAsync(cancellationToken);
        return entity;
    }

    /// <summary>
    /// Given a model, update an entity and set all its columns with the non-null values which are present in the model.
    /// </summary>
    /// <param name="key">The primary key</param>
    /// <param name="model">The model</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <typeparam name="TSource">The type of the model</typeparam>
    /// <returns>An instance of <see cref="TEntity"/> is the resource was updated, <see langword="null"/> otherwise</returns>
    /// <exception cref="System.ArgumentNullException">If the model or the update introduce a problem with constrained values</exception>
    public async Task<TEntity?> UpdateOneAsync<TSource>(object key, TSource model, CancellationToken cancellationToken = new())
    {
        // Same flow as the updater overloads: a missing key ends in null without a save.
        var entity = await GetOneAsync(key, cancellationToken);
        return await UpdateOneAsync(entity, model, cancellationToken);
    }

    /// <summary>
    /// Given a model, update an entity and set all its columns with the non-null values which are present in the model.
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="model">The model</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <typeparam name="TSource">The type of the model</typeparam>
    /// <returns>An instance of <see cref="TEntity"/> is the resource was updated, <see langword="null"/> otherwise</returns>
    /// <exception cref="System.ArgumentNullException">If the model or the update introduce a problem with constrained values</exception>
    public async Task<TEntity?> UpdateOneAsync<TSource>(Expression<Func<TEntity, bool>> predicate, TSource model, CancellationToken cancellationToken = new())
    {
        // The entity is loaded tracked, so the mapped values are detected on save.
        var entity = await GetOneAsync(predicate, cancellationToken);
        return await UpdateOneAsync(entity, model, cancellationToken);
    }


    /// <summary>
    /// Given a model, update an entity and set all its columns with the non-null values which are present in the model.
    /// </summary>
    /// <param name="entity">The entity to update</param>
    /// <param name="model">The model</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <typeparam name="TSource">The type of the model</typeparam>
    /// <returns>An instance of <see cref="TEntity"/> is the resource was updated, <see langword="null"/> otherwise</returns>
    /// <exception cref="System.ArgumentNullException">If the model or the update introduce a problem with constrained values</exception>
    public async Task<TEntity?> UpdateOneAsync<TSource>(TEntity entity, TSource model, CancellationToken cancellationToken = new())
    {
        // Null means nothing was found. The model is not mapped and no save happens.
        if (entity is null)
        {
            return null;
        }

        // Mapping into an existing destination writes onto the tracked instance and returns it.
        // Which members are copied, including how null model values are treated, depends on the
        // AutoMapper configuration for TSource to TEntity.
        entity = Mapper.Map(model, entity);
        // SaveChanges writes every pending change in the shared context, not only this entity.
        await DbContext.SaveChangesAsync(cancellationToken);
        return entity;
    }

    /// <summary>
    /// Update multiple entities: retrieve them from the database, and updated them using the given callback/updater
    /// </summary>
    /// <param name="updater">The update function</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>A collection of instances of <see cref="TEntity"/> is the resource was updated, <see langword="null"/> otherwise</returns>
    /// <exception cref="System.ArgumentNullException">If the model or the update introduce a problem with constrained values</exception>
    public async Task<IEnumerable<TEntity>> UpdateManyAsync(Action<TEntity> updater, CancellationToken cancellationToken = new())
    {
        // This loads and tracks the whole table before applying the updater in memory.
        var entities = await GetManyAsync(cancellationToken);
        return await UpdateManyAsync(entities, updater, cancellationToken);
    }

    /// <summary>
    /// Update multiple entities: retrieve them from the database, and updated them using the given callback/updater
    /// </summary>
    /// <param name="predicate">
    /// A function where the parameter is a <see cref="TEntity"/> instance/object,
    /// and the return type is <see cref="bool"/> where TRUE is the predicate was met. 
    /// </param>
    /// <param name="updater">The update function</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>A collection of instances of <see cref="TEntity"/> is the resource was updated, <see langword="null"/> otherwise</returns>
    /// <exception cref="System.ArgumentNullException">If the model or the update introduce a problem with constrained values</exception>
    public async Task<IEnumerable<TEntity>> UpdateManyAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updater, CancellationToken cancellationToken = new())
    {
        // Matches are loaded tracked, so the updater's edits are picked up by the later
        // SaveChanges.
        var entities = await GetManyAsync(predicate, cancellationToken);
        return await UpdateManyAsync(entities, updater, cancellationToken);
    }

    /// <summary>
    /// Update multiple entities: retrieve them from the database, and updated them using the given callback/updater
    /// </summary>
    /// <param name="entities">The collection of entities to update</param>
    /// <param name="updater">The update function</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>A collection of instances of <see cref="TEntity"/> is the resource was updated, <see langword="null"/> otherwise</returns>
    /// <exception cref="System.ArgumentNullException">If the model or the update introduce a problem with constrained values</exception>
    public async Task<IEnumerable<TEntity>> UpdateManyAsync(IEnumerable<TEntity> entities, Action<TEntity> updater, CancellationToken cancellationToken = new())
    {
        // The input is materialized once, so the updater runs exactly once per entity and the
        // returned array holds the same instances.
        var entitiesArray = entities as TEntity[] ?? entities.ToArray();
        foreach (var entity in entitiesArray)
        {
            updater(entity);
        }

        // One SaveChanges covers every entity; an empty input still calls it. Entities that are
        // not tracked are changed in memory only.
        await DbContext.SaveChangesAsync(cancellationToken);
        return entitiesArray;
    }

    #endregion
    #region Generic

    /// <summary>
    /// Given a predicate, it performs a select over the table.
    /// If there is any match, that entity will be returned (In this case, no update will be performed on the database)
    /// If there ins't any match, a new instance will be created with the given constrained values
    /// </summary>
    /// <param name="predicate">a function where the parameter is the current <see cref="TEntity"/> value  and the return type is <see cref="bool"/> </param>
    /// <param name="creator">creator callback used to generate the database instance (if none were found) </param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>An instance of <see cref="TEntity"/>.</returns>
    public async Task<TEntity> GetOrCreateAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> creator, CancellationToken cancellationToken = new())
    {
        // The lookup and the insert are two separate round trips, with no transaction or lock
        // between them. When a match exists, the creator is never called and no create hooks run.
        var entity = await GetOneAsync(predicate, cancellationToken);
        return entity ?? await CreateAsync(creator, cancellationToken);
    }

    /// <summary>
    /// Given a predicate, it performs a select over the table.
    /// If there is any match, the first entity will be returned (in this case, no update will be performed on the database) - if there ins't any match, a new instance will be created with the given constrained values
    /// </summary>
    /// <param name="predicate">a function where the parameter is the current <see cref="TEntity"/> value  and the return type is <see cref="bool"/> </param>
    /// <param name="entity">An instance of <see cref="TEntity"/> type, that will be used as a place-holder</param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>An instance of <see cref="TEntity"/>.</returns>
    public async Task<TEntity> GetOrCreateAsync(Expression<Func<TEntity, bool>> predicate, TEntity entity, CancellationToken cancellationToken = new())
    {
        // When a match exists, the given entity is not added or tracked, and the stored entity is
        // returned instead.
        var value = await GetOneAsync(predicate, cancellationToken);
        return value is not null ? value : await CreateAsync(entity, cancellationToken);
    }

    /// <summary>
    /// Checks if any entity which matches the given predicate exists
    /// </summary>
    /// <param name="predicate">a function where the parameter is the current <see cref="TEntity"/> value and the return type is <see cref="bool"/></param>
    /// <param name="cancellationToken">The <see cref="CancellationToken"/> which allows operation propagation and graceful cancellation.</param>
    /// <returns>TRUE if the value exists, FALSE otherwise</returns>
    public Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = new()) => AsSet().AnyAsync(predicate, cancellationToken);
    #endregion
}

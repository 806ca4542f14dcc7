using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Abstractions.Repository.Middlewares;
using Aldavo.Labs.Abstractions.Repository.Models;

namespace Aldavo.Labs.Abstractions.Repository.Contracts;

/// <summary>
/// Generic data-access contract over a single entity set, where TEntity must be a reference type so
/// it can be tracked by an Entity Framework Core DbContext. Reads, projections and mapping go
/// through the exposed Mapper, so every TResult or TSource used with it needs a mapping profile
/// configured on that mapper. Create and delete calls are expected to pass through the create and
/// delete middleware contracts declared in the Middlewares namespace. Overloads taking a builder
/// receive the raw DbSet, so a builder that returns null yields the Empty query rather than the
/// default query. Key-based overloads accept an untyped object key and document a
/// KeyInvalidException when that key is null or does not fit the entity.
/// </summary>
public interface IBaseRepository<TEntity>
    where TEntity : class
{
    /// <summary>Creates a new entity of type <see cref="TEntity"/></summary>
    /// <param name="entity">Instance of <see cref="TEntity"/></param>
    /// <param name="cancellationToken">A token to invoke a task cancellation request.</param>
    /// <returns>Entity instance after update, if any field should be computed, it will be refreshed in the client instance.</returns>
    /// <exception cref="EntityException.AlreadyExists{TKey, TEntity}">Exception will be thrown if entity already exists.</exception>
    /// <exception cref="KeyInvalidException{TEntity}">Exception will be thrown if provided key is null of not valid.</exception>
    Task<TEntity> CreateAsync(TEntity entity, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="CreateAsync(TEntity,CancellationToken)"/>
    Task<IEnumerable<TEntity>> CreateAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="CreateAsync(TEntity,CancellationToken)"/>
    Task<TEntity> CreateAsync(Action<TEntity> creator, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="CreateAsync(TEntity,CancellationToken)"/>
    Task<TEntity> CreateFromAsync<T>(T model, CancellationToken cancellationToken = default)
        where T : class;

    /// <inheritdoc cref="CreateAsync(TEntity,CancellationToken)"/>
    Task<IEnumerable<TEntity>> CreateFromAsync<T>(IEnumerable<T> models, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns the <see cref="DbContext"/> in use by the current repository
    /// and returns the instance associated with the provided type. 
    /// </summary>
    /// <typeparam name="T">Type of service to retrieve</typeparam>
    T GetService<T>();

    /// <summary>
    /// Returns the <see cref="DbContext"/> in use by the current repository
    /// and returns the instance associated with the provided type.
    /// This method is different from the <see cref="GetService{T}"/> because
    /// if it is unable to resolve type <see cref="T"/> will throw an <see cref="InvalidOperationException"/>.
    /// </summary>
    /// <typeparam name="T">Type of service to retrieve</typeparam>
    /// <exception cref="InvalidOperationException">Exception thrown if it is unable to provide the given type.</exception>
    T GetRequiredService<T>();

    /// <summary>Returns a query containing the result of this</summary>
    IQueryable<TEntity> Query();

    /// <summary>Allows to create a custom query using provided</summary>
    /// <param name="builder">
    /// Function used to define the query to be executed.
    /// By default, it the method will invoke the <see cref="Query()"/> method.
    /// Then, if the builder is not null, the <see cref="Query()"/> result will be used as a
    /// parameter of the builder's invocation.
    /// If the builder method return <c>null</c>, the <see cref="Empty"/> query is returned.
    /// </param>
    IQueryable<TEntity> Query(Func<DbSet<TEntity>, IQueryable<TEntity>> builder);

    /// <summary>Returns an empty queriable object</summary>
    IQueryable<TEntity> Empty();

    /// <summary>Allows to project an entity to a given <see cref="TResult"/> type in query form.</summary>
    /// <param name="queryConfiguration">
    /// An optional query configuration, it will be executed on the query made using
    /// the <see cref="Query()"/> method between the result and the projection operation.
    /// </param>
    /// <typeparam name="TResult">
    /// The destination type <see cref="TResult"/> must have a <see cref="Profile"/> registered with
    /// the <see cref="Mapper"/> exposed by this <see cref="IBaseRepository{TEntity}"/>.
    /// </typeparam>
    IQueryable<TResult> ProjectQueryTo<TResult>(Func<IQueryable<TEntity>, IQueryable<TEntity>> queryConfiguration);

    /// <summary>Allows to project an entity to a given <see cref="TResult"/> type in query form.</summary>
    /// <param name="query">The query that is supposed to be executed to retrieve <see cref="TResult"/> entity.</param>
    /// <typeparam name="TResult">
    /// The destination type <see cref="TResult"/> must have a <see cref="Profile"/> registered with
    /// the <see cref="Mapper"/> exposed by this <see cref="IBaseRepository{TEntity}"/>.
    /// </typeparam>
    IQueryable<TResult> ProjectQueryTo<TResult>(IQueryable<TEntity> query);

    /// <summary>Allow to map an instance of <see cref="TEntity"/> to a given type using</summary>
    /// <typeparam name="TResult">
    /// The destination type <see cref="TResult"/> must have a <see cref="Profile"/> registered with
    /// the <see cref="Mapper"/> exposed by this <see cref="IBaseRepository{TEntity}"/>.
    /// </typeparam>
    IEnumerable<TResult> MapTo<TResult>(IEnumerable<TEntity> entities);

    /// <inheritdoc cref="MapTo{TResult}(System.Collections.Generic.IEnumerable{TEntity})"/>
    TResult MapTo<TResult>(TEntity entity);

    /// <summary>Provides the instance of the mapper used by the repository</summary>
    IMapper Mapper { get; }

    /// <summary>Deletes a resource based on the provided key</summary>
    /// <param name="key">Entity key, see <see cref="PrimaryKeyAttribute"/> for an optional keyword</param>
    /// <returns>
    /// <c>true</c> if an entity has been deleted, <c>false</c> if no entities matches
    /// the given key.
    /// </returns>
    /// <exception cref="KeyInvalidException{TEntity}">Exception will be thrown if provided key is null of not valid.</exception>
    Task<bool> DeleteOneAsync(object key, CancellationToken cancellationToken = default);

    /// <summary>Deletes all entities which matches the predicate.</summary>
    /// <param name="predicate">Predicate used to filter entities.</param>
    /// <param name="cancellationToken">A token to invoke a task cancellation request.</param>
    /// <returns>
    /// <c>true</c> if an entity has been deleted, <c>false</c> if no entities matches
    /// the given predicate.
    /// </returns>
    Task<bool> DeleteOneAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
    
    /// <summary>Deletes a resource based on the given instance</summary>
    /// <param name="entity">Instance of the entity</param>
    /// <param name="cancellationToken">A token to invoke a task cancellation request.</param>
    /// <returns><c>true</c> if the entity has been, <c>false</c> otherwise</returns>
    /// <remarks>If a request with the given entity fail, it will fallback to a
    /// <see cref="DeleteOneAsync(object, CancellationToken)"/> request to make sure
    /// to delete the record.</remarks>
    Task<bool> DeleteOneAsync([NotNullWhen(true)] TEntity entity, CancellationToken cancellationToken = default);

    /// <summary>Deletes all available entities; or entities matching an optional predicate</summary>
    /// <param name="cancellationToken">A token to invoke a task cancellation request.</param>
    /// <returns>The number of entities affected by the deletion instruction</returns>
    Task<int> DeleteManyAsync(CancellationToken cancellationToken = default);

    /// <inheritdoc cref="DeleteManyAsync(CancellationToken)"/>
    /// <param name="predicate">Predicate used to filter entities.</param>
    Task<int> DeleteManyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="DeleteManyAsync(CancellationToken)"/>
    /// <param name="entities">Provides a selection of entities to be deleted</param>
    Task<int> DeleteManyAsync(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default);

    /// <summary>Allow to check if entities matches the provided predicate </summary>
    Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

    /// <summary>Allows to retrieve a resource based on the given key</summary>
    /// <param name="key">Entity key, see <see cref="PrimaryKeyAttribute"/> for an optional keyword</param>
    /// <remarks>
    /// <para><i>This method does ignore all removed and fake deleted entities.</i></para>
    /// </remarks>
    /// <exception cref="KeyInvalidException{TEntity}">Exception will be thrown if provided key is null of not valid.</exception>
    Task<TEntity> GetOneAsync(object key, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOneAsync(object,CancellationToken)"/>
    /// <param name="predicate">Optional predicate to execute when querying</param>
    Task<TEntity> GetOneAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOneAsync(System.Linq.Expressions.Expression{System.Func{TEntity,bool}},CancellationToken)"/>
    /// <param name="builder">
    /// Function used to define the query to execute.
    /// By default, it the method will invoke the <see cref="Query()"/> method.
    /// Then, if the builder is not null, the <see cref="Query()"/> result will be used as a
    /// parameter of the builder's invocation.
    /// If the builder method return <c>null</c>, the <see cref="Empty"/> query is returned.
    /// </param>
    Task<TEntity> GetOneAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> builder,
        CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOneAsync(System.Linq.Expressions.Expression{System.Func{TEntity,bool}},CancellationToken)"/>
    /// <typeparam name="TResult">
    /// The destination type <see cref="TResult"/> must have a <see cref="Profile"/> registered with
    /// the <see cref="IMapper"/> exposed by this <see cref="IBaseRepository{TEntity}"/>.
    /// </typeparam>
    Task<TResult> GetOneAsync<TResult>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOneAsync(System.Linq.Expressions.Expression{System.Func{TEntity,bool}},System.Func{Microsoft.EntityFrameworkCore.DbSet{TEntity},System.Linq.IQueryable{TEntity}},CancellationToken)"/>
    /// <typeparam name="TResult">
    /// The destination type <see cref="TResult"/> must have a <see cref="Profile"/> registered with
    /// the <see cref="AutoMapper.IMapper"/> exposed by this <see cref="IBaseRepository{TEntity}"/>.
    /// </typeparam>
    Task<TResult> GetOneAsync<TResult>(Expression<Func<TEntity, bool>> predicate,
        Func<DbSet<TEntity>, IQueryable<TEntity>> builder, CancellationToken cancellationToken = default);

    /// <summary>Allows to retrieve a selection of <see cref="TEntity"/></summary>
    /// <param name="cancellationToken">A token to invoke a task cancellation request.</param>
    /// <returns>A filtered instance based on the implementation of the <c>Soft Delete</c> pattern</returns>
    Task<IEnumerable<TEntity>> GetManyAsync(CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetManyAsync(CancellationToken)"/>
    /// <param name="predicate">Predicate to execute</param>
    Task<IEnumerable<TEntity>> GetManyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
    
    /// <inheritdoc cref="GetManyAsync(CancellationToken)"/>
    /// <param name="predicate">Predicate to execute</param>
    /// <param name="builder">Function used to customize the query</param>
    Task<IEnumerable<TEntity>> GetManyAsync(Expression<Func<TEntity, bool>> predicate,
        Func<DbSet<TEntity>, IQueryable<TEntity>> builder, CancellationToken cancellationToken = default);
    
    /// <inheritdoc cref="GetManyAsync(CancellationToken)"/>
    /// <typeparam name="TResult">
    /// The destination type <see cref="TResult"/> must have a <see cref="Profile"/> registered with
    /// the <see cref="AutoMapper.IMapper"/> exposed by this <see cref="IBaseRepository{TEntity}"/>.
    /// </typeparam>
    Task<IEnumerable<TResult>> GetManyAsync<TResult>(CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetManyAsync(CancellationToken)"/>
    /// <typeparam name="TResult">
    /// The destination type <see cref="TResult"/> must have a <see cref="Profile"/> registered with
    /// the <see cref="AutoMapper.IMapper"/> exposed by this <see cref="IBaseRepository{TEntity}"/>.
    /// </typeparam>
    /// <param name="predicate">Predicate to execute</param>
    Task<IEnumerable<TResult>> GetManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate,
        CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetManyAsync(CancellationToken)"/>
    /// <typeparam name="TResult">
    /// The destination type <see cref="TResult"/> must have a <see cref="Profile"/> registered with
    /// the <see cref="AutoMapper.IMapper"/> exposed by this <see cref="IBaseRepository{TEntity}"/>.
    /// </typeparam>
    /// <param name="query">Custom query to execute</param>
    Task<IEnumerable<TResult>> GetManyAsync<TResult>(IQueryable<TEntity> query, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetManyAsync(CancellationToken)"/>
    /// <param name="queryConfiguration">Function used to customize the query</param>
    /// <typeparam name="TResult">
    /// The destination type <see cref="TResult"/> must have a <see cref="Profile"/> registered with
    /// the <see cref="AutoMapper.IMapper"/> exposed by this <see cref="IBaseRepository{TEntity}"/>.
    /// </typeparam>
    Task<IEnumerable<TResult>> GetManyAsync<TResult>(Func<IQueryable<TEntity>, IQueryable<TEntity>> queryConfiguration, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update a resource with the provided instances, where <see cref="TSource"/> is a model
    /// that provide keywords used to map fields to the entity's one.
    /// </summary>
    /// <exception cref="KeyInvalidException{TEntity}">Exception will be thrown if provided key is null of not valid.</exception>
    Task<TEntity> UpdateOneAsync(object key, Action<TEntity> updater, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="UpdateOneAsync(object,System.Action{TEntity},System.Threading.CancellationToken)"/>
    Task<TEntity> UpdateOneAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updater, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="UpdateOneAsync(object,System.Action{TEntity},System.Threading.CancellationToken)"/>
    Task<TEntity> UpdateOneAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> builder, Action<TEntity> updater, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="UpdateOneAsync(object,System.Action{TEntity},System.Threading.CancellationToken)"/>
    Task<TEntity> UpdateOneAsync(TEntity entity, Action<TEntity> updater, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="UpdateOneAsync(object,System.Action{TEntity},System.Threading.CancellationToken)"/>
    /// <param name="model">Provide the model, used to populate values</param>
    /// <param name="key">Entities key, <see cref="PrimaryKeyAttribute"/> for an optional keyword</param>
    /// <typeparam name="TSource">
    /// <see cref="TSource"/> must contain the same field as <see cref="TEntity"/>, if a property is marked
    /// with an <see cref="PrimaryKeyAttribute"/> it will be considered like a key when provided through
    /// this model.
    /// </typeparam>
    /// <exception cref="KeyInvalidException{TEntity}">Exception will be thrown if provided key is null of not valid.</exception>
    Task<TEntity> UpdateOneAsync<TSource>(object key, TSource model, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="UpdateOneAsync(object,System.Action{TEntity},System.Threading.CancellationToken)"/>
    /// <param name="model">Provide the model, used to populate values</param>
    /// <param name="predicate">Optional keys that can be used to prevent keys from being updated</param>
    Task<TEntity> UpdateOneAsync<TSource>(Expression<Func<TEntity, bool>> predicate, TSource model, CancellationToken cancellationToken = default);
    
    /// <inheritdoc cref="UpdateOneAsync(object,System.Action{TEntity},System.Threading.CancellationToken)"/>
    /// <param name="model">Provide the model, used to populate values</param>
    /// <param name="entity">Optional instance, if the instance is not <c>null</c> the instance is used and not queried</param>
    Task<TEntity> UpdateOneAsync<TSource>(TEntity entity, TSource model, CancellationToken cancellationToken = default);

    /// <summary>
    /// Provide a way to update all resources with the provided instances, where <see cref="TSource"/> is a model
    /// that provide keywords used to map fields to the entity's one.
    /// </summary>
    /// <returns>A collection containing all entities that has been updated.</returns>
    Task<IEnumerable<TEntity>> UpdateManyAsync(Action<TEntity> updater, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="UpdateManyAsync(System.Action{TEntity},System.Threading.CancellationToken)"/>
    Task<IEnumerable<TEntity>> UpdateManyAsync(Expression<Func<TEntity, bool>> predicate , Action<TEntity> updater, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="UpdateManyAsync(System.Action{TEntity},System.Threading.CancellationToken)"/>
    Task<IEnumerable<TEntity>> UpdateManyAsync(IEnumerable<TEntity> entities , Action<TEntity> updater, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Execute a given selector query, if no entity are found a new one is created using the
    /// <see cref="Creators.INewEntityCreator{TEntity}.CreateDefault"/> method and returned as usual.
    /// </summary>
    /// <param name="predicate">Search criteria</param>
    Task<TEntity> GetOrCreateAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> creator, CancellationToken cancellationToken = default);

    /// <inheritdoc cref="GetOrCreateAsync(System.Linq.Expressions.Expression{System.Func{TEntity,bool}},Action{TEntity},System.Threading.CancellationToken)"/>
    Task<TEntity> GetOrCreateAsync(Expression<Func<TEntity, bool>> predicate, TEntity entity, CancellationToken cancellationToken = default);
}

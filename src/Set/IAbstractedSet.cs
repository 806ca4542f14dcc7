using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Abstractions.Repository.Query;

namespace Aldavo.Labs.Abstractions.Repository.Set;

/// <summary>
///     Define a typed Set Repository with CRUD capabilities
/// </summary>
/// <typeparam name="TEntity">The stored entity type</typeparam>
public partial interface IAbstractedSet<TEntity>
    where TEntity : class
{
    #region CRUD Operations

    #region CREATE

    /// <summary>
    ///     Create a group of new entities
    /// </summary>
    /// <param name="dtoModels">A list of dto models used to create a new entity mapped through AgileMapper</param>
    ///
    /// <returns>List of stored entities</returns>
    /// <remarks>
    ///     <b>If the model passed is already a <see cref="TEntity"/>, it will be used as it is and the mapping action will be skipped.</b>
    /// </remarks>
    Task<IEnumerable<TEntity>> CreateAsync<TDto>(
        IEnumerable<TDto> dtoModels,
        CancellationToken cancellationToken = default
    ) where TDto : class;

    /// <summary>
    ///     Create a new entity
    /// </summary>
    /// <param name="dtoModel">
    ///     A dto model used to create a new entity mapped through AgileMapper
    /// </param>
    /// <returns>Stored entity</returns>
    /// <remarks>
    ///     <b>If the model passed is already a <see cref="TEntity"/>, it will be used as it is and the mapping action will be skipped.</b>
    /// </remarks>
    Task<TEntity> CreateAsync<TDto>(
        TDto dtoModel,
        CancellationToken cancellationToken = default
    ) where TDto : class;

    /// <summary>
    ///     Create a new entity
    /// </summary>
    /// <param name="createAction">Configure the new entity before save it into database.</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>Stored entity</returns>
    Task<TEntity> CreateAsync(
        Action<TEntity> createAction,
        CancellationToken cancellationToken = default
    );

    #endregion

    #region READ

    /// <summary>
    ///     Define an empty queryable
    /// </summary>
    /// <returns>An empty IQueryable</returns>
    IQueryable<TEntity> Empty();

    /// <summary>
    ///     Get an <see cref="IQueryable{TEntity}"/> that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    ///
    /// <returns>A promise that resolve into a list of entities</returns>
    IQueryable<TEntity> AsQueryable(
        Expression<Func<TEntity, bool>>? predicate
    );

    /// <summary>
    ///     Get an <see cref="IQueryable{TEntity}"/> that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="setConfig">Configure the result set</param>
    ///
    /// <returns>A promise that resolve into a list of entities</returns>
    IQueryable<TEntity> AsQueryable(
        Expression<Func<TEntity, bool>>? predicate,
        Func<DbSet<TEntity>, IQueryable<TEntity>>? setConfig
    );

    /// <summary>
    ///     Get an <see cref="IQueryable{TResult}"/> that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    ///
    /// <typeparam name="TResult">
    ///     Define the returned object type
    /// </typeparam>
    ///
    /// <returns>A promise that resolve into a list of entities</returns>
    IQueryable<TResult> AsQueryable<TResult>(
        Expression<Func<TEntity, bool>>? predicate
    );

    /// <summary>
    ///     Get an <see cref="IQueryable{TResult}"/> that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="setConfig">Configure the result set</param>
    ///
    /// <typeparam name="TResult">
    ///     Define the returned object type
    /// </typeparam>
    ///
    /// <returns>A promise that resolve into a list of entities</returns>
    IQueryable<TResult> AsQueryable<TResult>(
        Expression<Func<TEntity, bool>>? predicate,
        Func<DbSet<TEntity>, IQueryable<TEntity>>? setConfig
    );

    /// <summary>
    ///     Get all entities that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into a list of entities</returns>
    Task<IEnumerable<TEntity>> GetManyAsync(
        Expression<Func<TEntity, bool>> predicate,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Get all entities that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="setConfig">Configure the result set</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into a list of entities</returns>
    Task<IEnumerable<TEntity>> GetManyAsync(
        Expression<Func<TEntity, bool>> predicate,
        Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Get the first entity that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into the required entity</returns>
    Task<TEntity?> GetOneAsync(
        Expression<Func<TEntity, bool>> predicate,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Get the first entity that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="setConfig">Configure the result set</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into the required entity</returns>
    Task<TEntity?> GetOneAsync(
        Expression<Func<TEntity, bool>> predicate,
        Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Get an entity by primary key
    /// </summary>
    /// <param name="referenceKey">Primary key of the entity</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>Null or the asked entity</returns>
    /// <remarks> An Exception will be thrown if Entity doesn't define a unique primary key.</remarks>
    Task<TEntity?> GetOneAsync(
        object referenceKey,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    /// Get the primary key value of an entity
    /// </summary>
    /// <param name="entity">The entity whose key is read</param>
    ///
    /// <typeparam name="T">Returned key value type. Throw an exception if the returned value can'be cast into the desired structure.</typeparam>
    /// <returns>Primary key value</returns>
    /// <exception cref="InvalidOperationException"/>
    /// <exception cref="StrongTypingException"/>
    T GetEntityKey<T>(TEntity entity);

    /// <summary>
    ///     Get the projected version of all entities that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <typeparam name="TResult">Projection model</typeparam>
    /// <returns>A promise that resolve into a list of projected entities</returns>
    Task<IEnumerable<TResult>> SelectManyAsync<TResult>(
        Expression<Func<TEntity, bool>> predicate,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Get the projected version of all entities that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="setConfig">Configure the result set</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <typeparam name="TResult">Projection model</typeparam>
    /// <returns>A promise that resolve into a list of projected entities</returns>
    Task<IEnumerable<TResult>> SelectManyAsync<TResult>(
        Expression<Func<TEntity, bool>> predicate,
        Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Get the projected version of all entities that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="selector">Define a projection model selector</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <typeparam name="TResult">Projection model</typeparam>
    /// <returns>A promise that resolve into a list of projected entities</returns>
    Task<IEnumerable<TResult>> SelectManyAsync<TResult>(
        Expression<Func<TEntity, bool>> predicate,
        Func<TEntity, TResult> selector,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Get the projected version of all entities that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="selector">Define a projection model selector</param>
    /// <param name="setConfig">Configure the result set</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <typeparam name="TResult">Projection model</typeparam>
    /// <returns>A promise that resolve into a list of projected entities</returns>
    Task<IEnumerable<TResult>> SelectManyAsync<TResult>(
        Expression<Func<TEntity, bool>> predicate,
        Func<TEntity, TResult> selector,
        Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig,
        CancellationToken cancellationToken = default
    );

    #endregion

    #region UPDATE

    /// <summary>
    ///     Update all entities that match the asked <paramref name="predicate"/> applying the changes defined by the provided action.
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="updateAction">Define the action to be performed to each entity found</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into a list of modified entities</returns>
    Task<IEnumerable<TEntity>> UpdateManyAsync(
        Expression<Func<TEntity, bool>> predicate,
        Action<TEntity> updateAction,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Update all entities that match the asked <paramref name="predicate"/> applying the changes stored inside the provided <paramref name="dtoModel"/>.
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="dtoModel">A dto model that will be applied over the updated entities mapped through AgileMapper</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into a list of modified entities</returns>
    Task<IEnumerable<TEntity>> UpdateManyAsync<TDto>(
        Expression<Func<TEntity, bool>> predicate,
        TDto dtoModel,
        CancellationToken cancellationToken = default
    ) where TDto : class;

    /// <summary>
    ///     Update the first entity that match the asked <paramref name="predicate"/> applying the changes defined by the provided action.
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="updateAction">Define the action to be performed to the entity found</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into the modified entity</returns>
    Task<TEntity?> UpdateOneAsync(
        Expression<Func<TEntity, bool>> predicate,
        Action<TEntity> updateAction,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Update the entity with the asked <paramref name="referenceKey"/> applying the changes defined by the provided action.
    /// </summary>
    /// <param name="referenceKey">Entity's primary key</param>
    /// <param name="updateAction">Define the action to be performed to the entity found</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into the modified entity</returns>
    Task<TEntity?> UpdateOneAsync(
        object referenceKey,
        Action<TEntity> updateAction,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Update the first entity that match the asked <paramref name="predicate"/> applying the changes stored on the provided <paramref name="dtoModel"/>.
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="dtoModel">A dto model that will be applied over the updated entities mapped through AgileMapper</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into the modified entity</returns>
    Task<TEntity?> UpdateOneAsync<TDto>(
        Expression<Func<TEntity, bool>> predicate,
        TDto dtoModel,
        CancellationToken cancellationToken = default
    ) where TDto : class;

    /// <summary>
    ///     Update the entity with the asked <paramref name="referenceKey"/> applying the changes stored inside the provided <paramref name="dtoModel"/>.
    /// </summary>
    /// <param name="referenceKey">Entity's primary key</param>
    /// <param name="dtoModel">A dto model that will be applied over the updated entities mapped through AgileMapper</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into the modified entity</returns>
    Task<TEntity?> UpdateOneAsync<TDto>(
        object referenceKey,
        TDto dtoModel,
        CancellationToken cancellationToken = default
    ) where TDto : class;

    #endregion

    #region DELETE

    /// <summary>
    ///     Delete all entities that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into the number of affected rows</returns>
    Task<int> DeleteManyAsync(
        Expression<Func<TEntity, bool>> predicate,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Delete an entity with the asked <paramref name="referenceKey"/>
    /// </summary>
    /// <param name="referenceKey">Entity's primary key</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into a boolean. "True" if the deletion was successful, "false" otherwise.</returns>
    /// <remarks>An <see cref="InvalidOperationException"/> will be thrown if the entity has not a valid primary key configuration.</remarks>
    Task<bool> DeleteOneAsync(
        object referenceKey,
        CancellationToken cancellationToken = default
    );

    /// <summary>
    ///     Delete the first entity that match the asked <paramref name="predicate"/>
    /// </summary>
    /// <param name="predicate">Define a condition</param>
    /// <param name="cancellationToken">Propagate notification that synchronization of field values and StoreValueGenerators should be canceled.</param>
    ///
    /// <returns>A promise that resolve into a boolean. "True" if the deletion was successful, "false" otherwise or the required entity was not found.</returns>
    Task<bool> DeleteOneAsync(
        Expression<Func<TEntity, bool>> predicate,
        CancellationToken cancellationToken = default
    );

    #endregion

    #endregion
}

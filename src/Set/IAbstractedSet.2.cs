using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace Aldavo.Labs.Abstractions.Repository.Set;

public interface IAbstractedSet<TEntity> where TEntity : class
{
    /// <summary>
    /// Reads the entity's key as T; may return default, for example when no single key exists.
    /// </summary>
    [return: MaybeNull]
    public T GetEntityKey<T>(TEntity entity);

    /// <summary>
    /// Yields a query with no rows, for callers that must return a queryable even when there is
    /// nothing to match.
    /// </summary>
    public IQueryable<TEntity> Empty();

    public IQueryable<TEntity> AsQueryable(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// setConfig receives the DbSet and returns the base query, such as one with includes, before
    /// the predicate is applied.
    /// </summary>
    public IQueryable<TEntity> AsQueryable(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig);

    /// <summary>
    /// TResult overloads project the filtered entities into another type instead of returning them.
    /// </summary>
    public IQueryable<TResult> AsQueryable<TResult>(Expression<Func<TEntity, bool>> predicate);

    public IQueryable<TResult> AsQueryable<TResult>(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig);

    public Task<IEnumerable<TEntity>> GetManyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

    public Task<IEnumerable<TEntity>> GetManyAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig, CancellationToken cancellationToken = default);

    public Task<IEnumerable<TResult>> SelectManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

    public Task<IEnumerable<TResult>> SelectManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig, CancellationToken cancellationToken = default);

    /// <summary>
    /// The selector is a compiled delegate rather than an expression, so it cannot be translated
    /// into the database query.
    /// </summary>
    public Task<IEnumerable<TResult>> SelectManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate, Func<TEntity, TResult> selector, CancellationToken cancellationToken = default);

    public Task<IEnumerable<TResult>> SelectManyAsync<TResult>(Expression<Func<TEntity, bool>> predicate, Func<TEntity, TResult> selector, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig, CancellationToken cancellationToken = default);

    public Task<TEntity?> GetOneAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

    public Task<TEntity?> GetOneAsync(Expression<Func<TEntity, bool>> predicate, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig, CancellationToken cancellationToken = default);

    /// <summary>
    /// referenceKey holds the primary-key value; a null result means no row matched.
    /// </summary>
    public Task<TEntity?> GetOneAsync(object referenceKey, CancellationToken cancellationToken = default);

    public Task<TEntity?> GetOneAsync(object referenceKey, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig, CancellationToken cancellationToken = default);

    /// <summary>
    /// DTOs are mapped onto new entities, one entity for each model passed in.
    /// </summary>
    public Task<IEnumerable<TEntity>> CreateAsync<TDto>(IEnumerable<TDto> dtoModels, CancellationToken cancellationToken = default) where TDto : class;

    public Task<TEntity?> CreateAsync<TDto>(TDto dtoModel, CancellationToken cancellationToken = default) where TDto : class;

    /// <summary>
    /// The action fills in a new entity before it is saved; null is returned when nothing was
    /// created.
    /// </summary>
    public Task<TEntity?> CreateAsync(Action<TEntity> createAction, CancellationToken cancellationToken = default);

    public Task<IEnumerable<TEntity>> UpdateManyAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updateAction, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every entity matching the predicate receives the values mapped from the same DTO.
    /// </summary>
    public Task<IEnumerable<TEntity>> UpdateManyAsync<TDto>(Expression<Func<TEntity, bool>> predicate, TDto dtoModel, CancellationToken cancellationToken = default) where TDto : class;

    /// <summary>
    /// Returns null when no entity matches, so callers can tell a missing record from a successful
    /// update.
    /// </summary>
    public Task<TEntity?> UpdateOneAsync(Expression<Func<TEntity, bool>> predicate, Action<TEntity> updateAction, CancellationToken cancellationToken = default);

    public Task<TEntity?> UpdateOneAsync(object referenceKey, Action<TEntity> updateAction, CancellationToken cancellationToken = default);

    public Task<TEntity?> UpdateOneAsync<TDto>(Expression<Func<TEntity, bool>> predicate, TDto dtoModel, CancellationToken cancellationToken = default) where TDto : class;

    public Task<TEntity?> UpdateOneAsync<TDto>(object referenceKey, TDto dtoModel, CancellationToken cancellationToken = default) where TDto : class;

    /// <summary>
    /// The result is the number of rows removed; zero means the predicate matched nothing.
    /// </summary>
    public Task<int> DeleteManyAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);

    /// <summary>
    /// False means no entity was found for the key, so nothing was deleted.
    /// </summary>
    public Task<bool> DeleteOneAsync(object referenceKey, CancellationToken cancellationToken = default);

    public Task<bool> DeleteOneAsync(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken = default);
}

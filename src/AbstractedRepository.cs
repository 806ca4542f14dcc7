using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Abstractions.Repository.Query;
using Aldavo.Labs.Abstractions.Repository.Set;

namespace Aldavo.Labs.Abstractions.Repository;

/// <summary>
///     Define a repository with basic CRUD and Query operations.
/// </summary>
/// <typeparam name="TEntity">The specific entity type stored by this repository</typeparam>
/// <typeparam name="TDbContext">Define the <see cref="DbContext"/> which this entity depends on</typeparam>
public abstract class AbstractedRepository<TEntity, TDbContext> : IAbstractedRepository<TEntity>
    where TEntity : class
    where TDbContext : DbContext
{
    /// <summary>
    ///     Define the Database context
    /// </summary>
    protected readonly TDbContext DbContext;

    /// <summary>
    ///     Create a new repository and attach it to the provided <see cref="DbContext"/>
    /// </summary>
    /// <param name="dbContext">Database context</param>
    protected AbstractedRepository(TDbContext dbContext)
    {
        // The context is shared by both sub-contexts, so changes saved through Set are visible to
        // Query and tracked by the same change tracker.
        DbContext = dbContext;
        // Query wraps the raw DbSet and applies no predicate of its own, so it exposes every row
        // of TEntity.
        Query = new AbstractedQuery<TEntity>(DbContext.Set<TEntity>());
        // Set receives this repository before the constructor finishes, so it must not call back
        // into Set or Query while it is being built.
        Set = new AbstractedSet<TEntity, TDbContext>(dbContext, this);
    }

    /// <summary>
    /// Define a sub-context that offers CRUD capabilities
    /// </summary>
    public IAbstractedSet<TEntity> Set { get; }

    /// <summary>
    /// Define a sub-context that provide abstracted query capabilities
    /// </summary>
    public IAbstractedQuery<TEntity> Query { get; }
}

/*
 * Holds the entity's DbSet, which AbstractedRepository's constructor passes in, and exposes it
 * unchanged as Factory.
 */
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Labs.Abstractions.Repository.Query;

internal class AbstractedQuery<TEntity> : IAbstractedQuery<TEntity>
    where TEntity : class 
{
    public AbstractedQuery(DbSet<TEntity> factory) =>
        Factory = factory;

    public DbSet<TEntity> Factory { get; }
}

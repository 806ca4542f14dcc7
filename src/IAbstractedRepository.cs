/*
 * Exposes an entity's abstracted set and query wrappers together through two read-only properties.
 */
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Abstractions.Repository.Query;
using Aldavo.Labs.Abstractions.Repository.Set;

namespace Aldavo.Labs.Abstractions.Repository;

public interface IAbstractedRepository<TEntity> where TEntity : class
{
    IAbstractedSet<TEntity> Set { get; }

    IAbstractedQuery<TEntity> Query { get; }
}

/*
 * Exposes the underlying EF Core DbSet for an entity through its Factory property.
 */
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;

namespace Aldavo.Labs.Abstractions.Repository.Query;

public interface IAbstractedQuery<TEntity> where TEntity : class
{
    [DisallowNull]
    DbSet<TEntity> Factory { get; }
}

/*
 * Declares a lookup of one entity by key, where setConfig maps the DbSet to the queryable searched
 * and the result may be null.
 */
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace Aldavo.Labs.Abstractions.Repository.Set;

public partial interface IAbstractedSet<TEntity> where TEntity : class
{
    public Task<TEntity?> GetOneAsync(object referenceKey, Func<DbSet<TEntity>, IQueryable<TEntity>> setConfig, CancellationToken cancellationToken = default);
}

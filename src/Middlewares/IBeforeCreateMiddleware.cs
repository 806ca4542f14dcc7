using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Abstractions.Repository.Models;

namespace Aldavo.Labs.Abstractions.Repository.Middlewares;

/// <summary>
/// Hook called before creation, taking the whole batch of creation descriptors in one call.
/// </summary>
public interface IBeforeCreateMiddleware<TEntity>
    where TEntity : class
{
    /// <summary>Define a middleware that should be executed before a list of entities being created.</summary>
    /// <param name="descriptors">Description of the entity creation parameters.</param>
    /// <param name="dbContext">The active database context.</param>
    Task ExecuteAsync(EntityCreationDescriptor<TEntity>[] descriptors, DbContext dbContext);
}

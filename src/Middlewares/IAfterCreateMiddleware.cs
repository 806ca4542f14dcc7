using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Abstractions.Repository.Models;

namespace Aldavo.Labs.Abstractions.Repository.Middlewares;

/// <summary>
/// Hook called after entities are created, taking the whole batch at once.
/// </summary>
public interface IAfterCreateMiddleware<TEntity>
    where TEntity : class
{
    /// <summary>
    /// Define a middleware that should be executed after an entity being created.
    /// </summary>
    /// <param name="descriptors">List of created entities.</param>
    /// <param name="dbContext">Context associated with the created entities.</param>
    Task ExecuteAsync(EntityCreationDescriptor<TEntity>[] descriptors, DbContext dbContext);
}

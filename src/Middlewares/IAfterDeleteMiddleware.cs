using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Aldavo.Labs.Abstractions.Repository.Middlewares;

/// <summary>
/// Hook called after deletion; it receives the change-tracker entries, not bare entities.
/// </summary>
public interface IAfterDeleteMiddleware<TEntity>
    where TEntity : class
{
    /// <summary>
    /// Define a middleware that should be executed after an entity being deleted.
    /// </summary>
    /// <param name="entries">List of deleted entities.</param>
    /// <param name="dbContext">Context associated with the deleted entities.</param>
    Task ExecuteAsync(EntityEntry<TEntity>[] entries, DbContext dbContext);
}

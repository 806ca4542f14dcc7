using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Aldavo.Labs.Abstractions.Repository.Middlewares;

/// <summary>
/// Hook called before deletion, with change-tracker entries so it can inspect the pending deletes.
/// </summary>
public interface IBeforeDeleteMiddleware<TEntity>
    where TEntity : class
{
    /// <summary>Define a middleware that should be executed before a list of entities being deleted.</summary>
    /// <param name="entries">The entities that are going to be deleted with the associated instruction.</param>
    /// <param name="dbContext">The active database context.</param>
    Task ExecuteAsync(EntityEntry<TEntity>[] entries, DbContext dbContext);
}

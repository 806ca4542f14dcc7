/*
 * Wraps an EF Core DbSet in an AbstractedQuery so callers reach it through IAbstractedQuery.
 */
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Abstractions.Repository.Query;

namespace Aldavo.Labs.Abstractions.Repository.Extensions;

public static class DbSetExtensions
{
    public static IAbstractedQuery<T> Query<T>(this DbSet<T> set) where T : class
    {
        return new AbstractedQuery<T>(set);
    }
}

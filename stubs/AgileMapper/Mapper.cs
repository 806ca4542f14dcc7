// Stand-in for the AgileObjects.AgileMapper package, which the package registry does not serve.
// It holds only the members that AbstractedSet calls and hands the member-by-name mapping on to
// Mapster.
using Mapster;

namespace AgileObjects.AgileMapper;

public static class Mapper
{
    /// <summary>
    /// Starts a mapping from the given source; the target is chosen by ToANew or Over.
    /// </summary>
    public static MappingPlan<TSource> Map<TSource>(TSource source) => new(source);
}

public sealed class MappingPlan<TSource>
{
    private readonly TSource _source;

    internal MappingPlan(TSource source) => _source = source;

    /// <summary>
    /// A new TResult whose members are copied by name from the source.
    /// </summary>
    public TResult ToANew<TResult>() => _source.Adapt<TResult>();

    /// <summary>
    /// The source's members written over the existing target, which is returned.
    /// </summary>
    public TTarget Over<TTarget>(TTarget target) => _source.Adapt(target);
}

public static class QueryableExtensions
{
    /// <summary>
    /// Starts a projection of the query; the result type is chosen by To.
    /// </summary>
    public static ProjectionPlan<TSource> Project<TSource>(this IQueryable<TSource> queryable) => new(queryable);
}

public sealed class ProjectionPlan<TSource>
{
    private readonly IQueryable<TSource> _queryable;

    internal ProjectionPlan(IQueryable<TSource> queryable) => _queryable = queryable;

    /// <summary>
    /// A projection built as an expression, so the query provider translates it.
    /// </summary>
    public IQueryable<TResult> To<TResult>() => _queryable.ProjectToType<TResult>();
}

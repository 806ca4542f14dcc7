using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Enums;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Exceptions;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Extensions;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Models;

namespace Aldavo.Labs.Abstractions.Repository.Dynamic;

public class DynamicExpression<T> where T : class
{
    private readonly DynamicRequest _dynamicRequest;
    private readonly IEnumerable<DynamicComparer<T>> _dynamicComparers;

    public DynamicExpression(IQueryCollection queryCollection)
    {
        var (dynamicComparers, dynamicRequest) = SplitQueryCollection(queryCollection);

        _dynamicComparers = dynamicComparers;
        _dynamicRequest = dynamicRequest;
    }

    /// <summary>
    /// Order matters: filter, then distinct, then sort, then skip/take, so paging applies to the
    /// final filtered and sorted set.
    /// </summary>
    public IQueryable<T> RefineQuery(IQueryable<T> query)
    {
        // Apply dynamic filters to query
        query = _dynamicComparers.Aggregate(query, (current, dynamicComparer) =>
            current.Where(dynamicComparer.GetPredicate()));

        // Apply dynamic distinct logic
        if (_dynamicRequest.Distinct is not null)
        {
            var grouping = _dynamicRequest.Distinct.GetPropertyGetter<T>();
            // Keeps one element per distinct key; whether First() per group translates to SQL
            // depends on the provider.
            query = query.GroupBy(grouping).Select(g => g.First());
        }

        // Apply dynamic sorting logic
        if (_dynamicRequest.OrderBy.Any())
        {
            var firstPath = _dynamicRequest.OrderBy.First();
            var nextPaths = _dynamicRequest.OrderBy.Skip(1);
            
            // Only the first path uses OrderBy; the rest must use ThenBy so earlier keys stay
            // primary instead of being replaced.
            var orderable = firstPath.SortDirection is not DynamicSorting.Descending
                ? query.OrderBy(firstPath.GetPropertyGetter<T>())
                : query.OrderByDescending(firstPath.GetPropertyGetter<T>());

            orderable = nextPaths.Aggregate(orderable, (current, next) => next.SortDirection is not DynamicSorting.Descending
                ? current.ThenBy(next.GetPropertyGetter<T>())
                : current.ThenByDescending(next.GetPropertyGetter<T>()));

            query = orderable;
        }
        
        // Apply dynamic skip & take logic
        if (_dynamicRequest.Skip.HasValue) query = query.Skip(_dynamicRequest.Skip.Value);
        // Skip runs before Take, so _Skip=10&_Take=5 returns items 11 to 15.
        if (_dynamicRequest.Take.HasValue) query = query.Take(_dynamicRequest.Take.Value);

        return query;
    }

    private static (IEnumerable<DynamicComparer<T>>, DynamicRequest) SplitQueryCollection(IQueryCollection collection)
    {
        var request = new DynamicRequest();
        var list = new List<DynamicComparer<T>>();
        
        // Reserved keys are matched case-insensitively; any other key is treated as a filter and
        // throws if it names no property of T.
        foreach (var entry in collection)
        {
            // Key-Value action to apply sorting... Key = _OrderBy = sorting fields
            if (GetStringReservedValue(entry, DynamicConstants.QueryKeys.OrderBy, out var orderBy))
            {
                request.OrderBy = orderBy.Split(DynamicConstants.Separators.Paths).Select(p => new DynamicPath(p));
                continue;
            }
            
            // Key-Value action to apply distinct... Key = _Distinct = field to use as distinct value
            if (GetStringReservedValue(entry, DynamicConstants.QueryKeys.Distinct, out var distinctBy))
            {
                request.Distinct = new DynamicPath(distinctBy);
                continue;
            }
            
            // Key-Value action to apply skip... Key = _Skip = items to skip from the query
            if (GetIntReservedValue(entry, DynamicConstants.QueryKeys.Skip, out var skip))
            {
                request.Skip = skip;
                continue;
            }
            
            // Key-Value action to apply take... Key = _Take = items to take from the query
            if (GetIntReservedValue(entry, DynamicConstants.QueryKeys.Take, out var take))
            {
                request.Take = take;
                continue;
            }
            
            // Key-Value action to apply pageSize... Key = _PageSize = items to take from the query (pages)
            if (GetIntReservedValue(entry, DynamicConstants.QueryKeys.PageSize, out var size))
            {
                // PageSize and Page are stored here; RefineQuery applies them through the Skip
                // and Take that DynamicRequest derives from them.
                request.PageSize = size;
                continue;
            }
            
            // Key-Value action to apply page... Key = _Page = page requested
            if (GetIntReservedValue(entry, DynamicConstants.QueryKeys.Page, out var page))
            {
                request.Page = page;
                continue;
            }

            // If the passed key "looks" like a field -> transforms it into a DynamicComparer
            list.Add(new DynamicComparer<T>(entry));
        }

        return (list, request);
    }

    /// <summary>
    /// Returns false only when the key differs; a matching key with repeated or empty values throws
    /// instead of being ignored.
    /// </summary>
    private static bool GetStringReservedValue(KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> entry, string key, [NotNullWhen(true)] out string? value)
    {
        value = null;
        
        // Check if current entry is the one we're looking for...
        if (!string.Equals(entry.Key, key, StringComparison.InvariantCultureIgnoreCase)) return false;

        // It's not possible to use orderBy multiple times at once:
        // ?_OrderBy=foo&_OrderBy=bar is an invalid request
        if (entry.Value.Count > 1)
            throw new MalformedDynamicRequestException(entry.Key, "only one value could be provided at once");

        // Extract current value, if any
        value = entry.Value.FirstOrDefault();
        
        // Prevent provision of invalid empty string: ?_OrderBy=
        return !string.IsNullOrEmpty(value) ? true : throw new MalformedDynamicRequestException(entry.Key, "a valid not empty value must be provided to use this feature");
    }

    /// <summary>
    /// Accepts only integers of at least 1, so zero, negatives and non-numbers all throw.
    /// </summary>
    private static bool GetIntReservedValue(KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> entry, string key, [NotNullWhen(true)] out int? value)
    {
        value = null;
        
        if (!GetStringReservedValue(entry, key, out var stringValue)) return false;
        
        // Prevent provision of invalid non-integer string: ?_Take=notEvenANumber
        if (!int.TryParse(stringValue, out var intValue)) throw new MalformedDynamicRequestException(entry.Key, "a valid integer number must be provided");
        
        // Prevent provision of invalid negative number: ?_Take=-1
        if (intValue < 1) throw new MalformedDynamicRequestException(entry.Key, "a valid positive number must be provided, omit param alternatively");

        value = intValue;
        return true;
    }
}

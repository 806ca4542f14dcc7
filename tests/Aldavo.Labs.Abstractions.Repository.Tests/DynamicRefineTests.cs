/*
 * Tests DynamicRefine, which takes a query string parsed the way ASP.NET Core fills Request.Query
 * and applies filters, ordering, paging and distinct to the repository query. Every test that has
 * data uses SeedCatalogue's four products. Refine sorts the resulting names, so filter checks do
 * not depend on row order, while the ordering tests read Refined directly to check order.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Exceptions;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Extensions;

namespace Aldavo.Labs.Abstractions.Repository.Tests;

public class DynamicRefineTests
{
    // The query string applied as a controller applies Request.Query
    private static IQueryable<Product> Refined(Shop shop, string queryString) =>
        shop.Repository.Query().DynamicRefine(new QueryCollection(QueryHelpers.ParseQuery(queryString)));

    // The names of the rows that the query string keeps, sorted
    private static string[] Refine(Shop shop, string queryString) =>
        Refined(shop, queryString).Select(p => p.Name).AsEnumerable().Order().ToArray();

    [Fact]
    public void DynamicRefine_FiltersAndOrdersByTheQueryString()
    {
        using var shop = new Shop();
        shop.SeedCatalogue();

        // Saw and Drill are the only Tool products, since Tool is Category's default; -price puts
        // Drill (80) before Saw (30).
        var query = Refined(shop, "?category=tool&_OrderBy=-price");

        Assert.Equal(new[] { "Drill", "Saw" }, query.Select(p => p.Name));
    }

    /// <summary>
    /// In the expected rows, ! negates a filter, and &gt; and &lt; compare. ^Dr matches a start and
    /// ail$ an end, while ^a$ keeps Nail and Saw, the names containing a. * keeps the non-null
    /// Codes and !* keeps Glue's null one. Enum values match by name, "&gt;0" on formerCategory
    /// keeps Saw's Toy, and a repeated key such as price=&gt;3&amp;price=&lt;50 must satisfy both
    /// conditions, keeping Saw (30) and Glue (5).
    /// </summary>
    [Theory]
    [InlineData("?name=Saw", "Saw")]
    [InlineData("?name=!Saw", "Drill,Glue,Nail")]
    [InlineData("?price=>10", "Drill,Saw")]
    [InlineData("?price=<10", "Glue,Nail")]
    [InlineData("?name=^Dr", "Drill")]
    [InlineData("?name=ail$", "Nail")]
    [InlineData("?name=^a$", "Nail,Saw")]
    [InlineData("?code=*", "Drill,Nail,Saw")]
    [InlineData("?code=!*", "Glue")]
    [InlineData("?city.code=MI", "Glue")]
    [InlineData("?category=Toy", "Glue,Nail")]
    [InlineData("?formerCategory=Toy", "Saw")]
    [InlineData("?formerCategory=>0", "Saw")]
    [InlineData("?inStock=true", "Glue,Saw")]
    [InlineData("?added=2024-05-01", "Glue,Saw")]
    [InlineData("?price=>3&price=<50", "Glue,Saw")]
    public void DynamicRefine_Filters(string queryString, string names)
    {
        using var shop = new Shop();
        shop.SeedCatalogue();

        Assert.Equal(names.Split(','), Refine(shop, queryString));
    }

    /// <summary>
    /// In name order Drill, Glue, Nail, Saw: -category puts the two Toys (Glue, Nail) first, Skip 1
    /// Take 2 gives Glue and Nail, and page 2 of size 3 skips three rows and leaves Saw.
    /// </summary>
    [Theory]
    [InlineData("?_OrderBy=-category,name", "Glue,Nail,Drill,Saw")]
    [InlineData("?_OrderBy=name&_Skip=1&_Take=2", "Glue,Nail")]
    [InlineData("?_OrderBy=name&_Page=2&_PageSize=3", "Saw")]
    public void DynamicRefine_OrdersAndPages(string queryString, string names)
    {
        using var shop = new Shop();
        shop.SeedCatalogue();

        var query = Refined(shop, queryString);

        Assert.Equal(names.Split(','), query.Select(p => p.Name));
    }

    [Fact]
    public void DynamicRefine_Distinct_KeepsOneRowPerValue()
    {
        using var shop = new Shop();
        shop.SeedCatalogue();

        var query = Refined(shop, "?_Distinct=category");

        // Only the set of categories is checked, not which row stands for each one.
        Assert.Equal(new[] { Category.Tool, Category.Toy }, query.AsEnumerable().Select(p => p.Category).Order());
    }

    /// <summary>
    /// A repeated _Take, an empty _OrderBy, a non-numeric _Skip and a zero _PageSize each throw
    /// MalformedDynamicRequestException.
    /// </summary>
    [Theory]
    [InlineData("?_Take=1&_Take=2")]
    [InlineData("?_OrderBy=")]
    [InlineData("?_Skip=many")]
    [InlineData("?_PageSize=0")]
    public void DynamicRefine_RejectsMalformedReservedKeys(string queryString)
    {
        using var shop = new Shop();

        Assert.Throws<MalformedDynamicRequestException>(() => Refine(shop, queryString));
    }

    [Fact]
    public void DynamicRefine_RejectsUnknownNamesAndUnparsableValues()
    {
        using var shop = new Shop();

        // Assert.Throws needs the exact type, so an unknown field name must throw a plain
        // Exception, while an unparsable number or enum name throws InvalidCastException.
        Assert.Throws<Exception>(() => Refine(shop, "?colour=red"));
        Assert.Throws<InvalidCastException>(() => Refine(shop, "?price=cheap"));
        Assert.Throws<InvalidCastException>(() => Refine(shop, "?category=food"));
    }
}

/*
 * Tests the SmartSort and Paginate extensions with SortableRequest and PaginatedRequest on the
 * catalogue's four products, where OrderBy is a comma-separated list of field names and a leading
 * "-" makes a field descending.
 */
using Aldavo.Labs.Abstractions.Repository.Extensions;
using Aldavo.Labs.Abstractions.Repository.Requests;

namespace Aldavo.Labs.Abstractions.Repository.Tests;

public class SortingAndPagingTests
{
    private static string[] Sorted(Shop shop, string? orderBy) =>
        shop.Repository.Query().SmartSort(new SortableRequest { OrderBy = orderBy }).Select(p => p.Name).ToArray();

    [Fact]
    public void SmartSort_OrdersByEveryFieldInTurn()
    {
        using var shop = new Shop();
        shop.SeedCatalogue();

        // Glue's null Code sorts first, the two Code A products follow by name descending (Nail,
        // then Drill), and Saw's Code B comes last.
        Assert.Equal(new[] { "Glue", "Nail", "Drill", "Saw" }, Sorted(shop, "code,-name"));
    }

    [Fact]
    public void SmartSort_FollowsNestedPathsThroughNullNavigations_IgnoresCaseAndBlankEntries()
    {
        using var shop = new Shop();
        shop.SeedCatalogue();

        // Descending city code puts TO (Saw) before MI (Glue), and the two products without a city
        // come last in name order.
        Assert.Equal(new[] { "Saw", "Glue", "Drill", "Nail" }, Sorted(shop, "-city.code,name"));
        Assert.Equal(new[] { "Drill", "Glue", "Nail", "Saw" }, Sorted(shop, " , NAME,,"));
    }

    [Fact]
    public void SmartSort_WithoutOrderBy_LeavesTheQuery_AndRejectsUnknownNames()
    {
        using var shop = new Shop();
        var query = shop.Repository.Query();

        // An absent or empty OrderBy returns the same query instance, untouched.
        Assert.Same(query, query.SmartSort(new SortableRequest()));
        Assert.Same(query, query.SmartSort(new SortableRequest { OrderBy = "" }));
        // An unknown name anywhere in the list throws a plain Exception.
        Assert.Throws<Exception>(() => query.SmartSort(new SortableRequest { OrderBy = "name,colour" }));
    }

    [Fact]
    public void Paginate_SortsThenTakesTheRequestedPage()
    {
        using var shop = new Shop();
        shop.SeedCatalogue();
        var query = shop.Repository.Query();

        Assert.Equal(new[] { "Drill", "Glue" }, query.Paginate(new PaginatedRequest { OrderBy = "name", Page = 1, PageSize = 2 }).Select(p => p.Name));
        Assert.Equal(new[] { "Nail", "Saw" }, query.Paginate(new PaginatedRequest { OrderBy = "name", Page = 2, PageSize = 2 }).Select(p => p.Name));
        // With no Page given, no page is applied despite PageSize 2, so all four rows come back in
        // price order: 80, 30, 5, 2.
        Assert.Equal(new[] { "Drill", "Saw", "Glue", "Nail" }, query.Paginate(new PaginatedRequest { OrderBy = "-price", PageSize = 2 }).Select(p => p.Name));
    }
}

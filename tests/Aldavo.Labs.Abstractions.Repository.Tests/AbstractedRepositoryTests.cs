/*
 * Tests the set-level repository, ProductSetRepository.Set and TagSetRepository.Set, which is
 * built directly on the scope's ShopContext and run against a Shop's in-memory SQLite database.
 * Each test seeds rows through Shop.Seed's separate context and then acts through the set. It then
 * reads back through shop.Fresh(), so the assertions see what was saved rather than what a change
 * tracker holds. The tests cover creating from DTOs, entities and actions, reading, updating and
 * deleting, and the key operations that fail on Tag's two-column key.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Aldavo.Labs.Abstractions.Repository.Extensions;

namespace Aldavo.Labs.Abstractions.Repository.Tests;

public class AbstractedRepositoryTests
{
    [Fact]
    public async Task SetCreate_MapsDtosAndUsesEntitiesAsTheyAre()
    {
        using var shop = new Shop();
        // The set comes from a repository built on shop.Context, so every call here shares that
        // one scoped context.
        var set = new ProductSetRepository(shop.Context).Set;
        var hammer = new Product { Name = "Hammer", Code = "H" };

        // ProductInput carries only Name and Price, so the row gets those two and defaults for
        // everything else, as "Saw:30" in the last assertion shows.
        var fromDto = await set.CreateAsync(new ProductInput { Name = "Saw", Price = 30 });
        // The cast makes overload resolution pick the form that takes a sequence of DTOs and
        // returns one entity for each.
        var fromDtos = (await set.CreateAsync((IEnumerable<ProductInput>)new[] { new ProductInput { Name = "Drill" }, new ProductInput { Name = "Glue" } })).ToArray();
        var fromEntity = await set.CreateAsync(hammer);
        var fromAction = await set.CreateAsync(p => p.Name = "Nail");

        // An entity passed in is returned as the same instance, not a mapped copy.
        Assert.Same(hammer, fromEntity);
        // A positive Id on every result shows that the save ran and SQLite filled in the generated
        // keys.
        Assert.All(fromDtos.Append(fromDto).Append(fromEntity).Append(fromAction), p => Assert.True(p.Id > 0));
        await using var fresh = shop.Fresh();
        // Ordering by Id gives call order, so the five rows appear in the order of the four
        // CreateAsync calls, with the batch's two in array order.
        Assert.Equal(new[] { "Saw:30", "Drill:0", "Glue:0", "Hammer:0", "Nail:0" }, fresh.Products.OrderBy(p => p.Id).Select(p => $"{p.Name}:{p.Price}"));
    }

    [Fact]
    public async Task SetRead_FindsByKeyPredicateAndSetConfig_AndProjects()
    {
        using var shop = new Shop();
        var (saw, drill) = (new Product { Name = "Saw", Price = 30, City = new City { Code = "TO" } }, new Product { Name = "Drill", Price = 80 });
        shop.Seed(saw, drill);
        var set = new ProductSetRepository(shop.Context).Set;

        Assert.Equal("Drill", (await set.GetOneAsync(drill.Id))?.Name);
        // City is filled only through the Include, because the seeded rows were saved by another
        // context and nothing in this one is tracked.
        Assert.Equal("TO", (await set.GetOneAsync(saw.Id, s => s.Include(p => p.City)))?.City?.Code);
        // Only Saw (30) has a price under 50, so Drill (80) cannot match.
        Assert.Equal(saw.Id, (await set.GetOneAsync(p => p.Price < 50))?.Id);
        Assert.Equal("TO", (await set.GetOneAsync(p => p.Price < 50, s => s.Include(p => p.City)))?.City?.Code);
        Assert.Equal(2, (await set.GetManyAsync(p => p.Price > 0)).Count());
        Assert.Single(set.AsQueryable(p => p.Name == "Drill"));
        Assert.Empty(set.Empty());
        Assert.Equal(new[] { "Drill:80" }, (await set.SelectManyAsync<ProductDto>(p => p.Price > 50)).Select(d => $"{d.Name}:{d.Price}"));
        // Order() is needed because the query sets no order for the projected names.
        Assert.Equal(new[] { "Drill", "Saw" }, (await set.SelectManyAsync(p => true, p => p.Name)).Order());
        Assert.Equal(drill.Id, set.GetEntityKey<int>(drill));
        // Asking for the key as a string when it is an int throws StrongTypingException from
        // System.Data, which is why that namespace is imported.
        Assert.Throws<StrongTypingException>(() => set.GetEntityKey<string>(drill));

        Assert.Null(await set.GetOneAsync(12345));
        Assert.Null(await set.GetOneAsync(p => p.Name == "Glue"));
    }

    [Fact]
    public async Task SetKeyOperations_OnACompositeKey_Throw()
    {
        using var shop = new Shop();
        var set = new TagSetRepository(shop.Context).Set;

        // Tag's key is (ProductId, Label), so every single-key operation on it throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => set.GetEntityKey<int>(new Tag()));
        await Assert.ThrowsAsync<InvalidOperationException>(() => set.GetOneAsync(1));
        await Assert.ThrowsAsync<InvalidOperationException>(() => set.DeleteOneAsync(1));
    }

    [Fact]
    public async Task SetUpdate_ByKeyAndPredicate_WithAnActionOrADto_SavesTheChanges()
    {
        using var shop = new Shop();
        var (saw, drill) = (new Product { Name = "Saw" }, new Product { Name = "Drill" });
        shop.Seed(saw, drill, new Product { Name = "Glue" });
        var set = new ProductSetRepository(shop.Context).Set;

        await set.UpdateOneAsync(saw.Id, p => p.Price = 1);
        await set.UpdateOneAsync(p => p.Name == "Drill", p => p.Price = 2);
        // The DTO is written over the tracked Drill, renaming it to "Big drill" and replacing the
        // price 2 set just before with 3.
        await set.UpdateOneAsync(drill.Id, new ProductInput { Name = "Big drill", Price = 3 });
        var glue = await set.UpdateOneAsync(p => p.Name == "Glue", new ProductInput { Name = "Glue", Price = 4 });

        Assert.Equal(4, glue?.Price);
        await using var fresh = shop.Fresh();
        Assert.Equal(new[] { "Saw:1", "Big drill:3", "Glue:4" }, fresh.Products.OrderBy(p => p.Id).Select(p => $"{p.Name}:{p.Price}"));
        // When no row has the key, or none matches the predicate, the result is null rather than
        // an exception.
        Assert.Null(await set.UpdateOneAsync(12345, p => p.Price = 9));
        Assert.Null(await set.UpdateOneAsync(p => p.Name == "Pin", new ProductInput()));
    }

    [Fact]
    public async Task SetUpdateMany_WithAnActionOrADto_ReturnsTheUpdatedEntities()
    {
        using var shop = new Shop();
        shop.Seed(new Product { Name = "Saw", Price = 10 }, new Product { Name = "Drill", Price = 50 });
        var set = new ProductSetRepository(shop.Context).Set;

        // Both rows have a price above 0, so both are updated and both are returned.
        Assert.Equal(new[] { true, true }, (await set.UpdateManyAsync(p => p.Price > 0, p => p.InStock = true)).Select(p => p.InStock));
        // Only Drill (50) is above 20; the DTO renames it to Pin at 5, and InStock keeps the true
        // set by the previous call because ProductInput has no such member.
        Assert.Equal(new[] { "Pin" }, (await set.UpdateManyAsync(p => p.Price > 20, new ProductInput { Name = "Pin", Price = 5 })).Select(p => p.Name));

        await using var fresh = shop.Fresh();
        Assert.Equal(new[] { "Saw:10:True", "Pin:5:True" }, fresh.Products.OrderBy(p => p.Id).Select(p => $"{p.Name}:{p.Price}:{p.InStock}"));
    }

    [Fact]
    public async Task SetDelete_ByKeyAndPredicate_AndMany()
    {
        using var shop = new Shop();
        // Seed returns the array it was given, so [0] is Saw carrying its generated Id.
        var saw = shop.Seed(new Product { Name = "Saw" }, new Product { Name = "Drill" }, new Product { Name = "Pin", Price = 1 }, new Product { Name = "Nail", Price = 1 })[0];
        var set = new ProductSetRepository(shop.Context).Set;

        Assert.True(await set.DeleteOneAsync(saw.Id));
        Assert.True(await set.DeleteOneAsync(p => p.Name == "Drill"));
        Assert.False(await set.DeleteOneAsync(12345));
        Assert.False(await set.DeleteOneAsync(p => p.Name == "Glue"));
        // Pin and Nail both cost 1, so 2 rows go; Saw and Drill, at price 0, are already deleted.
        Assert.Equal(2, await set.DeleteManyAsync(p => p.Price == 1));

        await using var fresh = shop.Fresh();
        Assert.Empty(fresh.Products);
    }

    [Fact]
    public void Query_ReachesTheSameRowsAsTheSet()
    {
        using var shop = new Shop();
        shop.Seed(new Product { Name = "Saw" }, new Product { Name = "Drill" });
        var repository = new ProductSetRepository(shop.Context);

        // Query.Factory reaches the same table as the set, so both seeded names come back.
        Assert.Equal(new[] { "Drill", "Saw" }, repository.Query.Factory.OrderBy(p => p.Name).Select(p => p.Name));
        // The Query() extension on the context's DbSet counts the same rows as the set's match-all
        // AsQueryable.
        Assert.Equal(repository.Set.AsQueryable(p => true).Count(), shop.Context.Set<Product>().Query().Factory.Count());
    }
}

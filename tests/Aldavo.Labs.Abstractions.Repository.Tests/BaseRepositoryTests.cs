/*
 * Tests BaseRepository through ProductRepository and TagRepository, resolved from a Shop's scope
 * together with the scoped ShopContext, the optional AutoMapper registration and the singleton
 * Journal. The recording middlewares append to that Journal. Each test seeds rows through a
 * separate context, acts through the repository and verifies through shop.Fresh(). The Journal
 * assertions check which create and delete hooks ran, in what order, and what they saw.
 */
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Labs.Abstractions.Repository.Tests;

public class BaseRepositoryTests
{
    [Fact]
    public async Task Create_SavesEntitiesWithTheirKeysAndRunsTheMiddlewaresAroundTheSave()
    {
        using var shop = new Shop();
        var repository = shop.Repository;

        var hammer = await repository.CreateAsync(new Product { Name = "Hammer" });
        var batch = (await repository.CreateAsync(new[] { new Product { Name = "Saw" }, new Product { Name = "Drill" } })).ToArray();
        var glue = await repository.CreateAsync(p => p.Name = "Glue");
        // CreateFromAsync maps the ProductInput through ShopProfile's ProductInput-to-Product map,
        // which is how Price 2 reaches the stored row.
        var nail = await repository.CreateFromAsync(new ProductInput { Name = "Nail", Price = 2 });

        Assert.All(new[] { hammer, batch[0], batch[1], glue, nail }, p => Assert.True(p.Id > 0));
        await using var fresh = shop.Fresh();
        Assert.Equal(new[] { "Drill", "Glue", "Hammer", "Nail", "Saw" }, fresh.Products.OrderBy(p => p.Name).Select(p => p.Name));
        Assert.Equal(2, fresh.Products.Single(p => p.Name == "Nail").Price);
        // Hammer's two entries fill positions 0 and 1. For the batch, both creating lines come
        // first with Id 0, before the save, and both created lines follow with the generated Ids,
        // so each hook gets the whole batch at once.
        Assert.Equal(new[] { "creating:Saw:0", "creating:Drill:0", $"created:Saw:{batch[0].Id}", $"created:Drill:{batch[1].Id}" },
            shop.Journal.Skip(2).Take(4));
        // Nail is the last entity created, so its created line is the last entry written.
        Assert.Equal($"created:Nail:{nail.Id}", shop.Journal.Last());
    }

    [Fact]
    public async Task Read_FindsByKeyPredicateAndBuilder_AndGivesNullWhenNothingMatches()
    {
        using var shop = new Shop();
        var (saw, drill) = (new Product { Name = "Saw", City = new City { Code = "TO" } }, new Product { Name = "Drill" });
        shop.Seed(saw, drill);
        var repository = shop.Repository;

        Assert.Equal("Saw", (await repository.GetOneAsync(saw.Id))?.Name);
        // The tag is added through its own context, which is disposed before the repository reads
        // it.
        await using (var fresh = shop.Fresh()) { fresh.Tags.Add(new Tag { ProductId = saw.Id, Label = "red" }); fresh.SaveChanges(); }
        // The two-column key is passed as an object array in key order: ProductId, then Label.
        Assert.Equal("red", (await shop.Tags.GetOneAsync(new object[] { saw.Id, "red" }))?.Label);
        Assert.Equal(drill.Id, (await repository.GetOneAsync(p => p.Name == "Drill"))?.Id);
        // The third argument shapes the set before the predicate runs, here adding an Include so
        // that City is loaded.
        Assert.Equal("TO", (await repository.GetOneAsync(p => p.Name == "Saw", set => set.Include(p => p.City)))?.City?.Code);
        // With no predicate, every row is returned.
        Assert.Equal(2, (await repository.GetManyAsync()).Count());
        Assert.Single(await repository.GetManyAsync(p => p.Name == "Saw"));
        Assert.Single(await repository.GetManyAsync(p => p.Name == "Drill", set => set.Include(p => p.City)));
        Assert.Empty(repository.Empty());
        Assert.True(await repository.ExistsAsync(p => p.Name == "Saw"));
        Assert.False(await repository.ExistsAsync(p => p.Name == "Glue"));

        Assert.Null(await repository.GetOneAsync(12345));
        Assert.Null(await repository.GetOneAsync(p => p.Name == "Glue"));
    }

    [Fact]
    public async Task ProjectAndMap_GoThroughTheRegisteredAutoMapperProfile()
    {
        using var shop = new Shop();
        var (saw, drill) = (new Product { Name = "Saw", Price = 30 }, new Product { Name = "Drill", Price = 80 });
        shop.Seed(saw, drill);
        var repository = shop.Repository;

        // The assertion relies on rows coming back in insertion order, since no order is given.
        Assert.Equal(new[] { "Saw", "Drill" }, (await repository.GetManyAsync<ProductDto>()).Select(d => d.Name));
        Assert.Equal(80, (await repository.GetOneAsync<ProductDto>(p => p.Name == "Drill"))?.Price);
        // The function is applied to the query before the projection, so Price < 50 leaves only
        // Saw.
        Assert.Equal(saw.Id, repository.ProjectQueryTo<ProductDto>(q => q.Where(p => p.Price < 50)).Single().Id);
        Assert.Equal("Saw", repository.MapTo<ProductDto>(saw).Name);
        // Mapping a sequence keeps its order, so the prices come out as 30, then 80.
        Assert.Equal(new[] { 30d, 80d }, repository.MapTo<ProductDto>(new[] { saw, drill }).Select(d => d.Price));
    }

    [Fact]
    public void Mapper_WithoutAutoMapperRegistered_Throws()
    {
        // The Shop is built without AutoMapper, so the Mapper property and MapTo both throw
        // InvalidOperationException.
        using var shop = new Shop(withMapper: false);

        Assert.Throws<InvalidOperationException>(() => shop.Repository.Mapper);
        Assert.Throws<InvalidOperationException>(() => shop.Repository.MapTo<ProductDto>(new Product()));
    }

    [Fact]
    public async Task Update_ByKeyAndPredicate_WithAnUpdaterOrAModel_SavesTheChanges()
    {
        using var shop = new Shop();
        var (saw, drill, glue) = (new Product { Name = "Saw" }, new Product { Name = "Drill" }, new Product { Name = "Glue" });
        shop.Seed(saw, drill, glue);
        var repository = shop.Repository;

        await repository.UpdateOneAsync(saw.Id, p => p.Price = 1);
        await repository.UpdateOneAsync(p => p.Name == "Drill", p => p.Price = 2);
        await repository.UpdateOneAsync(glue.Id, new ProductInput { Name = "Glue", Price = 3 });
        // Saw is still named Saw after its price update by key, so the predicate finds it; the DTO
        // then renames it and sets its price to 4.
        var renamed = await repository.UpdateOneAsync(p => p.Name == "Saw", new ProductInput { Name = "Big saw", Price = 4 });

        Assert.Equal(saw.Id, renamed?.Id);
        await using var fresh = shop.Fresh();
        // Drill keeps the 2 from the action, Glue gets the 3 from the DTO, and Saw's price 1 is
        // replaced by 4.
        Assert.Equal(new[] { "Big saw:4", "Drill:2", "Glue:3" }, fresh.Products.OrderBy(p => p.Id).Select(p => $"{p.Name}:{p.Price}"));
    }

    [Fact]
    public async Task UpdateMany_AppliesTheUpdaterToEveryMatch()
    {
        using var shop = new Shop();
        shop.Seed(new Product { Name = "Saw", Price = 10 }, new Product { Name = "Drill", Price = 50 });
        var repository = shop.Repository;

        // Only Drill (50) is above 20, so exactly one entity is returned.
        Assert.Single(await repository.UpdateManyAsync(p => p.Price > 20, p => p.InStock = true));
        // With no predicate, the updater runs on every row: Saw goes from 10 to 20 and Drill from
        // 50 to 100.
        Assert.Equal(2, (await repository.UpdateManyAsync(p => p.Price *= 2)).Count());

        await using var fresh = shop.Fresh();
        Assert.Equal(new[] { "Saw:20:False", "Drill:100:True" }, fresh.Products.OrderBy(p => p.Id).Select(p => $"{p.Name}:{p.Price}:{p.InStock}"));
    }

    [Fact]
    public async Task Update_WhenNothingMatches_GivesNullAndSavesNothing()
    {
        using var shop = new Shop();
        var saw = shop.Seed(new Product { Name = "Saw" })[0];
        var repository = shop.Repository;
        // A pending change that a save would write
        (await repository.GetOneAsync(saw.Id))!.Price = 99;

        // Saw is tracked with Price 99 still pending, so any save by these calls would write it;
        // the 0 read back below shows that an update matching nothing saves nothing.
        Assert.Null(await repository.UpdateOneAsync(12345, p => p.Price = 1));
        Assert.Null(await repository.UpdateOneAsync(p => p.Name == "Glue", new ProductInput()));

        await using var fresh = shop.Fresh();
        Assert.Equal(0, fresh.Products.Single().Price);
    }

    [Fact]
    public async Task Delete_ByKeyPredicateAndEntity_RunsTheDeleteMiddlewares()
    {
        using var shop = new Shop();
        shop.Seed(new Product { Name = "Saw" }, new Product { Name = "Drill" }, new Product { Name = "Glue" }, new Product { Name = "Nail" }, new Product { Name = "Pin" });
        var repository = shop.Repository;

        Assert.True(await repository.DeleteOneAsync((await repository.GetOneAsync(p => p.Name == "Saw"))!.Id));
        Assert.True(await repository.DeleteOneAsync(p => p.Name == "Drill"));
        Assert.True(await repository.DeleteOneAsync((await repository.GetOneAsync(p => p.Name == "Glue"))!));
        Assert.Equal(1, await repository.DeleteManyAsync(p => p.Name == "Nail"));
        // With no argument every remaining row is deleted; only Pin is left, so the count is 1.
        Assert.Equal(1, await repository.DeleteManyAsync());

        await using var fresh = shop.Fresh();
        Assert.Empty(fresh.Products);
        // The before hook sees the entry still Unchanged, and the after hook sees it Detached once
        // the delete is saved.
        Assert.Equal(new[] { "deleting:Saw:Unchanged", "deleted:Saw:Detached" }, shop.Journal.Take(2));
        // Five deletions, each adding one deleting and one deleted line, give 10 entries.
        Assert.Equal(10, shop.Journal.Count);
    }

    [Fact]
    public async Task Delete_KeepsWhatCouldDeleteRefusesAndWhatIsNotTracked_AndGivesFalseForNoMatch()
    {
        using var shop = new Shop();
        var (locked, copy) = (new Product { Name = "Locked" }, new Product { Name = "Saw" });
        shop.Seed(locked, copy);
        var repository = shop.Repository;

        // ProductRepository's CouldDelete refuses any product named "Locked", so the delete
        // reports false.
        Assert.False(await repository.DeleteOneAsync(locked.Id));
        // The copy instance was saved by Seed's own context, so the repository's context does not
        // track it and nothing is deleted.
        Assert.Equal(0, await repository.DeleteManyAsync(new[] { copy }));
        Assert.False(await repository.DeleteOneAsync(12345));
        Assert.False(await repository.DeleteOneAsync(p => p.Name == "Glue"));

        await using var fresh = shop.Fresh();
        Assert.Equal(2, fresh.Products.Count());
        // An empty Journal shows that no delete hook ran for refused, untracked or missing rows.
        Assert.Empty(shop.Journal);
    }

    [Fact]
    public async Task GetOrCreate_ReturnsTheMatchOrCreatesOne()
    {
        using var shop = new Shop();
        var saw = shop.Seed(new Product { Name = "Saw" })[0];
        var repository = shop.Repository;

        // Both the action form and the entity form return the existing Saw rather than creating
        // another one.
        Assert.Equal(saw.Id, (await repository.GetOrCreateAsync(p => p.Name == "Saw", p => p.Name = "Saw")).Id);
        Assert.Equal(saw.Id, (await repository.GetOrCreateAsync(p => p.Name == "Saw", new Product { Name = "Saw" })).Id);
        var drill = await repository.GetOrCreateAsync(p => p.Name == "Drill", p => p.Name = "Drill");
        var glue = await repository.GetOrCreateAsync(p => p.Name == "Glue", new Product { Name = "Glue" });

        Assert.True(drill.Id > 0 && glue.Id > 0);
        await using var fresh = shop.Fresh();
        // Saw, Drill and Glue make 3 rows, so no duplicate Saw was created.
        Assert.Equal(3, fresh.Products.Count());
    }
}

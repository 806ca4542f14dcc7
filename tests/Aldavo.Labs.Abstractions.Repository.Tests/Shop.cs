/*
 * Defines the test model, its context and AutoMapper profile, both kinds of repository, and the
 * middlewares that record create and delete hooks. Shop wires all of these into a service provider
 * over one open in-memory SQLite connection. Every context, whether from the scope or from Fresh,
 * uses that connection, so all of them see one database for the life of the test. The middlewares
 * write into the Journal that Shop registers as a singleton and exposes as a list of lines.
 */
using AutoMapper;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Abstractions.Repository.Middlewares;
using Aldavo.Labs.Abstractions.Repository.Models;

namespace Aldavo.Labs.Abstractions.Repository.Tests;

/// <summary>
/// Tool is 0, so a product with no Category set counts as a Tool.
/// </summary>
public enum Category { Tool, Toy }

public class City
{
    public int Id { get; set; }
    public string Code { get; set; } = "";
}

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Code is nullable, and Glue's null Code is what code=!* matches.
    /// </summary>
    public string? Code { get; set; }
    public double Price { get; set; }
    public Category Category { get; set; }
    public Category? FormerCategory { get; set; }
    public bool InStock { get; set; }
    public DateTime Added { get; set; }
    public int? CityId { get; set; }
    public City? City { get; set; }
}

// Keyed by two columns, so it has no single primary key
public class Tag
{
    public int ProductId { get; set; }
    public string Label { get; set; } = "";
}

/// <summary>
/// ProductInput has only Name and Price, so mapping it onto an existing Product leaves every other
/// member as it was.
/// </summary>
public class ProductInput
{
    public string Name { get; set; } = "";
    public double Price { get; set; }
}

public class ProductDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public double Price { get; set; }
}

public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();
    public DbSet<City> Cities => Set<City>();
    public DbSet<Tag> Tags => Set<Tag>();

    /// <summary>
    /// The key combines ProductId and Label, so Tag has no single key property.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<Tag>().HasKey(t => new { t.ProductId, t.Label });
}

public class ShopProfile : Profile
{
    public ShopProfile()
    {
        CreateMap<Product, ProductDto>();
        CreateMap<ProductInput, Product>();
    }
}

public class ProductRepository(IServiceProvider serviceProvider) : BaseRepository<Product, ShopContext>(serviceProvider)
{
    /// <summary>
    /// Deleting is refused for any product named "Locked"; the tests expect such a delete to report
    /// false and to run no hooks.
    /// </summary>
    protected override bool CouldDelete(Product entity) => entity.Name != "Locked";
}

public class TagRepository(IServiceProvider serviceProvider) : BaseRepository<Tag, ShopContext>(serviceProvider);

/// <summary>
/// The set-level repositories take the context directly instead of resolving it from a service
/// provider.
/// </summary>
public class ProductSetRepository(ShopContext dbContext) : AbstractedRepository<Product, ShopContext>(dbContext);

public class TagSetRepository(ShopContext dbContext) : AbstractedRepository<Tag, ShopContext>(dbContext);

// What the middlewares saw, as "hook:name:id"
public class Journal
{
    public List<string> Lines { get; } = new();
}

// Middlewares are not registered: the repository finds them in the loaded assemblies, and skips abstract ones
public abstract class RecordingMiddleware : IBeforeCreateMiddleware<Product>
{
    public abstract Task ExecuteAsync(EntityCreationDescriptor<Product>[] descriptors, DbContext dbContext);
}

/// <summary>
/// The journal parameter defaults to null, and the null-conditional call records nothing when no
/// journal is given.
/// </summary>
public class RecordCreating(Journal? journal = null) : IBeforeCreateMiddleware<Product>
{
    public Task ExecuteAsync(EntityCreationDescriptor<Product>[] descriptors, DbContext dbContext)
    {
        // Before the save, each entity's Id is still 0, which is what the create test expects in
        // the creating lines.
        journal?.Lines.AddRange(descriptors.Select(d => $"creating:{d.Entity.Name}:{d.Entity.Id}"));
        return Task.CompletedTask;
    }
}

public class RecordCreated(Journal? journal = null) : IAfterCreateMiddleware<Product>
{
    public Task ExecuteAsync(EntityCreationDescriptor<Product>[] descriptors, DbContext dbContext)
    {
        journal?.Lines.AddRange(descriptors.Select(d => $"created:{d.Entity.Name}:{d.Entity.Id}"));
        return Task.CompletedTask;
    }
}

public class RecordDeleting(Journal? journal = null) : IBeforeDeleteMiddleware<Product>
{
    public Task ExecuteAsync(EntityEntry<Product>[] entries, DbContext dbContext)
    {
        journal?.Lines.AddRange(entries.Select(e => $"deleting:{e.Entity.Name}:{e.State}"));
        return Task.CompletedTask;
    }
}

public class RecordDeleted(Journal? journal = null) : IAfterDeleteMiddleware<Product>
{
    public Task ExecuteAsync(EntityEntry<Product>[] entries, DbContext dbContext)
    {
        journal?.Lines.AddRange(entries.Select(e => $"deleted:{e.Entity.Name}:{e.State}"));
        return Task.CompletedTask;
    }
}

/// <summary>
/// One in-memory SQLite database, kept open for the test, with the services a user registers.
/// </summary>
public sealed class Shop : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lasts only while a connection to it is open, so this one is
    /// kept open until Dispose.
    /// </summary>
    private readonly SqliteConnection _connection = new("DataSource=:memory:");
    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public Shop(bool withMapper = true)
    {
        // The connection is opened here and passed to every context, so they all share the same
        // live database.
        _connection.Open();
        var services = new ServiceCollection()
            .AddDbContext<ShopContext>(o => o.UseSqlite(_connection))
            .AddSingleton<Journal>()
            .AddScoped<ProductRepository>()
            .AddScoped<TagRepository>();
        // Without this registration, the repository has no mapper and the mapping calls throw,
        // which one test relies on.
        if (withMapper) services.AddAutoMapper(cfg => cfg.AddProfile<ShopProfile>());
        _provider = services.BuildServiceProvider();
        // One scope serves the whole Shop, so Context, Repository and Tags all resolve the same
        // scoped ShopContext on every access.
        _scope = _provider.CreateScope();
        Context.Database.EnsureCreated();
    }

    public ShopContext Context => _scope.ServiceProvider.GetRequiredService<ShopContext>();
    public ProductRepository Repository => _scope.ServiceProvider.GetRequiredService<ProductRepository>();
    public TagRepository Tags => _scope.ServiceProvider.GetRequiredService<TagRepository>();
    /// <summary>
    /// The Journal is resolved from the root provider because it is a singleton.
    /// </summary>
    public List<string> Journal => _provider.GetRequiredService<Journal>().Lines;

    // A context of its own, so what it reads comes from the database and not from a change tracker
    public ShopContext Fresh() => new(new DbContextOptionsBuilder<ShopContext>().UseSqlite(_connection).Options);

    // Stores the rows through a fresh context and returns them
    public Product[] Seed(params Product[] products)
    {
        // The seeding context is disposed after the save, so the scope's context does not track
        // these rows, while the returned instances carry their generated Ids.
        using var context = Fresh();
        context.Products.AddRange(products);
        context.SaveChanges();
        return products;
    }

    // Four products of two categories, two of them in a city
    public Product[] SeedCatalogue() => Seed(
        new Product { Name = "Saw", Code = "B", Price = 30, FormerCategory = Category.Toy, InStock = true, Added = new DateTime(2024, 5, 1), City = new City { Code = "TO" } },
        new Product { Name = "Drill", Code = "A", Price = 80, Added = new DateTime(2024, 6, 1) },
        new Product { Name = "Glue", Price = 5, Category = Category.Toy, InStock = true, Added = new DateTime(2024, 5, 1), City = new City { Code = "MI" } },
        new Product { Name = "Nail", Code = "A", Price = 2, Category = Category.Toy, Added = new DateTime(2024, 7, 1) });

    public void Dispose()
    {
        // The scope and provider are disposed first, and closing the connection last ends the
        // in-memory database.
        _scope.Dispose();
        _provider.Dispose();
        _connection.Dispose();
    }
}

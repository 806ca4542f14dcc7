// A short example of the library: a repository on in-memory SQLite, filled through CreateAsync,
// then refined by the query string given as the first argument, as a controller refines Request.Query.
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Aldavo.Labs.Abstractions.Repository;
using Aldavo.Labs.Abstractions.Repository.Dynamic.Extensions;

using var connection = new SqliteConnection("DataSource=:memory:");
connection.Open();
await using var services = new ServiceCollection()
    .AddDbContext<ShopContext>(o => o.UseSqlite(connection))
    .AddScoped<ProductRepository>()
    .BuildServiceProvider();
using var scope = services.CreateScope();
scope.ServiceProvider.GetRequiredService<ShopContext>().Database.EnsureCreated();
var repository = scope.ServiceProvider.GetRequiredService<ProductRepository>();

// A handful of rows
await repository.CreateAsync(new[]
{
    new Product { Name = "Hammer", Price = 12, InStock = true },
    new Product { Name = "Saw", Price = 30, InStock = false },
    new Product { Name = "Drill", Price = 80, InStock = true },
    new Product { Name = "Glue", Price = 5, InStock = true },
    new Product { Name = "Nails", Price = 2, InStock = false },
});

// The query string as a controller receives it; none gives every row
var query = new QueryCollection(QueryHelpers.ParseQuery(args.FirstOrDefault()));
foreach (var product in repository.Query().DynamicRefine(query))
{
    Console.WriteLine(product);
}

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public double Price { get; set; }
    public bool InStock { get; set; }

    public override string ToString() => $"{Id} {Name} price={Price} inStock={InStock}";
}

public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();
}

public class ProductRepository(IServiceProvider serviceProvider) : BaseRepository<Product, ShopContext>(serviceProvider);

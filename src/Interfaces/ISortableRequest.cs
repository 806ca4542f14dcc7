/*
 * Lets a request carry an optional ordering expression in OrderBy.
 */
namespace Aldavo.Labs.Abstractions.Repository.Interfaces;

public interface ISortableRequest
{
    public string? OrderBy { get; set; }
}

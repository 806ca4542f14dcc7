/*
 * Exposes a settable, nullable ordering string for requests that can be sorted.
 */
namespace Aldavo.Labs.Abstractions.Repository.Contracts;

public interface ISortableRequest
{
    string? OrderBy { get; set; }
}

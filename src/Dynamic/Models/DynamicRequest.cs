/*
 * Holds the paging, ordering and distinct options for a dynamic query; a page size, when set,
 * overrides any explicit Skip and Take.
 */
namespace Aldavo.Labs.Abstractions.Repository.Dynamic.Models;

public class DynamicRequest
{
    public IEnumerable<DynamicPath> OrderBy { get; set; } = Array.Empty<DynamicPath>();
    
    public DynamicPath? Distinct { get; set; }
    
    
    private int? _skip;
    public int? Skip
    {
        // With PageSize 20 and Page 3, Skip is (3 - 1) * 20 = 40 and Take is 20. A missing, zero
        // or negative page counts as page 1.
        get
        {
            if (this._pageSize != null)
            {
                var page = Math.Max(this._page ?? 1, 1);
                return (page - 1) * this._pageSize;
            }

            return this._skip;
        }
        set => this._skip = value;
    }
    
    
    private int? _take;
    public int? Take
    {
        get => this._pageSize ?? this._take;
        set => this._take = value;
    }


    private int? _pageSize;
    public int? PageSize
    {
        set => this._pageSize = value;
    }


    private int? _page;
    public int? Page
    {
        set => this._page = value;
    }
}

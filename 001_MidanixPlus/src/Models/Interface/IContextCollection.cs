/*
 * Read access to CoreContext objects: their count and lookup by id string.
 */
using Midanix.Plus.Models.Core;

namespace Midanix.Plus.Models.Interface
{
    /// <summary>
    /// Context collection.
    /// </summary>
    public interface IContextCollection
    {
        int Count { get; }
        CoreContext GetContext(string id);
    }
}

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Zennenex.Kernal.Thread
{
    /// <summary>Done when all its handles are done; failed with the first failure among them.</summary>
    public class WaitHandleCollection : ZennenexHandle
    {
        public WaitHandleCollection(string name, IEnumerable<ZennenexHandle> handles) : base(name)
        {
            Handles = handles.Where(h => h != null).ToList();
            Task.WhenAll(Handles.Select(h => h.Completion)).ContinueWith(t =>
                Set(Handles.Select(h => h.Error).FirstOrDefault(e => e != null)), TaskScheduler.Default);
        }

        public IReadOnlyList<ZennenexHandle> Handles { get; }
    }
}

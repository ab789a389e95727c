/*
 * Tracks elements awaiting an auto-config post in a ConcurrentDictionary keyed by PersistentId, so
 * adding, checking and removing go by id rather than by object reference. Calls may come from
 * different threads without an outside lock, and a null element is ignored.
 */
using System.Collections.Concurrent;

namespace Agilent.ACE2.Shared.Utilities
{
    public class RequestTracker
    {
        private ConcurrentDictionary<string, ModelElement> _autoConfigPostsPending;

        public RequestTracker()
        {
            _autoConfigPostsPending = new ConcurrentDictionary<string, ModelElement>();
        }

        public void AddTracking(ModelElement element)
        {
            if (element == null)
            {
                return;
            }
            // GetOrAdd keeps the first element stored for an id, so adding another element with
            // the same PersistentId leaves the original in place. A null PersistentId makes the
            // dictionary throw ArgumentNullException.
            _autoConfigPostsPending.GetOrAdd(element.PersistentId, element);
        }

        public bool RemoveTracking(ModelElement element)
        {
            if (element == null)
            {
                return false;
            }
            ModelElement dummy; 
            // Returns true only when an entry for this id existed and was removed; the removed
            // element itself is discarded.
            return _autoConfigPostsPending.TryRemove(element.PersistentId, out dummy);
        }

        public bool ItemIsPending(ModelElement element)
        {
            if (element == null)
            {
                return false;
            }
            return _autoConfigPostsPending.ContainsKey(element.PersistentId);
        }

        public bool IsEmpty { get { return _autoConfigPostsPending.IsEmpty; } }

        public void Clear()
        {
            _autoConfigPostsPending.Clear();
        }
    }
}

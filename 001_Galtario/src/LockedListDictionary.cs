using System.Collections.Generic;

/// <summary>
/// Multimap from string keys to lists of Documentation. Reads, appends and clearing each take the
/// same private lock. AddItem creates a key's list on first use and appends later items in call
/// order.
/// </summary>
class LockedListDictionary
{
    readonly Dictionary<string, IList<Documentation>> m_entries = new Dictionary<string, IList<Documentation>>();
    readonly object m_lock = new object();

    internal LockedListDictionary()
    {
    }

    internal Dictionary<string, IList<Documentation>> Entries { get => m_entries; }

    internal bool TryGetList(string key, out IList<Documentation> list)
    {
        lock (m_lock)
        {
            return Entries.TryGetValue(key, out list);
        }
    }

    internal virtual void AddItem(string key, Documentation item)
    {
        lock (m_lock)
        {
            IList<Documentation> list;
            // TryGetList takes m_lock again on the same thread; C# monitor locks are reentrant, so
            // this nesting does not deadlock.
            if (!TryGetList(key, out list))
            {
                list = new List<Documentation>();
                Entries[key] = list;
            }
            // Duplicates are kept, so an item added twice under one key appears twice.
            list.Add(item);
        }
    }

    internal void Clear()
    {
        lock (m_lock)
        {
            Entries.Clear();
        }
    }
}

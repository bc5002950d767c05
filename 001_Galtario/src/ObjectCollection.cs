/*
 * Keeps objects both in a list for ordered reading and in a case-insensitive dictionary. The
 * dictionary key is "schema.name", or the bare name when the schema is empty. Add replaces any
 * entry under the same key. Objects sorts with the supplied comparer only after a change and
 * returns a read-only wrapper. Single-key lookups first turn a key wrapped in brackets, quotes or
 * backticks back into the plain form used for storage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

class ObjectCollection<T>
{
    private readonly IComparer<T> keyComparer;
    private readonly List<T> list = new List<T>();
    private readonly Dictionary<string, T> dict = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// True once the list is sorted; Add and Clear set it false so the next Objects read sorts
    /// again.
    /// </summary>
    private bool sortNeeded;

    internal ObjectCollection(IComparer<T> keyComparer)
    {
        this.keyComparer = keyComparer;
    }

    internal virtual void Clear()
    {
        list.Clear();
        dict.Clear();
        sortNeeded = false;
    }

    internal IList<T> Objects
    {
        get
        {
            if (!sortNeeded)
            {
                list.Sort(keyComparer);
                sortNeeded = true;
            }
            // The wrapper views the live list, so later Add calls show through it.
            return new ReadOnlyCollection<T>(list);
        }
    }

    internal void AddQualified(String schema, String name, T value)
    {
        // Example: schema "dbo" and name "Orders" give key "dbo.Orders", which Find("DBO",
        // "orders") also reaches.
        string key = String.IsNullOrEmpty(schema) ? name
            : schema + "." + name;
        Add(key, value);
    }

    internal void Add(String key, T value)
    {
        T old;
        if (dict.TryGetValue(key, out old))
        {
            // Drops the earlier object for a duplicate key, so the list and the dictionary each
            // hold one entry per key.
            list.Remove(old);
        }
        list.Add(value);
        dict[key] = value;
        sortNeeded = false;
    }

    internal T Find(string schema, string name)
    {
        T val;
        if (!TryGetObject(schema, name, out val))
            return default(T);
        return val;
    }

    internal T Find(string key)
    {
        T val;
        if (!TryGetObject(key, out val))
            return default(T);
        return val;
    }

    internal bool TryGetObject(string schema, string name, out T val)
    {
        // An empty name is rejected even when a schema is given.
        if (String.IsNullOrEmpty(name))
        {
            val = default(T);
            return false;
        }
        string key = String.IsNullOrEmpty(schema) ? name
            : schema + "." + name;
        return dict.TryGetValue(key, out val);
    }

    internal bool TryGetObject(string key, out T val)
    {
        if (String.IsNullOrEmpty(key))
        {
            val = default(T);
            return false;
        }

        // switching from SQL escapes to database-like names
        if ((key[0] == '[' && key[key.Length - 1] == ']')
            || (key[0] == '"' && key[key.Length - 1] == '"')
            || (key[0] == '`' && key[key.Length - 1] == '`'))
        {
            // The wrapped key is split and rejoined with "." to match the key form AddQualified
            // stores.
            String schema, name;
            TypeNameHelper.SplitQualifiedName(key, out schema, out name);
            key = String.IsNullOrEmpty(schema) ? name
                : schema + "." + name;
        }
        return dict.TryGetValue(key, out val);
    }

    internal bool ContainsQualified(string schema, string name)
    {
        if (String.IsNullOrEmpty(name)) return false;
        string key = String.IsNullOrEmpty(schema) ? name
            : schema + "." + name;

        return dict.ContainsKey(key);
    }

    internal bool Contains(string key)
    {
        if (String.IsNullOrEmpty(key)) return false;

        // switching from SQL escapes to database-like names
        if ((key[0] == '[' && key[key.Length - 1] == ']')
            || (key[0] == '"' && key[key.Length - 1] == '"')
            || (key[0] == '`' && key[key.Length - 1] == '`'))
        {
            // Same step as in TryGetObject, so Contains and Find agree on which keys are present.
            String schema, name;
            TypeNameHelper.SplitQualifiedName(key, out schema, out name);
            key = String.IsNullOrEmpty(schema) ? name
                : schema + "." + name;
        }
        return dict.ContainsKey(key);
    }
}

// Stand-in for the game's LRUCache<T>: Localization's cache of worked-out lines (a plain store, emptied when full).
using System.Collections.Generic;

public class LRUCache<T>
{
    private readonly Dictionary<string, T> m_entries = new Dictionary<string, T>();
    private readonly int m_capacity;

    public LRUCache(int capacity)
    {
        m_capacity = capacity;
    }

    public bool TryGetValue(string key, out T value)
    {
        return m_entries.TryGetValue(key, out value);
    }

    public void Put(string key, T value)
    {
        if (m_entries.Count >= m_capacity) m_entries.Clear();
        m_entries[key] = value;
    }

    public void EvictAll()
    {
        m_entries.Clear();
    }
}

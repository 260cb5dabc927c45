using System;
using System.Collections.Generic;

namespace dao4syncgdoc
{
    /// <summary>
    /// One folder listing in the cache: the XML result, when it was last read, and the ids it
    /// holds. Entries is null when caching is off. FileSerializer writes it with BinaryFormatter.
    /// </summary>
    [Serializable]
    internal class CacheItem
    {
        public DateTime Modified { get; set; }
        public string Content { get; set; }
        public List<string> Entries { get; set; }

        public CacheItem(DateTime modified, string content, List<string> entries)
        {
            Modified = modified;
            Content = content;
            Entries = entries;
        }
    }

    internal enum CacheOperation
    {
        create,
        update,
        delete
    }
}

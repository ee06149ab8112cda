// Stand-in for Active Directory (System.DirectoryServices DirectorySearcher and search
// results): subtree searches of the in-memory directory loaded from stubs/directory.ldif.
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;

namespace System.DirectoryServices
{
    public class DirectorySearcher : IDisposable
    {
        private readonly DirectoryEntry searchRoot;

        // Without a search root the computer's domain is searched.
        public DirectorySearcher(string filter)
        {
            Filter = filter;
        }

        /// <summary>
        /// Filter stays null with this constructor, while the library's searcher defaults it to
        /// (objectClass=*), so a search run here without setting Filter does not match the
        /// library's all-objects default.
        /// </summary>
        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        public string Filter { get; set; }

        // The in-memory directory holds no connection to release.
        public void Dispose() { }

        public SearchResult FindOne()
        {
            List<SearchResult> found = Find(1);
            return found.Count == 0 ? null : found[0];
        }

        public SearchResultCollection FindAll()
        {
            return new SearchResultCollection(Find(int.MaxValue));
        }

        private List<SearchResult> Find(int limit)
        {
            var match = LdapFilter.Parse(Filter);
            string baseDn = searchRoot != null ? searchRoot.Dn : Domain.GetComputerDomain().Dn;
            return DirectoryStore.Search(baseDn, match, limit).ConvertAll(e => new SearchResult(e));
        }
    }

    public class SearchResult
    {
        private readonly string dn;
        private readonly ResultPropertyCollection properties;

        internal SearchResult(StoredEntry entry)
        {
            dn = entry.Dn;
            properties = new ResultPropertyCollection(entry.Attributes);
        }

        public ResultPropertyCollection Properties
        {
            get { return properties; }
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry(dn, false);
        }
    }

    public class ResultPropertyCollection
    {
        private readonly Dictionary<string, List<object>> values;

        internal ResultPropertyCollection(Dictionary<string, List<object>> values)
        {
            this.values = values;
        }

        public bool Contains(string propertyName)
        {
            return values.ContainsKey(propertyName);
        }

        // An absent property gives an empty collection, whose indexer then throws.
        public ResultPropertyValueCollection this[string name]
        {
            get
            {
                List<object> v;
                return new ResultPropertyValueCollection(values.TryGetValue(name, out v) ? v : new List<object>());
            }
        }
    }

    public class ResultPropertyValueCollection
    {
        private readonly List<object> values;

        internal ResultPropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        public object this[int index]
        {
            get { return values[index]; }
        }
    }

    public class SearchResultCollection : IEnumerable, IDisposable
    {
        private readonly List<SearchResult> results;

        internal SearchResultCollection(List<SearchResult> results)
        {
            this.results = results;
        }

        public int Count
        {
            get { return results.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return results.GetEnumerator();
        }

        // The in-memory directory holds no connection or handle to release.
        public void Dispose() { }
    }
}

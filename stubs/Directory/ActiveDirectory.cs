// Stand-in for Active Directory (System.DirectoryServices.ActiveDirectory): domain, forest and
// global catalog, answered from the in-memory directory loaded from stubs/directory.ldif.
// The computer's domain is the first entry with objectClass domain; a forest is named by
// its root domain; a global catalog is a server whose nTDSDSA child has options bit 1.
// Credentials in a DirectoryContext are not checked.
using System.Collections.Generic;

namespace System.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// Only Domain and Forest are declared here, while the library's enum also has DirectoryServer,
    /// ConfigurationSet and ApplicationPartition, so contexts of those kinds cannot be built
    /// against this stub.
    /// </summary>
    public enum DirectoryContextType
    {
        Domain = 0,
        Forest = 1
    }

    public class DirectoryContext
    {
        private readonly string name;
        internal readonly DirectoryContextType ContextType;

        public DirectoryContext(DirectoryContextType contextType, string name, string username, string password)
        {
            ContextType = contextType;
            this.name = name;
        }

        public string Name
        {
            get { return name; }
        }
    }

    public class ActiveDirectoryObjectNotFoundException : Exception
    {
        public ActiveDirectoryObjectNotFoundException(string message) : base(message)
        {
        }
    }

    public class Domain
    {
        internal readonly string Dn;

        private Domain(string dn)
        {
            Dn = dn;
        }

        public string Name
        {
            get { return DirectoryStore.DnsName(Dn); }
        }

        public static Domain GetComputerDomain()
        {
            List<string> domains = DirectoryStore.DomainDns();
            if (domains.Count == 0)
                throw new ActiveDirectoryObjectNotFoundException("Current security context is not associated with an Active Directory domain or forest.");
            return new Domain(domains[0]);
        }
    }

    public class Forest
    {
        private readonly string rootDn;

        private Forest(string rootDn)
        {
            this.rootDn = rootDn;
        }

        public string Name
        {
            get { return DirectoryStore.DnsName(rootDn); }
        }

        // The root of a domain's forest: the shortest domain DN that the domain's DN ends with.
        private static string RootOf(string domainDn)
        {
            string root = domainDn;
            foreach (string d in DirectoryStore.DomainDns())
                if (DirectoryStore.IsUnder(domainDn, d) && d.Length < root.Length)
                    root = d;
            return root;
        }

        public static Forest GetCurrentForest()
        {
            return new Forest(RootOf(Domain.GetComputerDomain().Dn));
        }

        public static Forest GetForest(DirectoryContext context)
        {
            if (context.ContextType != DirectoryContextType.Forest)
                throw new ArgumentException("The context type must be Forest.", "context");
            string dn = DirectoryStore.DomainDns().Find(d =>
                DirectoryStore.DnsName(d).Equals(context.Name, StringComparison.OrdinalIgnoreCase) && RootOf(d) == d);
            if (dn == null)
                throw new ActiveDirectoryObjectNotFoundException("The specified forest " + context.Name + " does not exist or cannot be contacted.");
            return new Forest(dn);
        }

        public GlobalCatalog FindGlobalCatalog()
        {
            var settings = DirectoryStore.Search(rootDn, a =>
            {
                int options;
                return DirectoryStore.HasValue(a, "objectClass", "nTDSDSA") && a.ContainsKey("options")
                    && int.TryParse(a["options"][0] as string, out options) && (options & 1) != 0;
            }, int.MaxValue);
            foreach (StoredEntry s in settings)
            {
                List<object> host;
                if (DirectoryStore.Read(s.Dn.Substring(s.Dn.IndexOf(',') + 1)).TryGetValue("dNSHostName", out host))
                    return new GlobalCatalog((string)host[0], rootDn);
            }
            throw new ActiveDirectoryObjectNotFoundException("A global catalog server could not be found in forest " + Name + ".");
        }
    }

    public class GlobalCatalog
    {
        private readonly string name;
        private readonly string forestRootDn;

        internal GlobalCatalog(string name, string forestRootDn)
        {
            this.name = name;
            this.forestRootDn = forestRootDn;
        }

        public string Name
        {
            get { return name; }
        }

        // Searches the whole forest.
        public DirectorySearcher GetDirectorySearcher()
        {
            // The library's searcher queries the global catalog, which holds only a partial set of
            // attributes for entries outside its own domain, while this one reads every stored
            // attribute under the forest root.
            return new DirectorySearcher(new DirectoryEntry(forestRootDn, false));
        }
    }
}

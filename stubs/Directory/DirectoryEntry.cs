// Stand-in for Active Directory (System.DirectoryServices DirectoryEntry and its property
// collections): entries are read from and written to the in-memory directory loaded from
// stubs/directory.ldif. Property changes are cached until CommitChanges, as in ADSI.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private readonly string path;
        private string dn;
        private bool isNew;
        private PropertyCollection properties;

        public DirectoryEntry(string path)
        {
            this.path = path;
        }

        internal DirectoryEntry(string dn, bool isNew)
        {
            this.dn = dn;
            this.isNew = isNew;
        }

        // Binding is deferred to first use, as in ADSI.
        internal string Dn
        {
            get { return dn ?? (dn = DirectoryStore.ResolvePath(path)); }
        }

        // The in-memory directory holds no connection to release.
        public void Dispose() { }

        public PropertyCollection Properties
        {
            get
            {
                return properties ?? (properties = new PropertyCollection(
                    isNew ? DirectoryStore.NewAttributes() : DirectoryStore.Read(Dn)));
            }
        }

        public DirectoryEntries Children
        {
            get { return new DirectoryEntries(this); }
        }

        public void CommitChanges()
        {
            DirectoryStore.Write(Dn, Properties.Values, isNew);
            isNew = false;
        }

        public void DeleteTree()
        {
            DirectoryStore.DeleteTree(Dn);
        }
    }

    public class DirectoryEntries
    {
        private readonly DirectoryEntry parent;

        internal DirectoryEntries(DirectoryEntry parent)
        {
            this.parent = parent;
        }

        // name is a relative DN such as "CN=x"; the entry exists once CommitChanges is called.
        public DirectoryEntry Add(string name, string schemaClassName)
        {
            int eq = name == null ? -1 : name.IndexOf('=');
            if (eq <= 0)
                throw new COMException("An invalid dn syntax has been specified.", unchecked((int)0x80072032));
            var entry = new DirectoryEntry(name + "," + parent.Dn, true);
            entry.Properties["objectClass"].Value = schemaClassName;
            entry.Properties[name.Substring(0, eq)].Value = name.Substring(eq + 1);
            return entry;
        }
    }

    public class PropertyCollection
    {
        internal readonly Dictionary<string, List<object>> Values;

        internal PropertyCollection(Dictionary<string, List<object>> values)
        {
            Values = values;
        }

        public bool Contains(string propertyName)
        {
            List<object> values;
            return Values.TryGetValue(propertyName, out values) && values.Count > 0;
        }

        // An absent property gives an empty collection; setting its Value adds the property.
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                List<object> values;
                if (!Values.TryGetValue(propertyName, out values))
                    Values[propertyName] = values = new List<object>();
                return new PropertyValueCollection(values);
            }
        }
    }

    public class PropertyValueCollection
    {
        private readonly List<object> values;

        internal PropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        // null when empty, the value itself when single, object[] when multi-valued (as AD).
        public object Value
        {
            get
            {
                if (values.Count == 0)
                    return null;
                return values.Count == 1 ? values[0] : values.ToArray();
            }
            set
            {
                values.Clear();
                if (value is object[])
                    values.AddRange((object[])value);
                else if (value != null)
                    values.Add(value);
            }
        }
    }
}

// Stand-in for Active Directory (System.DirectoryServices): the in-memory directory behind
// the stand-in types. It is loaded from stubs/directory.ldif (found next to this assembly);
// changes are kept for the life of the process, the file is never rewritten.
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;

namespace System.DirectoryServices
{
    internal sealed class StoredEntry
    {
        internal readonly string Dn;
        internal readonly Dictionary<string, List<object>> Attributes;

        internal StoredEntry(string dn, Dictionary<string, List<object>> attributes)
        {
            Dn = dn;
            Attributes = attributes;
        }
    }

    internal static class DirectoryStore
    {
        private static readonly object Sync = new object();
        private static List<StoredEntry> entries;

        private static List<StoredEntry> Entries
        {
            get { return entries ?? (entries = Load()); } // callers hold Sync
        }

        internal static Dictionary<string, List<object>> NewAttributes()
        {
            return new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        }

        internal static COMException NoSuchObject()
        {
            return new COMException("There is no such object on the server.", unchecked((int)0x80072030));
        }

        // Values are strings, except "attr:: base64" values, which are byte[].
        private static List<StoredEntry> Load()
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(DirectoryStore).Assembly.Location), "directory.ldif");
            var list = new List<StoredEntry>();
            StoredEntry current = null;
            foreach (string line in File.ReadAllLines(file))
            {
                if (line.StartsWith("#"))
                    continue;
                if (line.Trim().Length == 0)
                {
                    current = null;
                    continue;
                }
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    throw new FormatException(file + ": not an LDIF line: " + line);
                string name = line.Substring(0, colon);
                bool base64 = colon + 1 < line.Length && line[colon + 1] == ':';
                string text = line.Substring(colon + (base64 ? 2 : 1)).TrimStart(' ');
                if (current == null)
                {
                    if (!name.Equals("dn", StringComparison.OrdinalIgnoreCase) || base64)
                        throw new FormatException(file + ": an entry must start with a plain dn: line: " + line);
                    list.Add(current = new StoredEntry(text, NewAttributes()));
                    continue;
                }
                // AD never returns userPassword on reads; only the logon stand-in uses it.
                if (name.Equals("userPassword", StringComparison.OrdinalIgnoreCase))
                    continue;
                List<object> values;
                if (!current.Attributes.TryGetValue(name, out values))
                    current.Attributes[name] = values = new List<object>();
                // A base64 value is kept as byte[] whatever the attribute, so a text attribute
                // written in base64 in the LDIF (a name with non-ASCII letters, for example) reads
                // back as bytes in this stub, while Active Directory returns a value by its
                // attribute syntax, so such a name comes back as a string.
                values.Add(base64 ? (object)Convert.FromBase64String(text) : text);
            }
            return list;
        }

        private static Dictionary<string, List<object>> Copy(Dictionary<string, List<object>> attributes)
        {
            var copy = NewAttributes();
            foreach (var pair in attributes)
                if (pair.Value.Count > 0)
                    copy[pair.Key] = new List<object>(pair.Value);
            return copy;
        }

        private static StoredEntry Find(string dn)
        {
            return Entries.Find(e => e.Dn.Equals(dn, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsUnder(string dn, string baseDn)
        {
            // DNs are compared here as plain strings that may differ only in case, so a DN spelled
            // with a space after a comma or with other escaping matches nothing in this stub,
            // while the directory treats such spellings as the same name.
            return dn.Equals(baseDn, StringComparison.OrdinalIgnoreCase)
                || dn.EndsWith("," + baseDn, StringComparison.OrdinalIgnoreCase);
        }

        // "DC=example,DC=com" -> "example.com"
        internal static string DnsName(string dn)
        {
            var parts = new List<string>();
            foreach (string rdn in dn.Split(','))
                if (rdn.Trim().StartsWith("DC=", StringComparison.OrdinalIgnoreCase))
                    parts.Add(rdn.Trim().Substring(3));
            return string.Join(".", parts);
        }

        internal static Dictionary<string, List<object>> Read(string dn)
        {
            lock (Sync)
            {
                StoredEntry e = Find(dn);
                if (e == null)
                    throw NoSuchObject();
                return Copy(e.Attributes);
            }
        }

        internal static void Write(string dn, Dictionary<string, List<object>> attributes, bool isNew)
        {
            lock (Sync)
            {
                StoredEntry e = Find(dn);
                if (isNew && e != null)
                    throw new COMException("The object already exists.", unchecked((int)0x80071392));
                if (!isNew && e == null)
                    throw NoSuchObject();
                if (isNew && Find(dn.Substring(dn.IndexOf(',') + 1)) == null)
                    throw NoSuchObject(); // the parent must exist
                Entries.Remove(e);
                Entries.Add(new StoredEntry(dn, Copy(attributes)));
            }
        }

        internal static void DeleteTree(string dn)
        {
            lock (Sync)
            {
                if (Find(dn) == null)
                    throw NoSuchObject();
                Entries.RemoveAll(e => IsUnder(e.Dn, dn));
            }
        }

        // Copies of the entries in the subtree of baseDn that match the filter.
        internal static List<StoredEntry> Search(string baseDn, Predicate<Dictionary<string, List<object>>> match, int limit)
        {
            lock (Sync)
            {
                if (Find(baseDn) == null)
                    throw NoSuchObject();
                var found = new List<StoredEntry>();
                foreach (StoredEntry e in Entries)
                    if (found.Count < limit && IsUnder(e.Dn, baseDn) && match(e.Attributes))
                        found.Add(new StoredEntry(e.Dn, Copy(e.Attributes)));
                return found;
            }
        }

        internal static bool HasValue(Dictionary<string, List<object>> attributes, string name, string value)
        {
            List<object> values;
            return attributes.TryGetValue(name, out values)
                && values.Exists(v => string.Equals(v as string, value, StringComparison.OrdinalIgnoreCase));
        }

        // DNs of the entries with objectClass domain, in file order.
        internal static List<string> DomainDns()
        {
            lock (Sync)
                return Entries.FindAll(e => HasValue(e.Attributes, "objectClass", "domain")).ConvertAll(e => e.Dn);
        }

        // Parses an ADsPath: LDAP://dn, LDAP://server/dn or LDAP://dns.domain.name (GC:// alike).
        internal static string ResolvePath(string path)
        {
            int scheme = path == null ? -1 : path.IndexOf("://", StringComparison.Ordinal);
            string provider = scheme < 0 ? "" : path.Substring(0, scheme);
            if (!provider.Equals("LDAP", StringComparison.OrdinalIgnoreCase) && !provider.Equals("GC", StringComparison.OrdinalIgnoreCase))
                throw new COMException("Unknown error (0x80005000)", unchecked((int)0x80005000));
            string rest = path.Substring(scheme + 3);
            int slash = rest.IndexOf('/');
            if (slash >= 0)
                return rest.Substring(slash + 1);
            if (rest.IndexOf('=') >= 0)
                return rest;
            string dn = DomainDns().Find(d => DnsName(d).Equals(rest, StringComparison.OrdinalIgnoreCase));
            if (dn == null)
                throw new COMException("The server is not operational.", unchecked((int)0x8007203A));
            return dn;
        }
    }

    // RFC 4515 filters with & and equality, the forms the program builds; a filter without
    // outer parentheses is accepted as DirectorySearcher does. Names and values compare
    // case-insensitively.
    internal sealed class LdapFilter
    {
        private readonly string text;
        private int pos;

        private LdapFilter(string text)
        {
            this.text = text;
        }

        internal static Predicate<Dictionary<string, List<object>>> Parse(string filter)
        {
            string f = filter.Trim();
            var parser = new LdapFilter(f.StartsWith("(") ? f : "(" + f + ")");
            try
            {
                var result = parser.ParseFilter();
                if (parser.pos == parser.text.Length)
                    return result;
            }
            catch (FormatException) { }
            catch (IndexOutOfRangeException) { }
            catch (ArgumentOutOfRangeException) { }
            throw new ArgumentException("The " + filter + " search filter is invalid.");
        }

        private void Expect(char c)
        {
            if (text[pos++] != c)
                throw new FormatException();
        }

        private Predicate<Dictionary<string, List<object>>> ParseFilter()
        {
            Expect('(');
            Predicate<Dictionary<string, List<object>>> result;
            if (text[pos] == '&')
            {
                pos++;
                var list = new List<Predicate<Dictionary<string, List<object>>>>();
                while (text[pos] == '(')
                    list.Add(ParseFilter());
                if (list.Count == 0)
                    throw new FormatException();
                result = a => list.TrueForAll(p => p(a));
            }
            else
            {
                int close = text.IndexOf(')', pos); // a ')' inside a value is escaped as \29
                if (close < 0)
                    throw new FormatException();
                result = Item(text.Substring(pos, close - pos));
                pos = close;
            }
            Expect(')');
            return result;
        }

        private static Predicate<Dictionary<string, List<object>>> Item(string item)
        {
            int eq = item.IndexOf('=');
            if (eq <= 0 || "~<>:".IndexOf(item[eq - 1]) >= 0)
                throw new FormatException(); // approximate, ordering and extensible matches are not supported
            string name = item.Substring(0, eq);
            string value = item.Substring(eq + 1);
            if (value.IndexOf('*') >= 0)
                throw new FormatException(); // presence and substring matches are not supported
            string decoded = Encoding.UTF8.GetString(Unescape(value));
            return a => a.ContainsKey(name) && a[name].Exists(v => Matches(v, decoded));
        }

        // \XX escapes become bytes; the whole value is UTF-8.
        private static byte[] Unescape(string value)
        {
            var bytes = new List<byte>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\')
                {
                    bytes.Add(Convert.ToByte(value.Substring(i + 1, 2), 16));
                    i += 2;
                }
                else
                {
                    int n = char.IsHighSurrogate(value[i]) && i + 1 < value.Length ? 2 : 1;
                    bytes.AddRange(Encoding.UTF8.GetBytes(value.Substring(i, n)));
                    i += n - 1;
                }
            }
            return bytes.ToArray();
        }

        // A binary value (a SID) matches its string form S-1-5-...
        private static bool Matches(object stored, string decoded)
        {
            byte[] bytes = stored as byte[];
            if (bytes == null)
                return string.Equals(stored.ToString(), decoded, StringComparison.OrdinalIgnoreCase);
            try
            {
                return new SecurityIdentifier(bytes, 0).Value.Equals(decoded, StringComparison.OrdinalIgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}

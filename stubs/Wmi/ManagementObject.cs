// Stand-in for WMI (System.Management ManagementObject): answers a Win32_Process object's
// ParentProcessId from /proc/<pid>/stat. Only the path form win32_process.handle='<pid>'
// and that one property are supported; anything else throws ManagementException.
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : SystemException
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private static readonly Regex ProcessPath = new Regex(
            @"^\s*win32_process\s*\.\s*handle\s*=\s*(['""])(\d+)\1\s*$", RegexOptions.IgnoreCase);
        private readonly string path;
        private uint? parentProcessId;

        public ManagementObject(string path)
        {
            this.path = path;
        }

        public void Get()
        {
            Match m = ProcessPath.Match(path ?? "");
            if (!m.Success)
                throw new ManagementException("Invalid object path " + path);
            string stat;
            try
            {
                stat = File.ReadAllText("/proc/" + m.Groups[2].Value + "/stat");
            }
            catch (IOException)
            {
                throw new ManagementException("Not found");
            }
            // "pid (comm) state ppid ...": comm may hold spaces and parentheses, so fields are
            // counted from the last ')'.
            string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            parentProcessId = uint.Parse(fields[1]);
        }

        // Win32_Process.ParentProcessId is a uint32, known once Get has read the object.
        public object this[string propertyName]
        {
            get
            {
                if (!string.Equals(propertyName, "ParentProcessId", StringComparison.OrdinalIgnoreCase))
                    throw new ManagementException("Not found");
                return parentProcessId.Value;
            }
        }

        public void Dispose()
        {
        }
    }
}

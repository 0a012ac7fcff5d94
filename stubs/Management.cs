// Stand-in for WMI's System.Management off Windows: answers Win32_Process queries from /proc.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class EnumerationOptions { public TimeSpan Timeout { get; set; } }
    public class ManagementObject : IDisposable
    {
        readonly Dictionary<string, object> properties;
        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }
        /// <summary>
        /// A property name that is not in the dictionary throws KeyNotFoundException in this stub,
        /// unlike WMI, which throws ManagementException.
        /// </summary>
        public object this[string name] { get { return properties[name]; } }
        public void Dispose() { }
    }
    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        readonly List<ManagementObject> items;
        internal ManagementObjectCollection(List<ManagementObject> items) { this.items = items; }
        public IEnumerator<ManagementObject> GetEnumerator() { return items.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }
    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;
        public EnumerationOptions Options { get; private set; }
        public ManagementObjectSearcher(string query) { this.query = query; Options = new EnumerationOptions(); }
        public ManagementObjectCollection Get()
        {
            // Only the Name='…' values are taken from the query, and Options.Timeout is never
            // read, unlike WMI, which evaluates the whole WQL query and honors the timeout.
            string[] names = Regex.Matches(query, "Name='([^']*)'").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
            List<ManagementObject> found = new List<ManagementObject>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (!Int32.TryParse(Path.GetFileName(folder), out pid)) continue;
                try
                {
                    string name = File.ReadAllText(Path.Combine(folder, "comm")).TrimEnd('\n');
                    if (!names.Contains(name)) continue;
                    // Arguments are joined as on a Windows command line, quoted where they hold a space.
                    string line = String.Join(" ", File.ReadAllText(Path.Combine(folder, "cmdline")).TrimEnd('\0').Split('\0').Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
                    DateTime started;
                    using (Process process = Process.GetProcessById(pid)) started = process.StartTime;
                    found.Add(new ManagementObject(new Dictionary<string, object> { { "ProcessId", (uint)pid }, { "Name", name }, { "CommandLine", line }, { "CreationDate", ManagementDateTimeConverter.ToDmtfDateTime(started) } }));
                }
                catch (IOException) { }
                catch (ArgumentException) { }
            }
            return new ManagementObjectCollection(found);
        }
        public void Dispose() { }
    }
    public static class ManagementDateTimeConverter
    {
        /// <summary>
        /// Reads "yyyyMMddHHmmss.ffffff" and a signed offset in minutes; returns local time.
        /// </summary>
        public static DateTime ToDateTime(string dmtf)
        {
            DateTime time = DateTime.ParseExact(dmtf.Substring(0, 21), "yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture);
            return DateTime.SpecifyKind(time.AddMinutes(-Int32.Parse(dmtf.Substring(21), CultureInfo.InvariantCulture)), DateTimeKind.Utc).ToLocalTime();
        }
        internal static string ToDmtfDateTime(DateTime time)
        {
            int offset = (int)TimeZoneInfo.Local.GetUtcOffset(time).TotalMinutes;
            return time.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (offset < 0 ? "-" : "+") + Math.Abs(offset).ToString("000");
        }
    }
}

// Stand-in for System.Management: WMI belongs to Windows. It answers
// "SELECT * FROM Win32_PnPEntity WHERE DeviceID LIKE '<pattern>'" from a table of the devices
// present, one "DeviceID<TAB>Caption" line each, at $PNP_DEVICE_TABLE or pnp-devices.tsv in the
// temp folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex Query = new Regex(@"^SELECT \* FROM Win32_PnPEntity WHERE DeviceID LIKE '(.*)'$", RegexOptions.IgnoreCase);

        public static string TablePath => Environment.GetEnvironmentVariable("PNP_DEVICE_TABLE")
            ?? Path.Combine(Path.GetTempPath(), "pnp-devices.tsv");

        private readonly string _query;

        public ManagementObjectSearcher(string scope, string query)
        {
            _query = query;
        }

        public IEnumerable<ManagementObject> Get()
        {
            var match = Query.Match(_query);
            if (!match.Success)
            {
                throw new NotSupportedException($"Query not supported: {_query}");
            }

            // WQL's LIKE: % stands for any run of characters, _ for any one.
            var pattern = "^" + string.Concat(match.Groups[1].Value.Replace("\\'", "'").Select(c =>
                c == '%' ? ".*" : c == '_' ? "." : Regex.Escape(c.ToString()))) + "$";

            var rows = File.Exists(TablePath) ? File.ReadAllLines(TablePath) : new string[0];
            return rows
                .Select(row => row.Split('\t'))
                .Where(row => row.Length == 2 && Regex.IsMatch(row[0], pattern, RegexOptions.IgnoreCase))
                .Select(row => new ManagementObject(row[0], row[1]))
                .ToList();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, object> _properties;

        public ManagementObject(string deviceId, string caption)
        {
            _properties = new Dictionary<string, object> { ["DeviceID"] = deviceId, ["Caption"] = caption };
        }

        public object this[string propertyName] => _properties[propertyName];
    }
}

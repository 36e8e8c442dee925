// Stand-in for WMI (System.Management), which Mono leaves unimplemented: it answers LastBootUpTime of
// Win32_OperatingSystem from this machine's boot time (btime in /proc/stat), in WMI's datetime text.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management {
  internal sealed class EnumerationOptions {
    public TimeSpan Timeout { get; set; }
  }

  internal sealed class ManagementObjectSearcher : IDisposable {
    private readonly string query;

    public ManagementObjectSearcher(string queryString) { query = queryString; }

    /// <summary>
    /// The Timeout set on these options is never read in this stub, whereas WMI applies it to the
    /// query.
    /// </summary>
    public EnumerationOptions Options { get; } = new EnumerationOptions();

    public ManagementObject[] Get() {
      // In this stub, any other query throws, where WMI would run it.
      if (query != "SELECT LastBootUpTime FROM Win32_OperatingSystem") throw new NotSupportedException(query);
      long btime = long.Parse(File.ReadLines("/proc/stat").First(line => line.StartsWith("btime ")).Substring(6));
      return new[] { new ManagementObject { ["LastBootUpTime"] = new DateTime(1970, 1, 1).AddSeconds(btime).ToString("yyyyMMddHHmmss.ffffff") + "+000" } };
    }

    public void Dispose() { }
  }

  internal sealed class ManagementObject {
    private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

    public object this[string propertyName] { get { return properties[propertyName]; } set { properties[propertyName] = value; } }
  }
}

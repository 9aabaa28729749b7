// Stand-in for WMI (System.Management; Mono's throws NotImplementedException): ManagementObjectSearcher
// answers the WMI classes that Daybreak.Win32.MachineMetadata asks for from this machine:
// Win32_OperatingSystem from /etc/os-release, Win32_VideoController from the display-class (0x03)
// devices in /sys/bus/pci/devices, Win32_Processor from /proc/cpuinfo, and
// root\SecurityCenter2 AntiVirusProduct, of which Linux registers none.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        private static readonly Regex SelectQuery =
            new Regex(@"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)\s*$", RegexOptions.IgnoreCase);

        private readonly string _scope;
        private readonly string _queryString;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            _scope = scope;
            _queryString = queryString;
        }

        public ManagementObjectCollection Get()
        {
            var match = SelectQuery.Match(_queryString);
            if (!match.Success)
            {
                throw new ArgumentException($"Invalid query '{_queryString}'.");
            }

            var instances = Instances(_scope.ToLowerInvariant(), match.Groups["class"].Value.ToLowerInvariant());
            var properties = match.Groups["properties"].Value.Split(',').Select(p => p.Trim()).ToList();
            return new ManagementObjectCollection(instances.Select(instance => new ManagementBaseObject(
                properties.ToDictionary(p => p, p => Property(instance, p), StringComparer.OrdinalIgnoreCase))));
        }

        public void Dispose()
        {
        }

        private object Property(Dictionary<string, object> instance, string name)
        {
            var key = instance.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            if (key == null)
            {
                throw new ArgumentException($"Invalid property '{name}' in query '{_queryString}'.");
            }
            return instance[key];
        }

        private IEnumerable<Dictionary<string, object>> Instances(string scope, string wmiClass)
        {
            switch ($@"{scope}:{wmiClass}")
            {
                case @"root\cimv2:win32_operatingsystem":
                    var os_release = File.ReadAllLines("/etc/os-release")
                        .Select(line => line.Split(new[] { '=' }, 2))
                        .Where(pair => pair.Length == 2)
                        .ToDictionary(pair => pair[0], pair => pair[1].Trim('"'));
                    return new[]
                    {
                        new Dictionary<string, object>
                        {
                            { "Caption", os_release.TryGetValue("NAME", out var name) ? name : null },
                            { "Version", os_release.TryGetValue("VERSION_ID", out var version) ? version : null },
                        }
                    };
                case @"root\cimv2:win32_videocontroller":
                    // Name here is built from the PCI vendor and device IDs, such as
                    // PCI\VEN_xxxx&DEV_yyyy. In WMI, Win32_VideoController's Name is the adapter's
                    // descriptive name.
                    return Directory.GetDirectories("/sys/bus/pci/devices")
                        .Where(device => PciAttribute(device, "class").StartsWith("03"))
                        .Select(device => new Dictionary<string, object>
                        {
                            { "Name", $@"PCI\VEN_{PciAttribute(device, "vendor")}&DEV_{PciAttribute(device, "device")}" },
                        });
                case @"root\cimv2:win32_processor":
                    // Distinct gives one instance per distinct vendor string, so several
                    // processors of the same vendor appear as one. WMI returns one Win32_Processor
                    // instance per processor.
                    return File.ReadAllLines("/proc/cpuinfo")
                        .Select(line => line.Split(new[] { ':' }, 2))
                        .Where(pair => pair.Length == 2 && pair[0].Trim() == "vendor_id")
                        .Select(pair => pair[1].Trim())
                        .Distinct()
                        .Select(vendor => new Dictionary<string, object> { { "Manufacturer", vendor } });
                case @"root\securitycenter2:antivirusproduct":
                    return Enumerable.Empty<Dictionary<string, object>>();
                default:
                    throw new ArgumentException($"Invalid class '{wmiClass}' in namespace '{scope}'.");
            }
        }

        private static string PciAttribute(string device, string attribute)
        {
            return File.ReadAllText(Path.Combine(device, attribute)).Trim().Substring(2).ToUpperInvariant();
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementBaseObject> _objects;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> objects)
        {
            _objects = objects.ToList();
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> _properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties[propertyName];
    }
}

/*
 * Collects a machine description when an instance is constructed: OS caption and version, GPU
 * names, antivirus product names and CPU vendor. Each value comes from a WMI query run through
 * Query, which maps every returned object to a string with the given selector. Any exception
 * inside Query is logged and swallowed, and Query returns the strings gathered up to that point.
 * So a failed query leaves OS or VendorID null when nothing came back, and leaves the lists empty
 * or partial.
 */
using Daybreak.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;

namespace Daybreak.Win32
{
    public class MachineMetadata
    {
        public string OS { get; }
        public List<string> GPUs { get; }
        public List<string> AntiVirus { get; }
        public string VendorID { get; }

        public MachineMetadata()
        {
            // Trim removes the joining space when Version is missing. For example, Caption "X"
            // with a null Version gives "X " and becomes "X".
            OS = Query(@"root\CIMV2", "SELECT Caption, Version FROM Win32_OperatingSystem", os => $"{os["Caption"]} {os["Version"]}".Trim())
                .FirstOrDefault();
            GPUs = Query(@"root\CIMV2", "SELECT Name FROM Win32_VideoController", gpu => (string)gpu["Name"]);
            AntiVirus = Query(@"root\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct", product => (string)product["displayName"]);
            // Only the first Win32_Processor instance's manufacturer is kept.
            VendorID = Query(@"root\CIMV2", "SELECT Manufacturer FROM Win32_Processor", cpu => (string)cpu["Manufacturer"])
                .FirstOrDefault();
        }

        private static List<string> Query(string scope, string query, Func<ManagementBaseObject, string> select)
        {
            var results = new List<string>();
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, query))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementBaseObject obj in collection)
                    {
                        // An exception thrown by the selector is caught below as well, for example
                        // when a property is not a string and the cast fails. Entries added before
                        // that exception stay in the returned list.
                        results.Add(select(obj));
                    }
                }
            }
            catch (Exception exception)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error, $"Exception querying WMI ({scope}) '{query}'!{Environment.NewLine}{exception}");
            }
            return results;
        }
    }
}

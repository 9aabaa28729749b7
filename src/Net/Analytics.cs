/*
 * Passes named events to a MarauderClient and supplies machine details for callers to merge into
 * event data. The details are queried once, when the object is built. BuildSubstitutions
 * separately maps the current user's login and display names to placeholder tokens, and Completion
 * returns the client's shutdown task.
 */
using Daybreak.Core;
using Daybreak.Util;
using Daybreak.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace Daybreak.Net
{
    public class Analytics
    {
        private MarauderClient _marauderClient = null;
        private DateTime _lastWaterfallEventTime = DateTime.MinValue;

        /// <summary>
        /// Built once in the constructor, and AddMachineAnalyticsInfoToExtra reads this one
        /// instance on every call.
        /// </summary>
        private MachineMetadata _machineMetadata = null;

        public Analytics(Networker networker, long AppId, string AccessToken, MarauderClient marauderClient)
        {
            Lumberjack.SafeLog(Lumberjack.Severity.Debug, "Initialising Analytics.");
            _lastWaterfallEventTime = DateTime.UtcNow;

            Lumberjack.SafeLog(Lumberjack.Severity.Debug, "Querying machine metadata.");
            _machineMetadata = new MachineMetadata();
            Lumberjack.SafeLog(Lumberjack.Severity.Spam, "Finished querying machine metadata.");

            _marauderClient = marauderClient;
        }

        public Task Completion()
        {
            return _marauderClient.Shutdown();
        }

        /// <summary>
        /// The extra data is passed as an unbuilt factory, so when or whether it runs is up to the
        /// client.
        /// </summary>
        public void LogEvent(string name, Func<Dictionary<string, object>> extra)
        {
            _marauderClient.LogEvent(name, extra);
        }

        /// <summary>
        /// Names of three characters or fewer are left out. If reading the display name throws, the
        /// user name entry already added is still returned. If both names are the same string, the
        /// later assignment leaves that string mapped to &lt;DisplayName&gt;.
        /// </summary>
        public static Dictionary<string, string> BuildSubstitutions()
        {
            var substitutions = new Dictionary<string, string>();
            try
            {
                var user_name = System.Environment.UserName;
                if (user_name != null && user_name.Length > 3)
                {
                    substitutions[user_name] = "<UserName>";
                }

                var display_name = UserPrincipal.Current.DisplayName;
                if (display_name != null && display_name.Length > 3)
                {
                    substitutions[display_name] = "<DisplayName>";
                }
            }
            catch (Exception exception)
            {
                Lumberjack.SafeLog(Lumberjack.Severity.Error, $"Exception building substitutions!{Environment.NewLine}{exception}");
            }

            return substitutions;
        }

        /// <summary>
        /// Overwrites the os, gpu, antivirus and vendor_id keys in the caller's dictionary and
        /// leaves all other keys alone.
        /// </summary>
        public void AddMachineAnalyticsInfoToExtra(Dictionary<string, object> extra)
        {
            extra["os"] = _machineMetadata.OS;
            extra["gpu"] = _machineMetadata.GPUs;
            extra["antivirus"] = _machineMetadata.AntiVirus;
            extra["vendor_id"] = _machineMetadata.VendorID;
        }
    }
}

/*
 * Holds shared names, registry paths, version strings and folder locations for the library
 * service. It also provides two small lookups: one checks whether a path names a file that must be
 * skipped, and the other reads the initial app library path from the machine registry. The nested
 * static classes group related constant values.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Daybreak.SELDEREXLibraryService
{
    public static class Constants
    {
        public static string ServiceName = "SELDEREXLibraryService";

        private static readonly List<string> BlacklistedFiles = new List<string>()
        {
            "output_log.txt"
        };

        /// <summary>
        /// Checks if the file path is specifically blacklisted.
        /// </summary>
        public static bool IsBlacklistedFile(string filePath)
        {
            // Only the final file name is compared, so the file is excluded in any directory.
            // List.Contains uses default string equality, which is case-sensitive, so
            // "Output_Log.txt" does not match.
            var fileName = Path.GetFileName(filePath);
            return BlacklistedFiles.Contains(fileName);
        }

        public static class Filenames
        {
            public const string ManifestFilename = "manifest.json";
            public const string PatchManifestFilename = "patch_manifest.json";
        }

        public static class Library
        {
            public const string CoreGuid = "CORE";
            public const string CoreDataGuid = "CORE_DATA";
        }

        public static class Registry
        {
            public const string OculusConfigKey = @"SOFTWARE\Oculus VR, LLC\Oculus\Config";
            public const string InitialAppLibraryName = "InitialAppLibrary";
        }

        public static class Version
        {
            public const string LibrarianVersionString = "1.16.0";
            public const string LibrarianDetailedVersionString = LibrarianVersionString + ".0";
        }

        /// <summary>
        /// Returns null when the key or value is absent or the value is not a plain string.
        /// </summary>
        public static string GetInitialAppLibrary()
        {
            string initialLibraryPath = null;
            // Forces the 32-bit registry view, so a 64-bit process reads the same redirected
            // location that a 32-bit process would.
            using (var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (var appKey = baseKey.OpenSubKey(Registry.OculusConfigKey))
            {
                // The kind check rejects expandable strings, multi-strings and binary data even
                // when a value exists.
                if (appKey?.GetValue(Registry.InitialAppLibraryName) != null &&
                    appKey.GetValueKind(Registry.InitialAppLibraryName) == RegistryValueKind.String)
                {
                    initialLibraryPath = Convert.ToString(appKey.GetValue(Registry.InitialAppLibraryName));
                }
            }

            return initialLibraryPath;
        }

        public static class Runtime
        {
            public const string PackageName = "oculus-runtime";
            public const string ServiceName = "SELDEREXService";
        }

        public static class SpecialFolders
        {
            /// <summary>
            /// Computed once, when the class is first used, from the current process's environment.
            /// </summary>
            public readonly static string ProgramFilesUWPFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps");
            public readonly static string WindowsUWPFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "SystemApps");
        }
    }
}

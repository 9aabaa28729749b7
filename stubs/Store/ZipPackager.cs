// Stand-in for the package store's zip packaging: a zip package (manifest.json + files) made from a
// folder, and its signature.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Daybreak.Core;
using Daybreak.Library.Models;

namespace Daybreak.Stubs.Store
{
    public static class ZipPackager
    {
        public static int Run(string[] args)
        {
            if (args.Length < 7 || args.Length > 8)
            {
                Console.Error.WriteLine("usage: Store.exe make-zip <folder> <package.zip> <canonicalName> <CoreApp|AppDlc|AssetBundle> <version> <versionCode> <thirdParty> [launchFile]");
                return 1;
            }

            var folder = Path.GetFullPath(args[0]);
            var zipPath = Path.GetFullPath(args[1]);
            var manifest = new ZipManifest
            {
                CanonicalName = args[2],
                PackageType = (PackageKind) Enum.Parse(typeof(PackageKind), args[3], true),
                Version = args[4],
                VersionCode = int.Parse(args[5]),
                IsThirdParty = bool.Parse(args[6]),
                LaunchFile = args.Length > 7 ? args[7] : null,
                Files = new Dictionary<string, string>()
            };

            var files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                manifest.Files[RelativeName(folder, file)] = Crypto.ComputeHash(null, file);
            }

            File.Delete(zipPath);
            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    archive.CreateEntryFromFile(file, RelativeName(folder, file).Replace('\\', '/'));
                }

                using (var writer = new StreamWriter(archive.CreateEntry("manifest.json").Open()))
                {
                    writer.Write(ManifestUtil.Serialise(manifest));
                }
            }

            Signer.SignFile(zipPath);
            Console.WriteLine($"{zipPath} {zipPath}.sig");
            return 0;
        }

        private static string RelativeName(string folder, string file)
        {
            return file.Substring(folder.Length).TrimStart('/', '\\').Replace('/', '\\');
        }
    }
}

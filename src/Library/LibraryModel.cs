/*
 * Holds a library's folder and checks or builds the folder layout that makes a folder a library.
 * Only the five folders in RequiredFolders decide this. Temp and HotSwap are named here, but they
 * are neither checked nor created.
 */
using System;
using Daybreak.Core;

namespace Daybreak.Library
{
    public class LibraryModel
    {
        internal const string ManifestFolder = "Manifests";
        internal const string SoftwareFolder = "Software";
        internal const string StagingFolder = "Staging";
        internal const string StagedManifestFolder = "StagedManifests";
        internal const string TempFolder = "Temp";
        internal const string HotSwapFolder = "HotSwap";
        internal const string RedistFolder = "Redist";

        private static readonly string[] RequiredFolders =
        {
            ManifestFolder, SoftwareFolder, StagingFolder, StagedManifestFolder, RedistFolder
        };

        /// <summary>
        /// Path is a settable property, so System.IO.Path has to be written out in full inside this
        /// class.
        /// </summary>
        public string Path { get; set; }

        /// <summary>
        /// A folder is a library once every folder that CreateLibrary makes is there.
        /// </summary>
        public static bool IsLibrary(IntPtr? transaction, string path)
        {
            if (!Io.PathIsDirectory(transaction, path))
            {
                return false;
            }

            foreach (var folder in RequiredFolders)
            {
                if (!Io.PathIsDirectory(transaction, System.IO.Path.Combine(path, folder)))
                {
                    return false;
                }
            }

            return true;
        }

        public static LibraryModel CreateLibrary(IntPtr? transaction, string path)
        {
            // Only missing folders are created. Running this over an existing library leaves its
            // contents alone and returns a model for the same path.
            foreach (var folder in RequiredFolders)
            {
                var folderPath = System.IO.Path.Combine(path, folder);
                if (!Io.PathIsDirectory(transaction, folderPath))
                {
                    Io.RecursivelyCreateDirectory(transaction, folderPath);
                }
            }

            return new LibraryModel { Path = path };
        }
    }
}

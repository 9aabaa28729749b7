/*
 * Keeps the set of known libraries in memory and mirrors the user-added ones to libraries.json in
 * the install folder. Reads go through Libraries, which loads from disk on first use and again
 * after the install folder moves. Every change first gets that dictionary, then edits it and the
 * default key in place, and then calls Save. Save writes the whole file again from memory, leaving
 * out the fixed core keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Daybreak.Core;
using Newtonsoft.Json;

namespace Daybreak.Library
{
    /// <summary>
    /// The known libraries by key, kept in a JSON file in the install folder. The core library
    /// and the core data library have fixed keys and are found from the install folder on each
    /// load, so they are not written to the file.
    /// </summary>
    public static class LibraryStore
    {
        private const string CoreKey = "CORE";
        private const string CoreDataKey = "CORE_DATA";

        private const string StoreFilename = "libraries.json";

        private class StoreFile
        {
            [JsonProperty("libraries")]
            public Dictionary<string, string> Libraries { get; set; } = new Dictionary<string, string>();

            [JsonProperty("defaultLibrary")]
            public string DefaultLibrary { get; set; }
        }

        /// <summary>
        /// The in-memory state, plus the store path it was loaded from, which Libraries compares to
        /// detect a changed install folder.
        /// </summary>
        private static Dictionary<string, LibraryModel> libraries;
        private static string defaultLibrary;
        private static string loadedFrom;

        internal static string CoreLibraryPath => Path.Combine(Constants.Paths.InstallDirectory, "Core");

        private static string CoreDataLibraryPath => Path.Combine(Constants.Paths.InstallDirectory, "CoreData");

        private static string StorePath => Path.Combine(Constants.Paths.InstallDirectory, StoreFilename);

        /// <summary>
        /// Loaded on first use, and again when the install folder has changed since.
        /// </summary>
        public static Dictionary<string, LibraryModel> Libraries =>
            libraries != null && loadedFrom == StorePath ? libraries : ReloadLibraries();

        public static string DefaultLibrary
        {
            get
            {
                var known = Libraries;
                // A default key that no longer names a known library reads as null rather than a
                // stale key.
                return defaultLibrary != null && known.ContainsKey(defaultLibrary) ? defaultLibrary : null;
            }
        }

        public static Dictionary<string, LibraryModel> ReloadLibraries()
        {
            var storePath = StorePath;
            var stored = new StoreFile();
            if (Io.PathIsFile(null, storePath))
            {
                // An empty or "null" file deserialises to null. The empty StoreFile is kept in
                // that case, so a bad or blank store still yields the core libraries.
                stored = JsonConvert.DeserializeObject<StoreFile>(Io.ReadFile(null, storePath)) ?? stored;
            }

            var loaded = new Dictionary<string, LibraryModel>
            {
                [CoreKey] = LibraryModel.CreateLibrary(null, CoreLibraryPath)
            };
            // Core data is listed only when its folder is already a complete library. It is never
            // created here.
            if (LibraryModel.IsLibrary(null, CoreDataLibraryPath))
            {
                loaded[CoreDataKey] = new LibraryModel { Path = CoreDataLibraryPath };
            }

            // Stored entries under a fixed key are ignored, so the file can never redirect CORE or
            // CORE_DATA.
            foreach (var pair in stored.Libraries.Where(pair => !loaded.ContainsKey(pair.Key)))
            {
                loaded[pair.Key] = new LibraryModel { Path = pair.Value };
            }

            libraries = loaded;
            defaultLibrary = stored.DefaultLibrary;
            loadedFrom = storePath;
            return libraries;
        }

        public static string AddLibrary(LibraryModel library)
        {
            // Keys are new GUIDs in "D" form, with 32 hex digits in dash-separated groups of
            // 8-4-4-4-12, so they never clash with CORE or CORE_DATA.
            var key = Guid.NewGuid().ToString("D");
            var known = Libraries;
            known[key] = library;
            Save(known);
            return key;
        }

        public static void SetDefaultLibrary(string key)
        {
            var known = Libraries;
            // The key is not checked here. An unknown key is saved but reads back as null from
            // DefaultLibrary.
            defaultLibrary = key;
            Save(known);
        }

        public static void DeleteLibrary(string key)
        {
            var known = Libraries;
            // Removing CORE or CORE_DATA lasts only until the next reload, since both come back
            // from the install folder.
            known.Remove(key);
            if (defaultLibrary == key)
            {
                defaultLibrary = null;
            }

            Save(known);
        }

        private static void Save(Dictionary<string, LibraryModel> known)
        {
            var stored = new StoreFile { DefaultLibrary = defaultLibrary };
            foreach (var pair in known.Where(pair => pair.Key != CoreKey && pair.Key != CoreDataKey))
            {
                stored.Libraries[pair.Key] = pair.Value.Path;
            }

            Io.WriteFile(null, StorePath, JsonConvert.SerializeObject(stored, Formatting.Indented));
        }
    }
}

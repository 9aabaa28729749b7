using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Daybreak.Core;

namespace Daybreak.Library.Models
{
    /// <summary>
    /// Helpers that turn manifests into JSON text and back, picking the concrete manifest type from
    /// the manifestVersion field.
    /// </summary>
    public static class ManifestUtil
    {
        /// <summary>
        /// Mini manifests keep only files whose names end with one of these extensions; the match
        /// is case-sensitive, so ".EXE" is dropped.
        /// </summary>
        private static readonly List<string> MiniManifestWhitelistedExtensions = new List<string>()
        {
            ".exe",
        };

        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
        };

        public static string Serialise(Manifest value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }

        public static string SerialiseMini(Manifest value)
        {
            // Works on a JObject copy so the files can be pruned without changing the Manifest
            // object passed in.
            JObject json = JObject.FromObject(value);
            // Optimise away non-valuable files for mini manifests
            var filesToken = json["files"];
            // A manifest with no "files" object is written out unchanged.
            if (filesToken?.Type == JTokenType.Object)
            {
                // Matching properties are collected first and removed after the loop, because
                // removing a JProperty while enumerating its parent's children would break the
                // enumeration.
                var removablePaths = new List<JProperty>();
                foreach (JProperty child in json["files"].Children().Where(child => child.Type == JTokenType.Property))
                {
                    // For each file in the manifest, check if it matches any of the valuable extensions.
                    // If it doesn't, add it to a list of non-valuable items to remove after iteration.
                    foreach (var ext in MiniManifestWhitelistedExtensions)
                    {
                        if (!child.Name.EndsWith(ext))
                        {
                            removablePaths.Add(child);
                        }
                    }
                }
                foreach (var path in removablePaths)
                {
                    path.Remove();
                }
            }
            // Create the mini manifest
            return json.ToString(Formatting.Indented);
        }

        /// <summary>
        /// Deserialises straight into the requested manifest type with no check of manifestVersion;
        /// the non-generic overload does that dispatch.
        /// </summary>
        public static T Deserialise<T>(string text)
            where T : Manifest
        {
            // Deserialize the manifest
            try
            {
                return JsonConvert.DeserializeObject<T>(text, Settings);
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // Rethrows the inner exception, so callers see the error from the manifest's own
                // code, such as a failed check in OnDeserialized, rather than the reflection
                // wrapper. Its original stack trace is reset by the rethrow.
                throw e.InnerException;
            }
        }

        public static CommonManifest Deserialise(string text)
        {
            // First pass reads only the base fields to learn the manifest kind. The text is then
            // parsed a second time into the matching subclass.
            var commonManifest = Deserialise<Manifest>(text);
            switch (commonManifest.ManifestVersion)
            {
                case ManifestKind.Zip:
                    return Deserialise<ZipManifest>(text);
                case ManifestKind.Chunked:
                    return Deserialise<ChunkedManifest>(text);
                // Any kind other than Zip or Chunked is rejected here, before the required fields
                // of a subclass are checked.
                default:
                    throw new NotImplementedException($"Unsupported manifest version {commonManifest.ManifestVersion}!");
            }
        }
        
        /// <summary>
        /// Any read or parse failure is wrapped in InvalidManifestException, with the original
        /// exception kept as the inner exception. The transaction handle is passed unchanged to
        /// Io.ReadFile.
        /// </summary>
        public static CommonManifest Deserialise(IntPtr? transaction, string manifestPath)
        {
            try
            {
                return Deserialise(Io.ReadFile(transaction, manifestPath));
            }
            catch (Exception e)
            {
                throw new InvalidManifestException($"Unable to read manifest '{manifestPath}'.", e);
            }
        }
        
        public static T Deserialise<T>(IntPtr? transaction, string manifestPath)
            where T : CommonManifest
        {
            try
            {
                return Deserialise<T>(Io.ReadFile(transaction, manifestPath));
            }
            catch (Exception e)
            {
                throw new InvalidManifestException($"Unable to read manifest '{manifestPath}'.", e);
            }
        }
    }

    // The 'Manifest' class defines attributes that exist in every manifest file
    // that Daybreak can parse.
    public class Manifest
    {
        /// <summary>
        /// With Populate, a manifest with no manifestVersion field deserialises as Zip rather than
        /// as the enum's zero value.
        /// </summary>
        [DefaultValue(ManifestKind.Zip)] // We assume it is a Zip manifest of the v1 type
        [JsonProperty("manifestVersion", DefaultValueHandling = DefaultValueHandling.Populate)]
        public ManifestKind ManifestVersion { get; set; }

        /// <summary>
        /// Turns every forward slash in a key into a backslash. Keys that differ only in slash
        /// direction collapse to one entry, and the later one wins. Example: "bin/app.exe" becomes
        /// "bin\app.exe".
        /// </summary>
        protected static Dictionary<string, T> GetLongPathSafeDictionary<T>(Dictionary<string, T> dictionary)
        {
            var fixedDict = new Dictionary<string, T>();
            foreach (var kvp in dictionary)
            {
                fixedDict[kvp.Key.Replace("/", @"\")] = kvp.Value;
            }

            return fixedDict;
        }
    }

    /// <summary>
    /// Adds asset-pack constants and an optional dominant colour to a Zip manifest. The constants
    /// are public static fields, so any caller can reassign them at runtime.
    /// </summary>
    public class AssetPackManifest : ZipManifest
    {
        public static string AssetsSuffix = "_assets";
        public static string OriginalFileName = "original.jpg";
        public static string CoverSquareFilename = "cover_square_image.jpg";
        public static string IconFileName = "icon_image.jpg";
        public static string CoverLandscapeFileName = "cover_landscape_image.jpg";
        public static string SmallLandscapeFileName = "small_landscape_image.jpg";
        public static string LogoTransparentFileName = "logo_transparent_image.png";

        public static int DefaultVersionCode = 1;

        [JsonProperty("dominantColor")]
        public string DominantColor { get; set; } = null;
    }

    // The abstract 'CommonManifest' class defines fields/properties that are shared in both
    // 'Zip' and 'Chunked' manifests. Properties that don't exist in Zip but exist in Chunked manifests
    // should not exist in this class, to avoid false-positive serializations.
    // Note that the reverse case (The field does not exist in Chunked, but does exist in Zip) also applies.
    public abstract class CommonManifest : Manifest
    {
        [JsonIgnore]
        public abstract IEnumerable<string> FileNames { get; }

        [JsonIgnore]
        public abstract Dictionary<string, string> FileHashes { get; }

        [JsonProperty("packageType", Required = Required.Always)]
        public PackageKind PackageType { get; set; }

        /// <summary>
        /// Written and read as "isCore" for compatibility, while the property name marks it as
        /// deprecated.
        /// </summary>
        [JsonProperty("isCore")]
        public bool IsCoreDeprecated { get; set; }

        [JsonProperty("appId")]
        public string AppId { get; set; }

        [JsonProperty("canonicalName", Required = Required.Always)]
        public string CanonicalName { get; set; }

        [JsonProperty("launchFile")]
        public string LaunchFile { get; set; }

        [JsonProperty("launchParameters")]
        public string LaunchParameters { get; set; }
        
        [JsonProperty("launchFile2D")]
        public string LaunchFile2D { get; set; }

        [JsonProperty("launchParameters2D")]
        public string LaunchParameters2D { get; set; }

        [JsonProperty("version")]
        public string Version { get; set; }

        [JsonProperty("versionCode")]
        public int VersionCode { get; set; }

        [JsonProperty("redistributables")]
        public string[] RedistributableIds { get; set; }

        [JsonProperty("firewallExceptionsRequired")]
        public bool FirewallExceptionsRequired { get; set; }

        [JsonProperty("thirdParty")] public bool IsThirdParty { get; set; }

        /// <summary>
        /// The extension check ignores case, unlike the filter used for mini manifests.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<string> ExeFiles => FileNames.Where(file => file.ToLower().EndsWith(".exe"));
    }

    // ZipManifests are a top-level JSON object that Daybreak consumes to
    // retrieve a package. They contain a list of root files that exist in the package, and their
    // respective SHA256 hash.
    public class ZipManifest : CommonManifest
    {
        public ZipManifest()
        {
            // Set in the constructor so a Zip manifest built in code serialises with the right
            // manifestVersion.
            ManifestVersion = ManifestKind.Zip;
        }

        // Example json as follows:
        // {
        //    "manifestVersion": 1, // Signifies... the version of the manifest
        //    "files": { // Defines an object of files
        //       "<filename>": "<sha256-hash>" // A mapping of filenames to their hashes
        //    }
        // }
        [JsonProperty("files", Required = Required.Always)]
        public Dictionary<string, string> Files { get; set; }

        /// <summary>
        /// Runs after JSON population, so Files is already filled. Every key uses backslash
        /// separators from here on.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext ctx)
        {
            Files = GetLongPathSafeDictionary(Files);
        }

        // CommonManifest Implementations
        [JsonIgnore]
        public override IEnumerable<string> FileNames => Files.Keys;

        /// <summary>
        /// Returns the live Files dictionary, not a copy, so changes made through either property
        /// are visible in both.
        /// </summary>
        [JsonIgnore]
        public override Dictionary<string, string> FileHashes => Files;
    }

    // ChunkedManifests are a top-level JSON object that Daybreak consumes to
    // retrieve a package. In addition to a list of files and their hashes, these chunked
    // manifests also declare a segment size per file, and list each segment as an array
    // of [weakHash, strongHash, compressedSize].
    public class ChunkedManifest : CommonManifest
    {
        public ChunkedManifest()
        {
            // Dlc starts as an empty dictionary, so a manifest with no "dlcs" field still has a
            // non-null collection, unless the JSON sets "dlcs" to null explicitly.
            ManifestVersion = ManifestKind.Chunked;
            Dlc = new Dictionary<string, ChunkedManifest>();
        }

        /// <summary>
        /// Segments are stored in JSON as a compact array [weakHash, strongHash, compressedSize]
        /// instead of an object. The element order must be the same in ReadJson and WriteJson.
        /// </summary>
        public class ChunkedSegmentConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(ChunkedSegment);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null)
                    return null;

                var jsonArray = JArray.Load(reader);
                // Fills in existingValue when Json.NET passes one, instead of always creating a
                // new instance.
                var value = existingValue as ChunkedSegment ?? new ChunkedSegment();
                value.WeakHash = (UInt64)jsonArray.ElementAt(0);
                value.StrongHash = (string)jsonArray.ElementAt(1);
                value.CompressedSize = (UInt64)jsonArray.ElementAt(2);
                return value;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                ChunkedSegment segment = (ChunkedSegment)value;
                // UncompressedSize is left out of the array. It is worked out again after each
                // load.
                serializer.Serialize(writer, new object[] { segment.WeakHash, segment.StrongHash, segment.CompressedSize });
            }
        }

        [JsonConverter(typeof(ChunkedSegmentConverter))]
        public class ChunkedSegment
        {
            public UInt64 WeakHash { get; set; }
            public string StrongHash { get; set; }
            public UInt64 CompressedSize { get; set; }

            /// <summary>
            /// Not stored in JSON. OnDeserialized derives it from the file's size and segment size.
            /// </summary>
            [JsonIgnore]
            public UInt64 UncompressedSize { get; set; }
        }

        public class ChunkedFile
        {
            [JsonProperty("sha256")]
            public string Sha256 { get; set; }

            [JsonProperty("size")]
            public UInt64 FileSize { get; set; }

            [JsonProperty("segmentSize")]
            public UInt64 SegmentSize { get; set; }

            [JsonProperty("segments")]
            public List<ChunkedSegment> Segments { get; set; }
        }

        // Child-parent relationship declaration of DLC(child):app(parent).
        // If this value is *not* null, then we are a DLC package.
        // If this value is null, then we are *not* a DLC package.
        [JsonProperty("parentCanonicalName")]
        public string ParentCanonicalName { get; set; }

        // A chunked manifest may have a top-level dlcs object, denoting a JSON
        // object mapping of other chunked manifests.
        // This dictionary holds those chunked manifests.
        [JsonProperty("dlcs")]
        public Dictionary<string, ChunkedManifest> Dlc { get; set; }

        [JsonProperty("files", Required = Required.Always)]
        public Dictionary<string, ChunkedFile> Files { get; set; }

        /// <summary>
        /// Order matters: Files is normalised before segment sizes are derived, and the DLC parent
        /// check runs last so that a rejected manifest still fails through JsonException.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext ctx)
        {
            Files = GetLongPathSafeDictionary(Files);
            // The very last segment is a down-sized segment
            foreach (var file in Files.Values)
            {
                // A file with no segments, such as an empty file, is skipped, so there is no last
                // segment to resize.
                if (file.Segments.Count == 0) continue;
                foreach (var chunk in file.Segments)
                {
                    chunk.UncompressedSize = file.SegmentSize;
                }

                // Every segment is first given the full segment size, then the last one gets the
                // remainder. Example: size 10 with segmentSize 4 gives three segments of 4, 4 and
                // 2 bytes. When the size divides evenly, the last segment stays full.
                var remainder = file.FileSize % file.SegmentSize;
                if (remainder != 0)
                {
                    file.Segments.Last().UncompressedSize = remainder;
                }
            }

            // A DLC package must name its parent. Without one, the whole deserialisation fails.
            if (PackageType == PackageKind.AppDlc && string.IsNullOrEmpty(ParentCanonicalName))
            {
                throw new JsonException($"DLC package {CanonicalName} has no parent!");
            }
        }

        // CommonManifest Implementations
        [JsonIgnore]
        public override IEnumerable<string> FileNames => Files.Keys;

        [JsonIgnore]
        public override Dictionary<string, string> FileHashes => Files.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Sha256);
    }
}

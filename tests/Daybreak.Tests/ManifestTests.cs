/*
 * Checks that ManifestUtil writes manifests as JSON and reads them back, picks the manifest type
 * from the JSON, and derives values such as segment sizes. It also checks how OafError maps
 * notification error codes to its own texts.
 */
using System.Linq;
using Daybreak.IPC;
using Daybreak.Library.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Daybreak.Tests
{
    public class ManifestTests
    {
        /// <summary>
        /// A chunked manifest: one 10-byte file in 4-byte segments given as three triples, and no
        /// DLCs.
        /// </summary>
        private const string ChunkedText = @"{
  ""manifestVersion"": 2, ""packageType"": 0, ""canonicalName"": ""app"",
  ""files"": { ""bin/app.exe"": { ""sha256"": ""aa"", ""size"": 10, ""segmentSize"": 4,
    ""segments"": [[1, ""s1"", 3], [2, ""s2"", 3], [3, ""s3"", 2]] } },
  ""dlcs"": {}
}";

        [Fact]
        public void SerialiseRoundTripsAndMiniKeepsOnlyExeFiles()
        {
            var manifest = new ZipManifest
            {
                CanonicalName = "app",
                PackageType = PackageKind.CoreApp,
                VersionCode = 7,
                Files = new System.Collections.Generic.Dictionary<string, string>
                {
                    { @"bin\app.exe", "aa" }, { @"data\level.dat", "bb" }
                }
            };

            // The full form keeps VersionCode and both files through a round trip.
            var full = (ZipManifest) ManifestUtil.Deserialise(ManifestUtil.Serialise(manifest));
            Assert.Equal(7, full.VersionCode);
            Assert.Equal(2, full.Files.Count);

            // The mini form keeps only the .exe entry, and producing it leaves the source
            // manifest's two files in place.
            var mini = JObject.Parse(ManifestUtil.SerialiseMini(manifest));
            Assert.Equal(new[] { @"bin\app.exe" }, ((JObject) mini["files"]).Properties().Select(p => p.Name));
            Assert.Equal(2, manifest.Files.Count);
        }

        [Fact]
        public void DeserialisePicksKindAndDerivesSegmentSizes()
        {
            var chunked = Assert.IsType<ChunkedManifest>(ManifestUtil.Deserialise(ChunkedText));
            var file = chunked.Files[@"bin\app.exe"];
            // Uncompressed sizes come from size and segmentSize, not from the triples: 10 bytes in
            // 4-byte steps gives 4, 4 and 10 − 8 = 2. A triple's second element becomes
            // StrongHash.
            Assert.Equal(new ulong[] { 4, 4, 2 }, file.Segments.Select(s => s.UncompressedSize));
            Assert.Equal("s2", file.Segments[1].StrongHash);

            // With no manifestVersion and string-valued files, this yields a ZipManifest, and
            // forward slashes in names become backslashes.
            var zip = ManifestUtil.Deserialise(@"{ ""packageType"": 2, ""canonicalName"": ""a"", ""files"": { ""x/y"": ""h"" } }");
            Assert.Equal(ManifestKind.Zip, Assert.IsType<ZipManifest>(zip).ManifestVersion);
            Assert.Equal(@"x\y", zip.FileNames.Single());
        }

        [Fact]
        public void DlcWithoutParentIsRefused()
        {
            // With packageType 1, a manifest lacking parentCanonicalName is refused with
            // JsonException; adding one makes it parse.
            var text = ChunkedText.Replace(@"""packageType"": 0", @"""packageType"": 1");
            Assert.Throws<JsonException>(() => ManifestUtil.Deserialise(text));
            Assert.Equal("app", ManifestUtil.Deserialise(text.Replace(@"""dlcs""", @"""parentCanonicalName"": ""p"", ""dlcs""")).CanonicalName);
        }

        [Fact]
        public void OafErrorFromNotificationKeepsPlatformDescriptionForUnknownCodes()
        {
            // A code OafError knows replaces the platform description with its own text and keeps
            // the stack trace. A non-numeric code gives ErrorCode 0 and keeps the given
            // description.
            var known = new OafError(new RecvNotificationInnerData { errorCode = "1", description = "boom", stackTrace = "st" });
            Assert.Equal("error_generic (1)", known.Description);
            Assert.Equal("st", known.StackTrace);
            Assert.Equal("<Error: error_generic_title, error_generic (1), 1>", known.ToString());

            var unknown = new OafError(new RecvNotificationInnerData { errorCode = "x77", description = "boom" });
            Assert.Equal(0, unknown.ErrorCode);
            Assert.Equal("boom", unknown.Description);
        }
    }
}

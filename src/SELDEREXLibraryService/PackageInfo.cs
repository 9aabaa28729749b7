/*
 * Defines two data holders: a file path paired with the path of its signature, and a package that
 * couples a typed manifest with the location of its extracted zip contents.
 */
using Daybreak.Library.Models;

namespace Daybreak.SELDEREXLibraryService
{
    public class SignedFile
    {
        public SignedFile(string filePath, string signaturePath)
        {
            FilePath = filePath;
            SignaturePath = signaturePath;
        }

        public string FilePath { get; }
        public string SignaturePath { get; }
    }

    /// <summary>
    /// The constraint allows any manifest type derived from CommonManifest, so callers get the
    /// specific manifest type back without casting.
    /// </summary>
    public class PackageInfo<T> where T : CommonManifest
    {
        public T Manifest { get; set; }
        public string ZipContentsPath { get; set; }
    }
}

/*
 * Manifest and package kinds, plus the error for a manifest that cannot be read. ManifestKind has
 * no member with value 0.
 */
using System;

namespace Daybreak.Library.Models
{
    public enum ManifestKind
    {
        Zip = 1,
        Chunked = 2
    }

    public enum PackageKind
    {
        CoreApp,
        AppDlc,
        AssetBundle
    }

    public class InvalidManifestException : Exception
    {
        public InvalidManifestException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}

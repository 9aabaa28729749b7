using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;

namespace Daybreak.Core
{
    public static class Io
    {
        public class IoException : Exception
        {
            public IoException(string message) : base(message)
            {
            }

            public IoException(string message, Exception innerException) : base(message, innerException)
            {
            }
        }

        [Flags]
        public enum AccessRight : uint
        {
            GenericRead = 0x80000000,
            GenericWrite = 0x40000000
        }

        [Flags]
        public enum FileShareMode : uint
        {
            Read = 0x1,
            Write = 0x2
        }

        public enum FileCreationDisposition : uint
        {
            CreateAlways = 2,
            OpenExisting = 3,
            OpenAlways = 4
        }

        public enum FileAttribute : uint
        {
            Normal = 0x80
        }

        public static string ReadFile(IntPtr? transaction, string path) => throw new NotImplementedException();
        public static void WriteFile(IntPtr? transaction, string path, string contents) => throw new NotImplementedException();
        public static bool PathIsFile(IntPtr? transaction, string path) => throw new NotImplementedException();
        public static bool PathIsDirectory(IntPtr? transaction, string path) => throw new NotImplementedException();
        public static void CreateDirectory(IntPtr? transaction, string path) => throw new NotImplementedException();
        public static void RecursivelyCreateDirectory(IntPtr? transaction, string path) => throw new NotImplementedException();
        public static void RecursivelyDeleteDirectory(IntPtr? transaction, string path, bool deleteOnReboot) => throw new NotImplementedException();
        public static IEnumerable<string> RecursivelyEnumerateFiles(IntPtr? transaction, string path) => throw new NotImplementedException();
        public static IEnumerable<Tuple<string, bool>> EnumerateDirectoryContents(IntPtr? transaction, string path, string pattern) => throw new NotImplementedException();
        public static void DeleteFile(IntPtr? transaction, string path) => throw new NotImplementedException();
        public static void UninstallFile(IntPtr? transaction, string path) => throw new NotImplementedException();
        public static void InstallTrustedFile(IntPtr? transaction, string source, string destination) => throw new NotImplementedException();
        public static void InstallUnsafeFile(IntPtr? transaction, string source, string destination) => throw new NotImplementedException();
        public static void CopyFile(IntPtr? transaction, string source, string destination) => throw new NotImplementedException();
        public static void CreateHardLink(IntPtr? transaction, string newPath, string existingPath) => throw new NotImplementedException();
        public static ulong GetFileLinkCount(string path) => throw new NotImplementedException();
        public static ulong GetFileSize(IntPtr? transaction, string path) => throw new NotImplementedException();
        public static ulong GetFileSize(SafeFileHandle handle) => throw new NotImplementedException();
        public static ulong GetPathVolumeId(string path) => throw new NotImplementedException();
        public static string GetDirectoryName(string path) => throw new NotImplementedException();

        public static SafeFileHandle CreateFile(IntPtr? transaction, string path, AccessRight accessRights,
            FileShareMode shareMode, FileCreationDisposition creationDisposition, FileAttribute fileAttribute) =>
            throw new NotImplementedException();

        public static FileSystemAccessRule GetAuthedUsersAccessRule() => throw new NotImplementedException();

        public static void WriteBitmap(IntPtr? transaction, string path, Bitmap bitmap, ImageFormat format) =>
            throw new NotImplementedException();
    }
}

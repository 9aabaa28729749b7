using System;

namespace Daybreak.Library
{
    public class LibraryModel
    {
        public string Path { get; set; }

        public static bool IsLibrary(IntPtr? transaction, string path) => throw new NotImplementedException();

        public static LibraryModel CreateLibrary(IntPtr? transaction, string path) => throw new NotImplementedException();
    }
}

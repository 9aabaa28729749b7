using System;
using System.Collections.Generic;

namespace Daybreak.Library
{
    public static class LibraryStore
    {
        public static Dictionary<string, LibraryModel> Libraries => throw new NotImplementedException();

        public static string DefaultLibrary => throw new NotImplementedException();

        public static Dictionary<string, LibraryModel> ReloadLibraries() => throw new NotImplementedException();

        public static string AddLibrary(LibraryModel library) => throw new NotImplementedException();

        public static void SetDefaultLibrary(string key) => throw new NotImplementedException();

        public static void DeleteLibrary(string key) => throw new NotImplementedException();
    }
}

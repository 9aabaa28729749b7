using System;

namespace Daybreak.Stubs.Store
{
    public static class ZipPackager
    {
        public static int Run(string[] args) => throw new NotImplementedException();
    }
}

using System;

namespace Daybreak.Stubs.Store
{
    public static class ChunkedPackager
    {
        public static int Run(string[] args) => throw new NotImplementedException();
    }
}

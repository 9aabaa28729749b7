using System;

namespace Daybreak.Stubs.Store
{
    public static class Signer
    {
        public static int Run(string[] args) => throw new NotImplementedException();
    }
}

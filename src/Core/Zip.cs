using System;

namespace Daybreak.Core
{
    public static class Zip
    {
        public class ZipException : Exception
        {
            public ZipException(string message, Exception innerException = null) : base(message, innerException)
            {
            }
        }

        public static void Unzip(IntPtr? transaction, string zipPath, string destinationDirectory, Action<long, long> progress) =>
            throw new NotImplementedException();
    }
}

using System;

namespace Daybreak.Core
{
    public static class Crypto
    {
        public class CryptoException : Exception
        {
            public CryptoException(string message, Exception innerException = null) : base(message, innerException)
            {
            }
        }

        public static string ComputeHash(IntPtr? transaction, string path, Action<long, long> progress = null) =>
            throw new NotImplementedException();

        public static string ComputeHash(byte[] data, int length) => throw new NotImplementedException();

        public static string DecryptSignature(string signature) => throw new NotImplementedException();
    }
}

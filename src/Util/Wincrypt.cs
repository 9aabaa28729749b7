using System;
using System.Security.Cryptography.X509Certificates;

namespace Daybreak.Util
{
    public static class Wincrypt
    {
        public static byte[] ExportAsn1PublicKey(X509Certificate2 certificate) => throw new NotImplementedException();

        public static string PrettyPrint(this X509Chain chain) => throw new NotImplementedException();
    }
}

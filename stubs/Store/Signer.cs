using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Daybreak.Core;

namespace Daybreak.Stubs.Store
{
    /// <summary>
    /// Writes file.sig: base64 of an RSA PKCS#1 v1.5 type-1 block over the ASCII text of the file's
    /// strong hash, raised to the private exponent. The key pair is made on first use: the public
    /// key where DAYBREAK_PACKAGE_KEY points, the private key next to it (".private").
    /// </summary>
    public static class Signer
    {
        private static readonly object KeyLock = new object();

        public static int Run(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Store.exe sign <file>");
                return 1;
            }

            try
            {
                SignFile(args[0]);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Unable to sign '{args[0]}': {e.Message}");
                return 1;
            }

            Console.WriteLine($"{args[0]}.sig");
            return 0;
        }

        public static void SignFile(string path)
        {
            var key = PrivateKey();
            var text = Encoding.ASCII.GetBytes(Crypto.ComputeHash(null, path));
            var length = key.Modulus.Length;
            if (text.Length > length - 11)
                throw new InvalidOperationException("The key is too small for the hash.");

            var block = new byte[length];
            block[1] = 0x01;
            for (var i = 2; i < length - text.Length - 1; i++)
                block[i] = 0xFF;
            text.CopyTo(block, length - text.Length);

            var signature = BigInteger.ModPow(Crypto.ToInteger(block), Crypto.ToInteger(key.D), Crypto.ToInteger(key.Modulus));
            File.WriteAllText(path + ".sig", Convert.ToBase64String(Crypto.ToBytes(signature, length)));
        }

        private static RSAParameters PrivateKey()
        {
            var publicPath = Environment.GetEnvironmentVariable("DAYBREAK_PACKAGE_KEY");
            if (string.IsNullOrEmpty(publicPath))
                throw new InvalidOperationException("DAYBREAK_PACKAGE_KEY is not set.");
            var privatePath = publicPath + ".private";

            lock (KeyLock)
            {
                using (var rsa = new RSACryptoServiceProvider(2048))
                {
                    if (File.Exists(publicPath) && File.Exists(privatePath))
                    {
                        rsa.FromXmlString(File.ReadAllText(privatePath));
                    }
                    else
                    {
                        var directory = Path.GetDirectoryName(Path.GetFullPath(publicPath));
                        Directory.CreateDirectory(directory);
                        File.WriteAllText(privatePath, rsa.ToXmlString(true));
                        File.WriteAllText(publicPath, rsa.ToXmlString(false));
                    }

                    return rsa.ExportParameters(true);
                }
            }
        }
    }
}

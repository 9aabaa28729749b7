using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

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

        /// <summary>
        /// Lowercase hex SHA-256 of the file; progress gets (bytes hashed, file size).
        /// </summary>
        public static string ComputeHash(IntPtr? transaction, string path, Action<long, long> progress = null)
        {
            try
            {
                using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sha = SHA256.Create())
                {
                    var buffer = new byte[1 << 20];
                    var total = stream.Length;
                    long done = 0;
                    int read;
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        sha.TransformBlock(buffer, 0, read, null, 0);
                        done += read;
                        progress?.Invoke(done, total);
                    }

                    sha.TransformFinalBlock(buffer, 0, 0);
                    return Hex(sha.Hash);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new Io.IoException($"Error hashing '{path}': {e.Message}", e);
            }
        }

        public static string ComputeHash(byte[] data, int length)
        {
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(data, 0, length));
        }

        /// <summary>
        /// Reads a package signature: base64 of an RSA PKCS#1 v1.5 type-1 block over ASCII text,
        /// raised here to the public exponent of the key in DAYBREAK_PACKAGE_KEY.
        /// </summary>
        public static string DecryptSignature(string signature)
        {
            RSAParameters key;
            byte[] signed;
            try
            {
                var keyPath = Environment.GetEnvironmentVariable("DAYBREAK_PACKAGE_KEY");
                if (string.IsNullOrEmpty(keyPath))
                    throw new CryptoException("DAYBREAK_PACKAGE_KEY is not set.");
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(File.ReadAllText(keyPath));
                    key = rsa.ExportParameters(false);
                }

                signed = Convert.FromBase64String(signature.Trim());
            }
            catch (CryptoException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new CryptoException("Unable to read the signature or the package key.", e);
            }

            var modulus = ToInteger(key.Modulus);
            var value = ToInteger(signed);
            if (value >= modulus)
                throw new CryptoException("The signature is out of the key's range.");

            var block = ToBytes(BigInteger.ModPow(value, ToInteger(key.Exponent), modulus), key.Modulus.Length);
            var padding = 2;
            while (padding < block.Length && block[padding] == 0xFF)
                padding++;
            if (block[0] != 0x00 || block[1] != 0x01 || padding < 10 || padding == block.Length || block[padding] != 0x00)
                throw new CryptoException("The signature has no PKCS#1 type-1 padding.");

            var text = block.Skip(padding + 1).ToArray();
            if (text.Any(b => b > 0x7F))
                throw new CryptoException("The signed text is not ASCII.");
            return Encoding.ASCII.GetString(text);
        }

        public static BigInteger ToInteger(byte[] bigEndian) =>
            new BigInteger(bigEndian.Reverse().Concat(new byte[] {0}).ToArray());

        public static byte[] ToBytes(BigInteger value, int length)
        {
            var littleEndian = value.ToByteArray();
            var bigEndian = new byte[length];
            for (var i = 0; i < Math.Min(length, littleEndian.Length); i++)
                bigEndian[length - 1 - i] = littleEndian[i];
            return bigEndian;
        }

        private static string Hex(byte[] hash) => BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}

/*
 * Pins TLS server certificates and code-signing certificates to built-in tables of SHA-1
 * public-key hashes. Initialise installs a process-wide validation callback and limits the
 * protocol to TLS 1.2, so it must run before any requests that should be checked. Server chains
 * and signed files both go through ValidateCertificateChain. That method hashes each chain element
 * and compares the list against the given pin table.
 */
using Daybreak.Core;
using Daybreak.Util;
using System;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Daybreak.Net
{
    public static class CertificatePinner
    {
        /**
         * One set of SHA1 hashes for SSL certificates is built into the software at build time.
         *
         * The leaf and ICA certificates are pinned, but the root is not.
         */
        private static readonly string[][] TrustedSslCertificateChains =
        {
            new []
            {
                "sha1/gzF+YoVCU9bXeDGQ7JGQVumRueM=", // leaf
                "sha1/3lKvjNsfmrn+WmfDhvr2iVh/yRs=", // ICA
            },

            new []
            {
                "sha1/1ww8E0AYsR2oX5lndk2hwp2Uosk=", // ICA
            },

            new []
            {
                "sha1/MKTmT952ivztWpCEKDBGeSwpFXA=", // leaf
                "sha1/4hWDB5AgSukEjv9gSHiPDTjSHgM=", // ICA
            },

            // Cloudflare Origin CA
            new []
            {
                "sha1/pAxBOexXG4LaNLWfIl+M4ZIFdRY=",
            },
        };

        /**
         * In addition, we also pin for signing certificates of packages downloaded from the set of sites above.
         */
        private static readonly string[][] TrustedCodeCertificateChains =
        {
            new[]
            {
                "sha1/aDMOYTWFIVkpg6PI0tLhQG56s8E=", // leaf,
                "sha1/l1Lo1CjFiAJWwPEKd7BZuRiSQrg=", // ICA
                "sha1/ohY563ozPxmTzp20Os/Mn09covI=", // root
            }
        };

        /// <summary>
        /// Sets static ServicePointManager state, which applies to connections made through it
        /// across the whole process. Calling it again just re-assigns the same values.
        /// </summary>
        public static void Initialise()
        {
            ServicePointManager.ServerCertificateValidationCallback = ServerCertificateValidationCallback;
            ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Hashes the bytes returned by Wincrypt.ExportAsn1PublicKey for the certificate, not the
        /// whole certificate, and formats the result as sha1/ plus base64 to match the pin strings.
        /// Returns null on any failure, and null never equals a pin string, so that chain cannot
        /// match.
        /// </summary>
        private static string ComputeCertificateHash(X509Certificate2 cert)
        {
            try
            {
                using (var sha1 = SHA1.Create())
                {
                    var cert_public_key = Wincrypt.ExportAsn1PublicKey(cert);
                    var b64_cert_hash = Convert.ToBase64String(sha1.ComputeHash(cert_public_key));

                    return $"sha1/{b64_cert_hash}";
                }
            }
            catch (Exception exc)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception hashing certificate:{Environment.NewLine}{exc}");
                return null;
            }
        }

        /// <summary>
        /// Chain elements run leaf first, as the pins do; a pin must equal the first entries of the
        /// chain in that order.
        /// </summary>
        private static bool ValidateCertificateChain(X509Chain chain, string[][] trustedChains)
        {
            // Holds one hash per chain element, in the chain's order. An element whose hashing
            // failed appears as null both here and in the warning log below.
            var chain_sha1s = chain.ChainElements
                .Cast<X509ChainElement>()
                .Select(elt => ComputeCertificateHash(elt.Certificate))
                .ToList();

            foreach (var elt in trustedChains)
            {
                // Pins are compared from the leaf end, so a two-entry leaf/ICA pin matches only a
                // chain whose first two hashes are exactly those.
                if (chain_sha1s.Count >= elt.Length &&
                    chain_sha1s.Take(elt.Length).SequenceEqual(elt))
                {
                    return true;
                }
            }

            Lumberjack.Log(Lumberjack.Severity.Warning, $"Couldn't validate certificate chain: {String.Join(" <- ", chain_sha1s)}");
            Lumberjack.Log(Lumberjack.Severity.Debug, $"Full chain details:{Environment.NewLine}{chain.PrettyPrint()}");

            return false;
        }

        private static bool ServerCertificateValidationCallback(
            object sender,
            X509Certificate certificate,
            X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // Any platform policy error rejects the certificate before pins are looked at, so a
            // pin match can never override a name mismatch or an untrusted chain.
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, $"Rejecting SSL certificate due to policy error:  {sslPolicyErrors}.");
                return false;
            }

            var valid = false;
            // A throw while hashing or comparing counts as a failed validation rather than
            // escaping into the TLS handshake.
            try
            {
                valid = ValidateCertificateChain(chain, TrustedSslCertificateChains);
            }
            catch (Exception exc)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception validating SSL certificate!{Environment.NewLine}{exc}");
                valid = false;
            }

            if (!valid)
            {
                Lumberjack.Log(Lumberjack.Severity.Warning, $"SSL certificate failed validation!");
            }
            return valid;
        }

        /// <summary>
        /// Reads the signer certificate embedded in the signed file at path, so an unsigned or
        /// unreadable file throws and the method returns false. The chain is built with default
        /// policy, which checks revocation unless disableRevocationCheck is set.
        /// </summary>
        public static bool ValidateCodeSignature(string path, bool disableRevocationCheck = false)
        {
            try
            {
                var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));

                var chain = new X509Chain();

                if (disableRevocationCheck)
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                }

                // Only a chain the platform can build reaches the pin check. The code pin has
                // three entries, so the built chain's first three hashes must be that leaf, ICA
                // and root, in that order.
                if (!chain.Build(cert))
                {
                    foreach (X509ChainElement elt in chain.ChainElements)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Debug, $"Chain element {elt.Certificate}:  {elt.Information}");
                    }
                    foreach (X509ChainStatus status in chain.ChainStatus)
                    {
                        Lumberjack.Log(Lumberjack.Severity.Debug, $"Chain status: {status.StatusInformation}");
                    }

                    Lumberjack.Log(Lumberjack.Severity.Error, $"Constructing X509Chain failed.");
                    return false;
                }

                return ValidateCertificateChain(chain, TrustedCodeCertificateChains);
            }
            catch (Exception exc)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Exception validating code signature:{Environment.NewLine}{exc}");
                return false;
            }
        }
    }
}

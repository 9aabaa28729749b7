/*
 * Builds a DER SubjectPublicKeyInfo from a certificate's public key using AsnWriter, and renders
 * an X509Chain as readable text. The text has one block per chain element, each with its own
 * statuses, followed by the statuses of the chain as a whole. The two helpers share no state.
 */
using System;
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Daybreak.Util
{
    public static class Wincrypt
    {
        /// <summary>
        /// The certificate's DER SubjectPublicKeyInfo: its key algorithm with parameters, and the key.
        /// </summary>
        public static byte[] ExportAsn1PublicKey(X509Certificate2 certificate)
        {
            var key = certificate.PublicKey;
            var writer = new AsnWriter(AsnEncodingRules.DER);
            // The outer SEQUENCE holds two things in order: the AlgorithmIdentifier and the key's
            // BIT STRING.
            using (writer.PushSequence())
            {
                // The inner SEQUENCE is the AlgorithmIdentifier: the key algorithm's OID, then its
                // parameters if there are any.
                using (writer.PushSequence())
                {
                    writer.WriteObjectIdentifier(key.Oid.Value);
                    var parameters = key.EncodedParameters?.RawData;
                    // Parameters that are absent or empty are left out, so the AlgorithmIdentifier
                    // then holds only the OID. Present parameters are already DER, so
                    // WriteEncodedValue copies them in as they are, without wrapping them again.
                    if (parameters != null && parameters.Length > 0)
                    {
                        writer.WriteEncodedValue(parameters);
                    }
                }
                // Without an explicit count, WriteBitString records zero unused bits, so the key
                // bytes fill the BIT STRING exactly.
                writer.WriteBitString(key.EncodedKeyValue.RawData);
            }
            return writer.Encode();
        }

        public static string PrettyPrint(this X509Chain chain)
        {
            var text = new StringBuilder();
            // Numbers the elements in enumeration order, starting at 0 with the chain's first
            // element.
            var index = 0;
            foreach (var element in chain.ChainElements)
            {
                var certificate = element.Certificate;
                text.AppendLine($"[{index++}] Subject: {certificate.Subject}");
                text.AppendLine($"    Issuer: {certificate.Issuer}");
                text.AppendLine($"    Serial: {certificate.SerialNumber}, thumbprint: {certificate.Thumbprint}");
                text.AppendLine($"    Valid from {certificate.NotBefore:u} to {certificate.NotAfter:u}");
                // Uses an empty array in place of a null status array, so the loop then adds no
                // lines.
                foreach (var status in element.ChainElementStatus ?? Array.Empty<X509ChainStatus>())
                {
                    text.AppendLine($"    Status: {status.Status}: {status.StatusInformation?.Trim()}");
                }
            }
            foreach (var status in chain.ChainStatus ?? Array.Empty<X509ChainStatus>())
            {
                text.AppendLine($"Chain status: {status.Status}: {status.StatusInformation?.Trim()}");
            }
            return text.ToString();
        }
    }
}

/*
 * Encodes ciphertext, IV and optional unprotected attributes as a DER CMS ContentInfo of type
 * EncryptedData, the form MelvolinEncryptedData parses. Every public overload funnels into the
 * protected Asn1Set version. The AES-256-CBC overloads supply that OID. The key-identifier
 * overloads wrap the identifier in a one-entry dictionary under a fixed attribute OID. The
 * dictionary overload turns each entry into one attribute.
 */
using System;
using System.Net;
using System.Collections.Generic;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Nist;

namespace LorvoNia
{
    public class MelvolinEncryptedDataBuilder
    {
        /// <summary>
        /// Gives the same bytes as the KeyIdentifierLong setter, so a long written here reads back
        /// unchanged; for example, on a little-endian host, 1 becomes 01 00 00 00 00 00 00 00.
        /// </summary>
        private static byte[] LongToBytes(long KeyIdentifier)
        {
            byte[] keyIdentifierBytes = null;

            if (BitConverter.IsLittleEndian)
                keyIdentifierBytes = BitConverter.GetBytes(KeyIdentifier);
            else
                keyIdentifierBytes = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(KeyIdentifier));

            return keyIdentifierBytes;
        }

        public static byte[] BuildEncryptedDataAes256Cbc(byte[] EncryptedContent, byte[] IV, long KeyIdentifier)
        {
            return BuildEncryptedData(NistObjectIdentifiers.IdAes256Cbc.Id, EncryptedContent, IV, LongToBytes(KeyIdentifier));
        }

        public static byte[] BuildEncryptedDataAes256Cbc(byte[] EncryptedContent, byte[] IV, byte[] KeyIdentifier)
        {
            return BuildEncryptedData(NistObjectIdentifiers.IdAes256Cbc.Id, EncryptedContent, IV, KeyIdentifier);
        }

        public static byte[] BuildEncryptedDataAes256Cbc(byte[] EncryptedContent, byte[] IV, Dictionary<string, byte[]> UnprotectedAttrs)
        {
            return BuildEncryptedData(NistObjectIdentifiers.IdAes256Cbc.Id, EncryptedContent, IV, UnprotectedAttrs);
        }

        public static byte[] BuildEncryptedData(string AlgorithmIdentifier, byte[] EncryptedContent, byte[] IV)
        {
            // The typed local selects the Asn1Set overload, which a bare null argument could not
            // pick unambiguously. The result has no unprotected attributes.
            Asn1Set unprotectedAttributes = null;
            return BuildEncryptedData(AlgorithmIdentifier, EncryptedContent, IV, unprotectedAttributes);
        }

        public static byte[] BuildEncryptedData(string AlgorithmIdentifier, byte[] EncryptedContent, byte[] IV, long KeyIdentifier)
        {

            Dictionary<string, byte[]> unprotectedAttrs = new Dictionary<string, byte[]>();
            // This attribute OID is the one MelvolinEncryptedData looks for when it fills
            // KeyIdentifier.
            unprotectedAttrs.Add("2.16.840.1.101.2.1.5.66", LongToBytes(KeyIdentifier));

            return BuildEncryptedData(AlgorithmIdentifier, EncryptedContent, IV, unprotectedAttrs);
        }

        public static byte[] BuildEncryptedData(string AlgorithmIdentifier, byte[] EncryptedContent, byte[] IV, byte[] KeyIdentifier)
        {
            // The identifier bytes are used as given, so any length is encoded, but
            // KeyIdentifierLong later needs at least 8 bytes.
            if(KeyIdentifier == null)
                throw new ArgumentNullException("KeyIdentifier is null");

            Dictionary<string, byte[]> unprotectedAttrs = new Dictionary<string, byte[]>();
            unprotectedAttrs.Add("2.16.840.1.101.2.1.5.66", KeyIdentifier);

            return BuildEncryptedData(AlgorithmIdentifier, EncryptedContent, IV, unprotectedAttrs);
        }

        public static byte[] BuildEncryptedData(string AlgorithmIdentifier, byte[] EncryptedContent, byte[] IV, Dictionary<string, byte[]> UnprotectedAttrs)
        {
            // A null dictionary throws, while an empty one is allowed and produces output without
            // unprotected attributes.
            if (UnprotectedAttrs == null)
                throw new ArgumentNullException("KeyIdentifier is null");

            Asn1Set unprotectedAttributes = null;
            if (UnprotectedAttrs.Count > 0)
            {
                Asn1EncodableVector unprotectedAttrsVector = new Asn1EncodableVector();
                foreach (KeyValuePair<string, byte[]> attr in UnprotectedAttrs)
                {
                    // Each entry becomes SEQUENCE { OID, SET { OCTET STRING } }, the sequence
                    // layout the parser tries first.
                    unprotectedAttrsVector.Add(new Asn1Encodable[] { new DerSequence(new Asn1Encodable[] { new DerObjectIdentifier(attr.Key), new DerSet(new DerOctetString(attr.Value)) }) });
                }
                unprotectedAttributes = new DerSet(unprotectedAttrsVector);
            }

            return BuildEncryptedData(AlgorithmIdentifier, EncryptedContent, IV, unprotectedAttributes);
        }

        protected static byte[] BuildEncryptedData(string AlgorithmIdentifier, byte[] EncryptedContent, byte[] IV, Asn1Set UnprotectedAttrs)
        {
           
            // The inner content type is plain Data. The IV is stored as the algorithm's
            // octet-string parameters, which the parser casts back with DerOctetString.
            DerObjectIdentifier encryptedContentType = CmsObjectIdentifiers.Data;
            Asn1OctetString encodedContent = new DerOctetString(EncryptedContent);
            AlgorithmIdentifier encryptionAlgorithm = new AlgorithmIdentifier(new DerObjectIdentifier(AlgorithmIdentifier), new DerOctetString(IV));
           
            EncryptedContentInfo encryptedContentInfo = new EncryptedContentInfo(encryptedContentType, encryptionAlgorithm, encodedContent);

            // UnprotectedAttrs may be null here, in which case no unprotected attributes are
            // written.
            EncryptedData encryptedData = new EncryptedData(encryptedContentInfo, UnprotectedAttrs);
            // The EncryptedData is wrapped in a ContentInfo labelled EncryptedData and
            // DER-encoded, giving the byte array MelvolinEncryptedData's constructor reads.
            ContentInfo contentInfo = new ContentInfo(CmsObjectIdentifiers.EncryptedData, encryptedData.ToAsn1Object());

            return contentInfo.GetEncoded();
        }
    }
}

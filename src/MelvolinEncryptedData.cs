/*
 * Decodes a DER-encoded CMS ContentInfo holding an EncryptedData structure into its ciphertext,
 * encryption algorithm OID, IV and optional key identifier. The constructor does all the parsing,
 * and the properties only hold the results. It reads the layout written by
 * MelvolinEncryptedDataBuilder, and KeyIdentifierLong mirrors that builder's long encoding.
 */
using System;
using System.Net;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.Nist;

namespace LorvoNia
{
    public class MelvolinEncryptedData
    {
        private byte[] _EncryptedContent;
        private string _AlgorithmIdentifier;
        private byte[] _IV;
        /// <summary>
        /// Stays null when the input carries no matching unprotected attribute.
        /// </summary>
        private byte[] _KeyIdentifier;

        public byte[] EncryptedContent
        {
            get { return _EncryptedContent; }
            set { _EncryptedContent = value; }
        }

        public byte[] IV
        {
            get { return _IV; }
            set { _IV = value; }
        }

        public string AlgorithmIdentifier
        {
            get { return _AlgorithmIdentifier; }
            set { _AlgorithmIdentifier = value; }
        }

        public byte[] KeyIdentifier
        {
            get { return _KeyIdentifier; }
            set { _KeyIdentifier = value; }
        }

        /// <summary>
        /// Reads the first 8 bytes of KeyIdentifier, and BitConverter throws if the identifier is
        /// null or shorter than 8 bytes. The byte layout matches the builder's LongToBytes; for
        /// example, on a little-endian host, 1 corresponds to 01 00 00 00 00 00 00 00.
        /// </summary>
        public long KeyIdentifierLong
        {
            get
            {
                if(BitConverter.IsLittleEndian)
                    return BitConverter.ToInt64(_KeyIdentifier, 0);
                else
                    return System.Net.IPAddress.HostToNetworkOrder(BitConverter.ToInt64(_KeyIdentifier, 0));
            }
            set
            {
                if (BitConverter.IsLittleEndian)
                    _KeyIdentifier = BitConverter.GetBytes(value);
                else
                    _KeyIdentifier = BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(value));
            }
        }

        /// <summary>
        /// Content is expected to be a ContentInfo whose content is an EncryptedData, as
        /// BuildEncryptedData produces.
        /// </summary>
        public MelvolinEncryptedData(byte[] Content)
        {
            /* Decode ASN.1 structure */
            Asn1InputStream asnInputStream = new Asn1InputStream(Content);
            ContentInfo contentInfo = ContentInfo.GetInstance(asnInputStream.ReadObject()); // Unwrap 
            asnInputStream.Close();
            /* Now use the content */
            EncryptedData encryptedData = EncryptedData.GetInstance(contentInfo.Content); //contentInfo contains EncryptedData

            this.EncryptedContent = encryptedData.EncryptedContentInfo.EncryptedContent.GetOctets();
            this.AlgorithmIdentifier = encryptedData.EncryptedContentInfo.ContentEncryptionAlgorithm.ObjectID.Id;
            // The cast requires the algorithm parameters to be a bare octet string, which is how
            // the builder stores the IV. Any other parameter type throws InvalidCastException.
            this.IV = ((DerOctetString)encryptedData.EncryptedContentInfo.ContentEncryptionAlgorithm.Parameters).GetOctets(); //Parameters contains InitialisationVector

            Asn1Set unprotectedAttrs = encryptedData.UnprotectedAttrs;
            if (unprotectedAttrs != null)
            {
                // Two layouts are accepted. One is a set of attribute sequences, each an OID
                // followed by a value set. The other is a set that directly holds one attribute's
                // OID and value set.
                if(unprotectedAttrs.Count > 0 && unprotectedAttrs[0] is Asn1Sequence)
                {
                    foreach(Asn1Sequence attr in unprotectedAttrs)
                    {
                        // Attributes with fewer than two parts are skipped, while a value part
                        // that is not a set throws.
                        if(attr.Count < 2)
                            continue;

                        Asn1Set attributeValueSet = attr[1] as Asn1Set;
                        if(attributeValueSet == null)
                            throw new Exception();

                        DerObjectIdentifier attributeType = attr[0] as DerObjectIdentifier;
                        // Only this attribute type is read, and only the first octet string in its
                        // value set. If the attribute appears more than once, the last one wins.
                        if(attributeType != null && attributeType.Id == "2.16.840.1.101.2.1.5.66")
                        {
                            Asn1OctetString keyIdentifierOctets = attributeValueSet[0] as Asn1OctetString;
                            if(keyIdentifierOctets == null)
                                throw new Exception();
                            this.KeyIdentifier = keyIdentifierOctets.GetOctets();
                        }
                    }
                }
                else if (unprotectedAttrs.Count == 2)
                {
                    Asn1Set attributeValueSet = unprotectedAttrs[1] as Asn1Set;
                    if (attributeValueSet == null)
                        throw new Exception();

                    DerObjectIdentifier attributeType = unprotectedAttrs[0] as DerObjectIdentifier;
                    if (attributeType != null && attributeType.Id == "2.16.840.1.101.2.1.5.66")
                    {
                        Asn1OctetString keyIdentifierOctets = attributeValueSet[0] as Asn1OctetString;
                        if (keyIdentifierOctets == null)
                            throw new Exception();
                        this.KeyIdentifier = keyIdentifierOctets.GetOctets();
                    }
                }
            }
        }
    }
}

/*
 * Round-trips encrypted-data structures through the builder and the parser: content, IV, algorithm
 * and a numeric key identifier come back unchanged. The key identifier is picked out from among
 * several unprotected attributes, stays null when none is given, and is still read when the
 * attribute is encoded as a set holding the OID and a set of values.
 */
using System;
using System.Collections.Generic;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Nist;

using Xunit;

namespace LorvoNia.Tests
{
    public class MelvolinEncryptedDataTests
    {
        private const string KeyIdentifierOid = "2.16.840.1.101.2.1.5.66";
        private static readonly byte[] Content = new byte[] { 1, 2, 3, 4, 5 };
        private static readonly byte[] IV = new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };

        /// <summary>
        /// Subclassing gives access to the BuildEncryptedData overload that takes a raw attribute
        /// set, with algorithm, content and IV fixed.
        /// </summary>
        private class AttributeSetBuilder : MelvolinEncryptedDataBuilder
        {
            internal static byte[] Build(Asn1Set UnprotectedAttrs)
            {
                return BuildEncryptedData(NistObjectIdentifiers.IdAes256Cbc.Id, Content, IV, UnprotectedAttrs);
            }
        }

        [Fact]
        public void EncryptedDataWithKeyIdentifierParsesBack()
        {
            MelvolinEncryptedData data = new MelvolinEncryptedData(MelvolinEncryptedDataBuilder.BuildEncryptedDataAes256Cbc(Content, IV, 0x1122334455667788L));

            // The content comes back byte for byte, so the builder stores it as given rather than
            // encrypting it.
            Assert.Equal(Content, data.EncryptedContent);
            Assert.Equal(IV, data.IV);
            Assert.Equal("2.16.840.1.101.3.4.1.42", data.AlgorithmIdentifier);
            Assert.Equal(0x1122334455667788L, data.KeyIdentifierLong);
        }

        [Fact]
        public void KeyIdentifierIsFoundAmongAttributesOrLeftNull()
        {
            Dictionary<string, byte[]> attributes = new Dictionary<string, byte[]>();
            attributes.Add("1.2.840.113549.1.9.3", new byte[] { 9, 9 });
            attributes.Add(KeyIdentifierOid, new byte[] { 8, 7, 6 });

            Assert.Equal(new byte[] { 8, 7, 6 }, new MelvolinEncryptedData(MelvolinEncryptedDataBuilder.BuildEncryptedDataAes256Cbc(Content, IV, attributes)).KeyIdentifier);
            Assert.Null(new MelvolinEncryptedData(MelvolinEncryptedDataBuilder.BuildEncryptedData(NistObjectIdentifiers.IdAes256Cbc.Id, Content, IV)).KeyIdentifier);
            // The cast selects the byte-array overload, where a null identifier throws
            // ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => MelvolinEncryptedDataBuilder.BuildEncryptedDataAes256Cbc(Content, IV, (byte[])null));
        }

        [Fact]
        public void KeyIdentifierIsReadFromSetHoldingOidAndValues()
        {
            Asn1Set attribute = new DerSet(new Asn1EncodableVector(new DerObjectIdentifier(KeyIdentifierOid), new DerSet(new DerOctetString(new byte[] { 3, 2, 1 }))));

            Assert.Equal(new byte[] { 3, 2, 1 }, new MelvolinEncryptedData(AttributeSetBuilder.Build(attribute)).KeyIdentifier);
        }
    }
}

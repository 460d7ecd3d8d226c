/*
 * Tests the XML form of an EC public key: the plain element layout, a round trip through signed
 * XML that restores coordinates, curve, Id and signer, and the ways serializing and loading refuse
 * bad input. Keys are copied from fresh ECKey instances by a helper, and signers are throwaway
 * certificates.
 */
using System;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

using Xunit;

using LorvoNia.Keys;

namespace LorvoNia.Tests
{
    public class ECPublicKeyTests
    {
        private const string Xmldsig11 = "http://www.w3.org/2009/xmldsig11#";

        /// <summary>
        /// Copies curve and coordinates from a generated key and sets the Id, leaving Signer unset.
        /// </summary>
        private static ECPublicKey PublicKeyOf(ECKey Key, long Id)
        {
            ECPublicKey publicKey = new ECPublicKey();
            publicKey.CurveOId = Key.CurveOId;
            publicKey.X = Key.X;
            publicKey.Y = Key.Y;
            publicKey.Id = Id;
            return publicKey;
        }

        [Fact]
        public void ToXmlStringWritesECKeyValue()
        {
            ECKey key = new ECKey();
            XmlDocument document = new XmlDocument();
            document.LoadXml(PublicKeyOf(key, 7).ToXmlString());
            XmlElement root = document.DocumentElement;

            Assert.Equal("ECKeyValue", root.LocalName);
            Assert.Equal(Xmldsig11, root.NamespaceURI);
            Assert.Equal("7", root.GetAttribute("Id"));
            Assert.Equal("urn:oid:1.3.36.3.3.2.8.1.1.7", root["NamedCurve", Xmldsig11].GetAttribute("URI"));
            // The PublicKey text is base64 of the uncompressed point form: a 0x04 byte followed by
            // X, then Y.
            Assert.Equal(new byte[] { 0x04 }.Concat(key.X).Concat(key.Y), Convert.FromBase64String(root["PublicKey", Xmldsig11].InnerText));
        }

        [Fact]
        public void SignedXmlLoadsBackWithSigner()
        {
            X509Certificate2 signer = TestCertificates.Create("Key signer");
            ECPublicKey original = PublicKeyOf(new ECKey(), 99);

            ECPublicKey loaded = new ECPublicKey();
            loaded.LoadXml(original.ToSignedXmlString(signer));

            Assert.Equal(99, loaded.Id);
            Assert.Equal(original.X, loaded.X);
            Assert.Equal(original.Y, loaded.Y);
            Assert.Equal(original.CurveOId, loaded.CurveOId);
            Assert.Equal(signer, loaded.Signer);
            // Equals takes the signer into account, and the original has no Signer until it is
            // assigned below.
            Assert.False(original.Equals(loaded));
            original.Signer = signer;
            Assert.True(original.Equals(loaded));
        }

        [Fact]
        public void DefaultIdIsSignedAndReadBackAsZero()
        {
            ECPublicKey loaded = new ECPublicKey();
            loaded.LoadXml(PublicKeyOf(new ECKey(), 0).ToSignedXmlString(TestCertificates.Create("Key signer")));

            Assert.Equal(0, loaded.Id);
        }

        [Theory]
        [InlineData("CurveOId")]
        [InlineData("X")]
        [InlineData("Y")]
        public void ToXmlNeedsCurveAndCoordinates(string Missing)
        {
            ECPublicKey publicKey = PublicKeyOf(new ECKey(), 1);
            // Reflection clears the named property, so one theory covers each of the three
            // required fields.
            typeof(ECPublicKey).GetProperty(Missing).SetValue(publicKey, null);

            Assert.Throws<NullReferenceException>(() => publicKey.ToXml());
        }

        [Fact]
        public void ToSignedXmlRefusesCertificateWithoutPrivateKey()
        {
            X509Certificate2 certificate = TestCertificates.WithoutPrivateKey(TestCertificates.Create("Key signer"));

            // A certificate reloaded from its public export has no private key to sign with.
            Assert.Throws<ArgumentException>(() => PublicKeyOf(new ECKey(), 1).ToSignedXml(certificate));
        }

        [Fact]
        public void LoadXmlRefusesMalformedXml()
        {
            X509Certificate2 signer = TestCertificates.Create("Key signer");
            ECPublicKey publicKey = PublicKeyOf(new ECKey(), 5);
            ECPublicKey shortKey = PublicKeyOf(new ECKey(), 5);
            shortKey.X = shortKey.X.Skip(1).ToArray();

            // Each case must throw exactly ArgumentException: a wrong root element, an unsigned
            // element, a signed one whose namespace no longer matches, and a key whose X is one
            // byte short.
            Assert.Throws<ArgumentException>(() => new ECPublicKey().LoadXml("<KeyValue />"));
            Assert.Throws<ArgumentException>(() => new ECPublicKey().LoadXml(publicKey.ToXmlString()));
            Assert.Throws<ArgumentException>(() => new ECPublicKey().LoadXml(publicKey.ToSignedXmlString(signer).Replace(Xmldsig11, "urn:other")));
            Assert.Throws<ArgumentException>(() => new ECPublicKey().LoadXml(shortKey.ToSignedXmlString(signer)));
        }

        [Fact]
        public void LoadXmlRefusesKeySwappedAfterSigning()
        {
            X509Certificate2 signer = TestCertificates.Create("Key signer");
            XmlDocument document = PublicKeyOf(new ECKey(), 5).ToSignedXml(signer);
            // The signed document's PublicKey text is swapped for another key's while the
            // Signature stays as it was, so only the signature check can catch the change.
            document.DocumentElement["PublicKey"].InnerText = PublicKeyOf(new ECKey(), 5).ToXml().DocumentElement["PublicKey"].InnerText;

            // Assert.Throws<Exception> demands the base Exception type itself, not a subclass,
            // along with the exact message.
            Exception error = Assert.Throws<Exception>(() => new ECPublicKey().LoadXml(document.DocumentElement.OuterXml));
            Assert.Equal("Invalid signature", error.Message);
        }
    }
}

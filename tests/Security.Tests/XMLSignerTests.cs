/*
 * Tests XML signing and checking by Id reference. A signature over the element with a given Id
 * verifies with the signer's own key and reports that certificate. It fails with another key or
 * after the content changes, and is refused when the Id occurs twice. GovTalk checks look for the
 * signature inside Body.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Xunit;

namespace LorvoNia.Tests
{
    public class XMLSignerTests
    {
        [Fact]
        public void SignedElementVerifiesOnlyWithSignerKeyAndUnchangedContent()
        {
            X509Certificate2 signer = TestCertificates.Create("Signer");
            XmlDocument document = new XmlDocument();
            document.LoadXml("<Message><Data Id=\"data1\"><Value>42</Value></Data></Message>");

            XmlElement signature = XMLSigner.GenerateXMLSignature(document, "data1", signer);
            // The signature is appended outside the referenced Data element, so adding it does not
            // change the signed content.
            document.DocumentElement.AppendChild(signature);

            X509Certificate2 certificate = null;
            Assert.True(XMLSigner.VerifyXMLSignature(document, signature, ref certificate));
            Assert.Equal(signer, certificate);
            // This overload checks against a given RSA public key, and one from a different
            // certificate must fail.
            Assert.False(XMLSigner.VerifyXMLSignature(document.DocumentElement, signature, TestCertificates.Create("Other").GetRSAPublicKey()));

            document.GetElementsByTagName("Value")[0].InnerText = "43";
            // Only the text changes here, yet the reference digest no longer matches, so
            // verification returns false rather than throwing.
            Assert.False(XMLSigner.VerifyXMLSignature(document.DocumentElement, signature));
        }

        [Fact]
        public void VerificationRefusesDuplicateId()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<Message><Data Id=\"data1\"><Value>42</Value></Data></Message>");
            XmlElement signature = XMLSigner.GenerateXMLSignature(document, "data1", TestCertificates.Create("Signer"));
            // Cloning the Data element along with its Id gives two elements with Id data1, which
            // verification rejects by throwing.
            document.DocumentElement.AppendChild(document.DocumentElement.FirstChild.CloneNode(true));

            Assert.Throws<CryptographicException>(() => XMLSigner.VerifyXMLSignature(document.DocumentElement, signature));
        }

        [Fact]
        public void GovTalkSignatureInBodyVerifiesUntilChanged()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<GovTalkMessage xmlns=\"http://www.govtalk.gov.uk/CM/envelope\"><Header /><Body><Content Id=\"content1\"><Value>42</Value></Content></Body></GovTalkMessage>");
            XmlElement signature = XMLSigner.GenerateXMLSignature(document, "content1", TestCertificates.Create("GovTalk signer"));
            // The signature goes into Body, where VerifyGovTalkXMLSignature looks for it.
            document.GetElementsByTagName("Body")[0].AppendChild(signature);

            Assert.True(XMLSigner.VerifyGovTalkXMLSignature(document));

            document.GetElementsByTagName("Value")[0].InnerText = "43";
            Assert.False(XMLSigner.VerifyGovTalkXMLSignature(document));
        }

        [Theory]
        [InlineData("<GovTalkMessage><Header /></GovTalkMessage>")]
        [InlineData("<GovTalkMessage><Body><Content /></Body></GovTalkMessage>")]
        public void GovTalkVerificationNeedsSignatureInBody(string Xml)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(Xml);

            // A message without Body, or a Body holding no Signature, throws ArgumentException
            // instead of returning false.
            Assert.Throws<ArgumentException>(() => XMLSigner.VerifyGovTalkXMLSignature(document));
        }

        [Fact]
        public void SigningRefusesCertificateWithoutPrivateKey()
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml("<Data Id=\"data1\" />");

            Assert.Throws<ArgumentException>(() => XMLSigner.GenerateXMLSignature(document, "data1", TestCertificates.WithoutPrivateKey(TestCertificates.Create("Signer"))));
        }
    }
}

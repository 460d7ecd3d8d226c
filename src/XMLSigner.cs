/*
 * Creates and checks XML digital signatures through CustomSignedXml, so references resolve by
 * matching Id attributes. Signing uses a certificate's RSA private key, exclusive canonicalization
 * with comments, and one reference to one element. It returns a detached Signature element for the
 * caller to insert. The verification overloads differ in where the key comes from: the signature's
 * own KeyInfo or a supplied RSA key. The Body-based check verifies against the whole document.
 */
using System;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;

namespace LorvoNia
{
    public class XMLSigner
    {
        public static XmlElement GenerateXMLSignature(XmlDocument Document, string ElementId, X509Certificate2 Certificate)
        {

            return GenerateXMLSignature(Document.DocumentElement, ElementId, Certificate);
        }

        public static XmlElement GenerateXMLSignature(XmlElement Xml, string ElementId, X509Certificate2 SignerCertificate)
        {
            // Only certificates with an RSA private key are accepted, and any other certificate
            // fails here before any signing work.
            if(!SignerCertificate.HasPrivateKey)
                throw new ArgumentException("Signer certificate must contain private key");
            if (!(SignerCertificate.PrivateKey is RSA))
                throw new ArgumentException("Signer certificates private key must be RSA");

            CustomSignedXml signedXml = new CustomSignedXml(Xml);
            signedXml.SigningKey = SignerCertificate.PrivateKey;

            Reference rSigned = new Reference();
            // The reference resolves through CustomSignedXml.GetIdElement, so exactly one element
            // in the tree must carry this Id value.
            rSigned.Uri = "#" + ElementId;

            // The same canonicalization is used for the reference and for SignedInfo below. No
            // enveloped-signature transform is added, so a Signature later placed inside the
            // signed element must be removed before checking.
            XmlDsigExcC14NWithCommentsTransform transform = new XmlDsigExcC14NWithCommentsTransform();
            rSigned.AddTransform(transform);
            signedXml.AddReference(rSigned);

            KeyInfo keyInfo = new KeyInfo();
            // Only the signer's own certificate goes into KeyInfo, not its chain.
            keyInfo.AddClause(new KeyInfoX509Data(SignerCertificate, X509IncludeOption.EndCertOnly));
            signedXml.KeyInfo = keyInfo;

            signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NWithCommentsTransformUrl;
            signedXml.ComputeSignature();



            // The returned element is not yet part of the document tree.
            return signedXml.GetXml();
        }

        public static bool VerifyXMLSignature(XmlDocument Document, XmlElement SignatureElement, ref X509Certificate2 Certificate)
        {
            return VerifyXMLSignature(Document.DocumentElement, SignatureElement, ref Certificate);
        }

        public static bool VerifyXMLSignature(XmlElement Xml, XmlElement SignatureElement, ref X509Certificate2 Certificate)
        {
            CustomSignedXml signedXml =  new CustomSignedXml(Xml);
            signedXml.LoadXml(SignatureElement);
            // The first X.509 clause holding a certificate supplies Certificate. It is set before
            // the check, so it is filled even when the signature is invalid.
            foreach (var clause in signedXml.KeyInfo)
            {
                if (clause is KeyInfoX509Data)
                {
                    KeyInfoX509Data signingCertificate = clause as KeyInfoX509Data;
                    if (signingCertificate.Certificates.Count > 0 && signingCertificate.Certificates[0] is X509Certificate2)
                    {
                        Certificate = signingCertificate.Certificates[0] as X509Certificate2;
                        break;
                    }
                }
            }
            // With no argument, CheckSignature uses the key carried in KeyInfo.
            return signedXml.CheckSignature();
        }

        public static bool VerifyGovTalkXMLSignature(XmlDocument Document)
        {
            // The first Body element in the document is used, together with the first Signature
            // anywhere below it.
            XmlNodeList bodyElements = Document.GetElementsByTagName("Body");
            if (bodyElements.Count == 0)
                throw new ArgumentException("Cannot find Body element");
            XmlElement body = bodyElements[0] as XmlElement;

            XmlNodeList signatureElements = body.GetElementsByTagName("Signature");
            if (signatureElements.Count == 0)
                throw new ArgumentException("Cannot find Signature in body element");
            XmlElement signature = signatureElements[0] as XmlElement;

            // The signature is checked against the whole document, so its references may point
            // anywhere in it.
            CustomSignedXml signedXml = new CustomSignedXml(Document);
            signedXml.LoadXml(signature);

            return signedXml.CheckSignature();
        }

        public static bool VerifyXMLSignature(XmlElement Xml, XmlElement SignatureElement)
        {
            CustomSignedXml signedXml = new CustomSignedXml(Xml);
            signedXml.LoadXml(SignatureElement);

            return signedXml.CheckSignature();
        }

        /// <summary>
        /// Checks against the given RSA key instead of a key taken from KeyInfo.
        /// </summary>
        public static bool VerifyXMLSignature(XmlElement Xml, XmlElement SignatureElement, RSA PublicKey)
        {
            CustomSignedXml signedXml = new CustomSignedXml(Xml);
            signedXml.LoadXml(SignatureElement);

            return signedXml.CheckSignature(PublicKey);
        }
    }
}

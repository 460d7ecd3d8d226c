/*
 * Holds a named-curve EC public key with an optional numeric Id and signer certificate, and
 * converts it to and from an ECKeyValue XML element. ToXml writes the curve as a urn:oid URI and
 * the point as base64 of 0x04 followed by X and Y. ToSignedXml adds an RSA XML signature over that
 * element through XMLSigner, using the Id as the reference target. LoadXml reverses this: it
 * detaches the Signature child, fills the curve, point and Id from the remaining children, and
 * then checks the signature over what is left, recording the certificate carried in the signature.
 */
using System;
using System.Linq;
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Asn1.TeleTrust;

namespace LorvoNia.Keys
{
    public class ECPublicKey
    {
        private string _CurveOId;
        private byte[] _X;
        private byte[] _Y;
        private long _Id;
        private X509Certificate2 _Signer;

        /// <summary>
        /// Serves as the Id attribute, and therefore the signature reference, whenever Id is zero
        /// or negative.
        /// </summary>
        internal string ECKeyValueDefaultId = "ECKeyValueId";

        public string CurveOId
        {
            get { return _CurveOId; }
            set { _CurveOId = value; }
        }

        public byte[] X
        {
            get { return _X; }
            set { _X = value; }
        }

        public byte[] Y
        {
            get { return _Y; }
            set { _Y = value; }
        }

        public long Id
        {
            get { return _Id; }
            set { _Id = value; }
        }

        public X509Certificate2 Signer
        {
            get { return _Signer; }
            set { _Signer = value; }
        }

        public string ToXmlString()
        {
            return ToXml().DocumentElement.OuterXml;
        }

        public XmlDocument ToXml()
        {
            // All three must be set before serialising. ToXmlString and ToSignedXml fail the same
            // way, because they call this method.
            if(CurveOId == null)
                throw new NullReferenceException("CurveOId cannot be null");
            if (X == null)
                throw new NullReferenceException("X cannot be null");
            if (Y == null)
                throw new NullReferenceException("Y cannot be null");

            XmlDocument document = new XmlDocument();

            XmlElement element = document.CreateElement("ECKeyValue");
            // The namespace is written as a plain xmlns attribute on the root, and LoadXml
            // compares that attribute's value literally.
            element.SetAttribute("xmlns","http://www.w3.org/2009/xmldsig11#");
            
            // LoadXml parses only a numeric Id. A key written with the default text Id therefore
            // reads back with Id unchanged, which is 0 on a new object.
            if (Id > 0)
                element.SetAttribute("Id", Id.ToString());
            else
                element.SetAttribute("Id",ECKeyValueDefaultId);
            
            document.AppendChild(element);

            
            XmlElement curve = document.CreateElement("NamedCurve");
            curve.SetAttribute("URI", "urn:oid:" + _CurveOId);
            element.AppendChild(curve);

            XmlElement publicKey = document.CreateElement("PublicKey");
            // Example: 32-byte X and Y give 65 bytes (0x04, then X, then Y), which is the
            // uncompressed point layout LoadXml requires.
            publicKey.InnerText = Convert.ToBase64String(new byte[] { 0x04 }.Concat(X).Concat(Y).ToArray());
            element.AppendChild(publicKey);

            return document;
        }

        public void LoadXml(string XmlString)
        {

            XmlDocument document = new XmlDocument();
            document.LoadXml(XmlString);

            // Only the first ECKeyValue element in the document is used, and it need not be the
            // root.
            XmlNodeList keyValueElements = document.GetElementsByTagName("ECKeyValue");
            if(keyValueElements.Count == 0)
                throw new ArgumentException("Cannot find ECKeyValue");

            XmlElement treeRoot = keyValueElements[0] as XmlElement;

            XmlElement signature = null;
            // The Signature must be a direct child of ECKeyValue. If it is nested deeper, it is
            // not found and loading fails.
            foreach(XmlElement childElement in treeRoot.ChildNodes)
            {
                if(childElement.Name == "Signature")
                {
                    signature = childElement;
                    break;
                }
            }
            if(signature == null)
                throw new ArgumentException("XML is not signed");

            if(treeRoot == null || treeRoot.Name != "ECKeyValue")
                throw new ArgumentException("Root element must be ECKeyValue");

            if (treeRoot.GetAttribute("xmlns") != "http://www.w3.org/2009/xmldsig11#")
                throw new ArgumentException("Invalid xmlns");


            // Remove signed element from XML tree as it cannot verifying signature after extraction
            treeRoot.RemoveChild(signature);

            // A non-numeric Id, such as the default one, is skipped without error.
            if (treeRoot.HasAttribute("Id"))
            {
                long outId;
                if (long.TryParse(treeRoot.GetAttribute("Id"), out outId))
                    Id = outId;
            }


            // After the Signature is removed, only NamedCurve and PublicKey may remain, and any
            // other child element throws. If one is repeated, the last occurrence wins.
            foreach (XmlElement element in treeRoot.ChildNodes)
            {
                if(element.Name == "NamedCurve")
                {
                    string attributeUri = element.GetAttribute("URI");
                    if(!attributeUri.StartsWith("urn:oid:") || attributeUri.Length < "urn:oid:".Length )
                            throw new ArgumentException("Invalid NamedCurve OId");

                    CurveOId = attributeUri.Substring("urn:oid:".Length);
                    // A curve OID unknown to TeleTrusTNamedCurves is rejected.
                    if (TeleTrusTNamedCurves.GetName(new DerObjectIdentifier(CurveOId)) == null)
                        throw new ArgumentException("Invalid NamedCurve OId");
                }
                else if(element.Name == "PublicKey")
                {
                    string base64PublicKey = element.InnerText;
                    byte[] publicKeyBytes = Convert.FromBase64String(base64PublicKey);
                    // Only 65 bytes starting with 0x04 are accepted, that is, one uncompressed
                    // point with 32-byte coordinates.
                    if(publicKeyBytes.Length != 65 || publicKeyBytes[0] != 0x04)
                        throw new ArgumentException("Invalid public key");

                    X = publicKeyBytes.Skip(1).Take(32).ToArray();
                    // Skip(1).Take(32) takes bytes 1 to 32 as X, and Skip(33) takes bytes 33 to 64
                    // as Y.
                    Y = publicKeyBytes.Skip(32 + 1).ToArray();
                }
                else
                {
                    throw new ArgumentException("Invalid XML");
                }
            }

            X509Certificate2 certificate = null;
            // The signature is checked against treeRoot with the Signature already removed, which
            // is the form the element had when ToSignedXml signed it. Fields set above stay set
            // even when this check throws.
            bool valid = XMLSigner.VerifyXMLSignature(treeRoot, signature, ref certificate);
            if(!valid)
                throw new Exception("Invalid signature");

            // Signer keeps its previous value when the signature carries no X.509 certificate.
            if (certificate != null)
                Signer = certificate;
        }

        public XmlDocument ToSignedXml(X509Certificate2 SignerCertificate)
        {
            // XMLSigner repeats this check and also requires the private key to be RSA.
            if(!SignerCertificate.HasPrivateKey)
                throw new ArgumentException("Certificate doesn't have private key");

            XmlDocument document = ToXml();
            // The reference must name the same string ToXml put in the Id attribute, so the same
            // positive-Id-or-default choice is repeated here.
            XmlElement signature = XMLSigner.GenerateXMLSignature(document, Id > 0 ? Id.ToString() : ECKeyValueDefaultId,SignerCertificate);
            // The Signature is appended after signing, inside the element it covers, so verifying
            // requires removing it first, as LoadXml does.
            document.DocumentElement.AppendChild(signature);
            return document;
        }

        public string ToSignedXmlString(X509Certificate2 SignerCertificate)
        {
            return ToSignedXml(SignerCertificate).DocumentElement.OuterXml;
        }

        /// <summary>
        /// All five fields must match: X and Y byte by byte, and Signer through its own Equals. Any
        /// other object, including null, falls back to reference equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj is ECPublicKey)
            {
                ECPublicKey other = obj as ECPublicKey;
                return X.SequenceEqual(other.X)
                    && Y.SequenceEqual(other.Y)
                    && CurveOId == other.CurveOId
                    && Id == other.Id
                    && Equals(Signer, other.Signer);
            }
            else
            {
                return base.Equals(obj);
            }
        }

    }
}

/*
 * Resolves signature reference URIs for SignedXml by scanning the whole document for elements
 * whose Id attribute matches the reference, which is how XMLSigner signs and verifies elements
 * such as ECKeyValue.
 */
using System.Xml;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;

namespace LorvoNia
{
    public class CustomSignedXml : SignedXml
    {
        public CustomSignedXml(XmlElement xml)
        :
        base(xml)
        {
        }

        public CustomSignedXml(XmlDocument xml)
        :
        base(xml)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement found = null;
            // Only attributes named exactly Id count. A second match throws, so a reference never
            // resolves to an ambiguous element. No match returns null.
            foreach (XmlNode node in document.SelectNodes("//*[@Id]"))
            {
                XmlElement element = node as XmlElement;
                if (element != null && element.GetAttribute("Id") == idValue)
                {
                    if (found != null)
                        throw new CryptographicException("Malformed reference element.");
                    found = element;
                }
            }
            return found;
        }
    }

   
}

using System.Xml;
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
            foreach (XmlNode node in document.SelectNodes("//*[@Id]"))
            {
                XmlElement element = node as XmlElement;
                if (element != null && element.GetAttribute("Id") == idValue)
                    return element;
            }
            return null;
        }
    }

   
}

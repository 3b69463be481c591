using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace nfsecomum
{
    public static class AssinadorXml
    {
        // Assina o elemento 'tag' que tem o atributo 'atributoId' (referência "#" + valor) e põe a Signature
        // logo depois do elemento 'tagIrma', ou do próprio elemento assinado quando 'tagIrma' é null.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagIrma, ref XmlDocument doc)
        {
            XmlElement elemento = null;
            foreach (XmlElement e in doc.GetElementsByTagName(tag, "*"))
                if (elemento == null && e.HasAttribute(atributoId))
                    elemento = e;

            AssinaturaXml assinatura = new AssinaturaXml(doc);
            assinatura.SigningKey = certificado.PrivateKey;
            assinatura.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA1Url;
            Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
            referencia.DigestMethod = SignedXml.XmlDsigSHA1Url;
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);
            assinatura.KeyInfo = new KeyInfo();
            assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinatura.ComputeSignature();

            XmlNode irma = tagIrma == null ? elemento : doc.GetElementsByTagName(tagIrma, "*")[0];
            irma.ParentNode.InsertAfter(doc.ImportNode(assinatura.GetXml(), true), irma);
        }

        // Os Id do Link3 são números, que não são nomes XML: o elemento é achado pelo atributo Id.
        public class AssinaturaXml : SignedXml
        {
            public AssinaturaXml(XmlDocument doc) : base(doc) { }

            public override XmlElement GetIdElement(XmlDocument doc, string id)
            {
                return (XmlElement)doc.SelectSingleNode("//*[@Id='" + id + "']");
            }
        }
    }
}

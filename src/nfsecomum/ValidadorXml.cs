using System;
using System.IO;
using System.Xml;

namespace nfsecomum
{
    public static class ValidadorXml
    {
        // Valida o documento contra o schema da pasta do programa; o primeiro erro sai como XmlSchemaValidationException.
        public static void ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            doc.Schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoXsd));
            doc.Validate(null);
        }
    }
}

/*
 * Calls the Link3 SOAP service through two document-style operations; each sends the request XML
 * as one string and returns the answer XML found in the return element. Url must be set before
 * calling.
 */
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy_link3
{
    [WebServiceBinding(Name = "nfseWebServiceSoapBinding", Namespace = "http://nfse.link3.com.br/")]
    public class nfseWebService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("", RequestNamespace = "http://nfse.link3.com.br/", ResponseNamespace = "http://nfse.link3.com.br/")]
        [return: XmlElement("return")]
        public string gerarNfse(string xml)
        {
            return (string)Invoke("gerarNfse", new object[] { xml })[0];
        }

        [SoapDocumentMethod("", RequestNamespace = "http://nfse.link3.com.br/", ResponseNamespace = "http://nfse.link3.com.br/")]
        [return: XmlElement("return")]
        public string cancelarNfse(string xml)
        {
            return (string)Invoke("cancelarNfse", new object[] { xml })[0];
        }
    }
}

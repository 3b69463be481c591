/*
 * xUnit tests that drive plugin_link3 through IPluginSolucao against a local HTTP service on a
 * free loopback port, started once for the whole run. Each test runs in a fresh temporary folder
 * set as the current directory, so the relative controle/ paths the tests read from start empty.
 * Requests come from the example files under exemplos and are renumbered by Lote. The service
 * keeps what it issued in memory for the whole run, so a repeated number would be refused as a
 * duplicate. Parallel runs are disabled because the current directory is shared by the whole
 * process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace testes
{
    // Cada teste chama o plug-in como o integrador, por IPluginSolucao, contra o stand-in do Link3 (stubs/),
    // numa pasta de trabalho própria para que controle/ comece vazia. Cada um usa RPS de números só seus.
    public class PluginLink3Testes : IDisposable
    {
        /// <summary>
        /// Captured before any test changes the current directory; it locates teste.pfx, exemplos
        /// and the schema, and Dispose restores it.
        /// </summary>
        private static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A static initializer runs once per process, so every test shares one service and its
        /// in-memory record of issued and cancelled NFS-e.
        /// </summary>
        private static readonly string Url = IniciaServico();
        private const string Cnpj = "11222333000181";

        private readonly IPluginSolucao plugin = new plugin_link3();
        private readonly X509Certificate2 certificado = new X509Certificate2(Path.Combine(Pasta, "teste.pfx"), "1234");
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string trabalho = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public PluginLink3Testes()
        {
            Directory.CreateDirectory(trabalho);
            // The current directory is process-wide, which is why the assembly turns off test
            // parallelization.
            Directory.SetCurrentDirectory(trabalho);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(Pasta);
            // Recursive delete removes the controle/ files the plugin wrote; the current directory
            // is moved back first.
            Directory.Delete(trabalho, true);
        }

        [Fact]
        public void RetornaURLs_DaOEnderecoDeProducaoDoLink3()
        {
            string producao = null, homologacao = null;
            plugin.RetornaURLs(ref producao, ref homologacao);
            Assert.EndsWith(".link3.com.br:3487/nfseWebService", producao);
            Assert.Equal("", homologacao);
        }

        [Fact]
        public void EnviarLoteRps_DevolveOLoteComoProtocoloEGuardaANfse()
        {
            // Lote("11") sets the lot number and the RPS number to 11, and the reply's Protocolo
            // is the lot number. The NFS-e text is stored three times: under CNPJ.11.A.1 (number,
            // series, type), under CNPJ.11 (the lot), and under CNPJ.nfse.<number>.
            Assert.Contains("<Protocolo>11</Protocolo>", Envia(Lote("11"), certificado));
            string nfse = File.ReadAllText("controle/" + Cnpj + ".11.A.1");
            Assert.Contains("<CodigoVerificacao>", nfse);
            Assert.Equal(nfse, File.ReadAllText("controle/" + Cnpj + ".11"));
            Assert.Equal(nfse, File.ReadAllText("controle/" + Cnpj + ".nfse." + NumeroNfse(nfse)));
        }

        [Fact]
        public void EnviarLoteRpsSincrono_DevolveANfseComONumeroSemOAnoEDepoisARecusa()
        {
            // One attempt with no wait. The number must have 1 to 10 digits and no leading zero,
            // so the plugin has dropped the year the service puts in front.
            string resposta = Sincrono(Lote("12"));
            Assert.Contains("<Situacao>4</Situacao>", resposta);
            Assert.Matches("^[1-9][0-9]{0,9}$", NumeroNfse(resposta));

            // Sending the same RPS again hits the service's duplicate check (E10), and the plugin
            // reports Situacao 3.
            string recusa = Sincrono(Lote("12"));
            Assert.Contains("<Situacao>3</Situacao>", recusa);
            Assert.Contains("<Codigo>E10</Codigo>", recusa);
        }

        [Fact]
        public void ConsultarLoteRps_PeloLoteEPelaSerieNumeroDoRpsRecusado()
        {
            Envia(Lote("13"), certificado);
            // A refused resend gets "series.number" as its protocol instead of the lot number.
            // Querying "13" still gives the first, accepted lot, and "A.13" gives the refusal.
            Assert.Contains("<Protocolo>A.13</Protocolo>", Envia(Lote("13"), certificado));

            Assert.Contains("<Situacao>4</Situacao>", ConsultaLote("13"));
            string recusa = ConsultaLote("A.13");
            Assert.Contains("<Situacao>3</Situacao>", recusa);
            Assert.Contains("<Codigo>E10</Codigo>", recusa);
        }

        [Fact]
        public void CancelarNfse_ConfirmaEDepoisRecusaOSegundoCancelamento()
        {
            // The short number from the synchronous send is the one cancelled; the service also
            // accepts it without the year.
            string numero = NumeroNfse(Sincrono(Lote("14")));
            BeltaroCancelarNfseEnvio pedido = Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml");
            pedido.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numero;
            string resposta = "";

            plugin.BeltaroCancelarNfse(pedido, Url, certificado, ref resposta);
            Assert.Contains("<Confirmacao>", resposta);
            Assert.Contains("<Numero>" + numero + "</Numero>", resposta);

            // A second cancellation of the same NFS-e must be refused with E21.
            plugin.BeltaroCancelarNfse(pedido, Url, certificado, ref resposta);
            Assert.Contains("<Codigo>E21</Codigo>", resposta);
        }

        [Fact]
        public void ConsultarNfseRps_AchaONfseDoRpsEnviadoEAvisaDoNaoEnviado()
        {
            Envia(Lote("15"), certificado);
            Assert.Contains("<CompNfse>", ConsultaRps("15", "A"));
            // RPS 16 was never sent, so the plugin answers E99 instead of an NFS-e.
            Assert.Contains("<Codigo>E99</Codigo>", ConsultaRps("16", "A"));
        }

        [Fact]
        public void ConsultarNfse_AchaPeloNumeroComOuSemOAno()
        {
            string numero = NumeroNfse(Sincrono(Lote("17")));
            // Both forms must find the NFS-e. For example, number "5" is also sent as the year
            // followed by "0000000005", and each reply must carry back "5".
            foreach (string pedido in new[] { numero, DateTime.Now.Year + numero.PadLeft(10, '0') })
            {
                BeltaroConsultarNfseEnvio envio = Le<BeltaroConsultarNfseEnvio>("ConsultarNfse.xml");
                envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = pedido;
                string resposta = "";
                plugin.BeltaroConsultarNfse(envio, Url, certificado, ref resposta);
                Assert.Contains("<ConsultarNfseFaixaResposta", resposta);
                Assert.Equal(numero, NumeroNfse(resposta));
            }
        }

        [Fact]
        public void RetornaNumeroNfse_TiraOAnoSoDosNumerosLongosDoLink3()
        {
            // A 14-digit number loses its 4-digit year and then its leading zeros
            // ("20140000000123" gives "123"). A 10-digit one only loses the zeros.
            Assert.Equal("123", new plugin_link3().retornaNumeroNfse("20140000000123"));
            Assert.Equal("123", new plugin_link3().retornaNumeroNfse("0000000123"));
        }

        [Fact]
        public void EnviarLoteRps_SemCertificadoGuardaOE999ParaConsultarLoteRps()
        {
            // Without a certificate the lot still gets a protocol in the refusal form "A.18", and
            // the E999 saved for it is returned by the lot query.
            Assert.Contains("<Protocolo>A.18</Protocolo>", Envia(Lote("18"), null));
            Assert.Contains("<Codigo>E999</Codigo>", ConsultaLote("A.18"));
        }

        [Fact]
        public void ArquivoDeControle_NomeQueSaiDeControleERecusado()
        {
            // A series such as "/../../fora" would put the control file outside controle/, so the
            // plugin must answer with the invalid-name message.
            Assert.Contains("Nome de arquivo de controle inválido", ConsultaRps("19", "/../../fora"));
        }

        [Fact]
        public void AssinaXML_AssinaturaConfereEFicaOndeAAbrasfPoe()
        {
            // The RPS is signed at the Rps element by its Id, with the Signature placed after
            // InfDeclaracaoPrestacaoServico.
            XmlDocument rps = Xml(new plugin_link3().ConverteEnviarLoteRpsEnvio(Lote("20")));
            AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref rps);
            ConfereAssinatura(rps, "InfDeclaracaoPrestacaoServico", "Discriminacao");

            XmlDocument cancelamento = Xml(new plugin_link3().ConverteCancelarNfseEnvio(Le<BeltaroCancelarNfseEnvio>("CancelarNfse.xml").CancelarNfseEnvio));
            // With no sibling tag, the Signature goes right after the signed InfPedidoCancelamento
            // itself.
            AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref cancelamento);
            ConfereAssinatura(cancelamento, "InfPedidoCancelamento", "Numero");
        }

        [Fact]
        public void ValidaXML_RecusaDocumentoForaDoSchema()
        {
            XmlDocument doc = Xml(new plugin_link3().ConverteEnviarLoteRpsEnvio(Lote("21")));
            XmlNode discriminacao = doc.GetElementsByTagName("Discriminacao")[0];
            discriminacao.ParentNode.RemoveChild(discriminacao);
            // Discriminacao is removed so the document breaks the schema; the schema file is read
            // from the program folder and the namespace is bound to it.
            Assert.Throws<XmlSchemaValidationException>(() => ValidadorXml.ValidaXML("http://www.abrasf.org.br/nfse.xsd", "nfse_link3.xsd", doc));
        }

        private static void ConfereAssinatura(XmlDocument doc, string irma, string campo)
        {
            XmlElement assinatura = (XmlElement)doc.GetElementsByTagName("Signature", "http://www.w3.org/2000/09/xmldsig#")[0];
            // The Signature must come directly after the expected sibling element.
            Assert.Equal(irma, assinatura.PreviousSibling.LocalName);
            // Uses the signer's own subclass so the "#" + Id reference resolves to the same
            // element.
            AssinadorXml.AssinaturaXml conferencia = new AssinadorXml.AssinaturaXml(doc);
            conferencia.LoadXml(assinatura);
            Assert.True(conferencia.CheckSignature());

            // Appending "9" to a field inside the signed element changes its digest, so the same
            // check must now fail. This proves the field is covered by the signature.
            doc.GetElementsByTagName(campo)[0].InnerText += "9";
            Assert.False(conferencia.CheckSignature());
        }

        private string Envia(BeltaroEnviarLoteRpsEnvio lote, X509Certificate2 comCertificado)
        {
            string resposta = "";
            plugin.BeltaroEnviarLoteRps(lote, Url, comCertificado, ref resposta);
            return resposta;
        }

        private string Sincrono(BeltaroEnviarLoteRpsEnvio lote)
        {
            string resposta = "";
            // Exactly one attempt with a zero interval, so a test never waits between retries.
            plugin.BeltaroEnviarLoteRpsSincrono(lote, Url, certificado, 1, 0, ref resposta);
            return resposta;
        }

        private string ConsultaLote(string protocolo)
        {
            BeltaroConsultarLoteRpsEnvio envio = Le<BeltaroConsultarLoteRpsEnvio>("ConsultarLoteRps.xml");
            envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
            string resposta = "";
            plugin.BeltaroConsultarLoteRps(envio, Url, certificado, ref resposta);
            return resposta;
        }

        private string ConsultaRps(string numero, string serie)
        {
            BeltaroConsultarNfseRpsEnvio envio = Le<BeltaroConsultarNfseRpsEnvio>("ConsultarNfseRps.xml");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = numero;
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie = serie;
            string resposta = "";
            plugin.BeltaroConsultarNfseRps(envio, Url, certificado, ref resposta);
            return resposta;
        }

        // O pedido de exemplo do integrador, com outro número de lote e de RPS.
        private static BeltaroEnviarLoteRpsEnvio Lote(string numero)
        {
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("EnviarLoteRps.xml");
            envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote = numero;
            tcInfRps rps = envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps;
            // A distinct Id per number gives each RPS its own signature reference ("rps:20" for
            // lot 20).
            rps.Id = "rps:" + numero;
            rps.IdentificacaoRps.Numero = numero;
            // The complement's RPS number is kept equal to the RPS number just set.
            envio.ComplementoRps[0].IdentificacaoRps.Numero = numero;
            return envio;
        }

        private static string NumeroNfse(string resposta)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resposta);
            // Takes the first InfNfse in any namespace and reads its Numero child.
            return doc.GetElementsByTagName("InfNfse", "*")[0]["Numero"].InnerText;
        }

        private static T Le<T>(string arquivo)
        {
            // Read from the program folder, not the current directory, which points to the test's
            // temporary folder.
            using (StreamReader leitor = new StreamReader(Path.Combine(Pasta, "exemplos", arquivo)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        private static XmlDocument Xml(object pedido)
        {
            StringWriter texto = new StringWriter();
            new XmlSerializer(pedido.GetType()).Serialize(texto, pedido);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(texto.ToString());
            return doc;
        }

        private static string IniciaServico()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so the
            // service can take that port.
            TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
            livre.Start();
            string porta = ((IPEndPoint)livre.LocalEndpoint).Port.ToString();
            livre.Stop();
            // Main loops forever, so the thread is marked background and does not keep the test
            // process alive.
            Thread servico = new Thread(() => ServicoLink3.Program.Main(new[] { porta }));
            servico.IsBackground = true;
            servico.Start();
            // Waits up to 50 times, 100 ms apart (about 5 seconds), for the port to accept a
            // connection. The URL is returned whether or not it ever did.
            for (int tentativa = 0; tentativa < 50; tentativa++)
            {
                try
                {
                    new TcpClient("127.0.0.1", int.Parse(porta)).Close();
                    break;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            return "http://127.0.0.1:" + porta + "/nfseWebService";
        }
    }
}

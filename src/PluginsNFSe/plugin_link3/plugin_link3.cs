/*
 * Adapts the program's generic NFS-e requests and replies to one municipal web service and back,
 * and keeps a local "controle" folder that later queries read instead of calling the service.
 * Sending converts the first RPS of a lot into a single generation request, serializes it with
 * XmlSerializer, signs it, schema-validates it and posts it through the proxy. It then either
 * stores the issued note under three file keys or stores a ready-made failed-lot reply. Lot, RPS
 * and note queries only read those files back, and besides sending, only cancellation calls the
 * service. Every file name goes through CaminhoControle, and the key formats written by the send
 * path must match the ones each query rebuilds.
 */
using System;
using System.IO;
using nfsecomum;
using nfsetipos;
using System.Xml.Serialization;
using System.Xml;
using System.Text;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace plugins
{
    public class plugin_link3 : IPluginSolucao
    {
        
        /// <summary>
        /// Version tag written to the log at the start of each send, query and cancel method, so
        /// log entries show which build handled the call.
        /// </summary>
        private const string VERSAO = "v1.0.0 27/05/2014";
        /// <summary>
        /// Target namespace handed to the schema validator together with the schema file name; the
        /// same namespace is also written literally into the hand-built failed-lot replies.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";

        /// <summary>
        /// Reply built by the last successful send on this instance. It is overwritten on each
        /// successful send and never cleared, so the synchronous send's fallback branch can read a
        /// value left by an earlier call.
        /// </summary>
        private EnviarLoteRpsResposta respEnvio;

        /// <summary>
        /// Both addresses are set by reference: production gets a fixed endpoint and homologation
        /// an empty string, so a caller choosing the test environment receives no address from this
        /// plugin.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "http://webservice.prefeitura.MUNICIPIO.UF.link3.com.br:3487/nfseWebService";
            homologacao = "";
        }

        #region Import

        /// <summary>
        /// Only the first RPS of the lot is converted and sent, even when ListaRps holds several.
        /// The Protocolo in resposta encodes the outcome. On success it is the lot number and the
        /// note is saved to control files. On a service error or a missing certificate it is
        /// Serie.Numero of the RPS, with a dot, and a failed ConsultarLoteRpsResposta is saved
        /// instead. BeltaroConsultarLoteRps relies on that dot to choose how to read the file back.
        /// </summary>
        public void BeltaroEnviarLoteRps(
            BeltaroEnviarLoteRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta)
        {
            Log.WriteLine("plugin_link3 BeltaroEnviarLoteRps " + VERSAO);

            // ConverteEnviarLoteRpsEnvio reads only ListaRps[0], so any further RPS in the lot are
            // dropped at this point.
            nfse_link3.GerarNfseEnvio envioSolucao = ConverteEnviarLoteRpsEnvio(envio);

            // Serialize to memory, rewind, read the whole buffer back and decode it as UTF-8;
            // every object this class turns into XML goes through the same round trip. 512000 is
            // only the initial capacity, and the stream grows if the XML is larger.
            Stream stm = new MemoryStream(512000);

            XmlSerializer xs = new XmlSerializer(typeof(nfse_link3.GerarNfseEnvio));
            xs.Serialize(stm, envioSolucao);
            stm.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] dadosLidos = new byte[stm.Length];
            stm.Read(dadosLidos, 0, (int)stm.Length);
            string xmlEnvio = Encoding.UTF8.GetString(dadosLidos);

            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            // A DOM is needed because the signer changes the document in place through its ref
            // parameter.
            XmlDocument xmlIn = new XmlDocument();
            xmlIn.LoadXml(xmlEnvio);

            EnviarLoteRpsResposta resp = new EnviarLoteRpsResposta();

            // Protocolo for the failure paths. The RPS number is parsed to int, so leading zeros
            // vanish: Serie "A" and Numero "0007" give "A.7". It is read from ComplementoRps[0],
            // not from the RPS inside the lot, and a non-numeric Numero throws FormatException
            // before anything is sent.
            int numRps = Int32.Parse(envio.ComplementoRps[0].IdentificacaoRps.Numero);
            string protocolo = envio.ComplementoRps[0].IdentificacaoRps.Serie + "." + numRps.ToString();

            // Without a certificate nothing is signed or sent; the else branch records a failed
            // lot locally instead.
            if (certificado != null)
            {
                
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());

                // The Rps element is signed by its Id attribute before OuterXml is read again, so
                // the text that is logged and sent, and the document that is validated, all
                // include the signature.
                AssinadorXml.AssinaXML(certificado, "Rps", "Id", "InfDeclaracaoPrestacaoServico", ref xmlIn);
                xmlEnvio = xmlIn.OuterXml;

                Log.WriteLine("ENVIO assinado\r\n" + xmlEnvio);

                // Validation runs on the signed DOM, not on the unsigned text logged earlier, and
                // it runs before the network call.
                ValidadorXml.ValidaXML(NAMESPACE, "nfse_link3.xsd", xmlIn);

                proxy_link3.nfseWebService servico = new proxy_link3.nfseWebService();
                servico.Url = url;
                // The client certificate is attached only for https addresses; plain http calls go
                // out without it, although the XML is still signed.
                if (url.StartsWith("https"))
                    servico.ClientCertificates.Add(certificado);
                string respostaXML = servico.gerarNfse(xmlEnvio);

                Log.WriteLine("RESPOSTA\r\n" + respostaXML);

                // The response text is turned back into bytes so XmlSerializer can map it onto the
                // service's own response type.
                Stream stmr = new MemoryStream(512000);
                byte[] buff = Encoding.UTF8.GetBytes(respostaXML);
                stmr.Write(buff, 0, buff.Length);
                stmr.Seek(0, SeekOrigin.Begin);
                XmlSerializer xs1 = new XmlSerializer(typeof(nfse_link3.GerarNfseResposta));
                nfse_link3.GerarNfseResposta respSolucao = (nfse_link3.GerarNfseResposta)xs1.Deserialize(stmr);
                string protocoloArq;

                // The service reply carries either an error list or a note list in Item, and the
                // branch is chosen by the runtime type name of that item.
                if (respSolucao.Item.GetType().Name.Equals("ListaMensagemRetorno"))
                {
                    //trata o erro
                    //chamar retornaMesagemRetorno pq existem campos que vem em negrito que o framework nao reconhece digo o webservice de envio
                    //e configurado para retornar uma string e nao um objeto de campo
                    string mensagemErro = retornaMesagemRetorno(respostaXML);
                    // Hand-built reply. DataRecebimento is the RPS issue date, not the current
                    // time, and Protocolo is the dotted Serie.Numero, so a later lot query returns
                    // the stored failure text instead of looking for a note file.
                    resposta = "<EnviarLoteRpsResposta>" +
                                        "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>" +
                                        "<DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                                        "<Protocolo>" + protocolo + "</Protocolo>" +
                                    "</EnviarLoteRpsResposta>";
                    // The stored reply uses Situacao 3, the same value the lookup paths use for
                    // their not-found errors, while a found note is reported with 4. Its messages
                    // come from the raw response text, not from the deserialized object.
                    string ConsultarLoteRpsResp = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>"
                        + mensagemErro + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                     // The key is the lot's document number, a dot and Serie.Numero, for example
                     // doc.A.7. The lot query rebuilds exactly this from the prestador document
                     // and the protocolo it receives.
                     protocoloArq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + protocolo;
                     GravaRetornoConsultarLote(ConsultarLoteRpsResp, protocoloArq);
                  
                }
                else {

                    // Otherwise Item is treated as the note list, and only its single CompNfse is
                    // converted.
                    nfse_link3.GerarNfseRespostaListaNfse lista = (nfse_link3.GerarNfseRespostaListaNfse)respSolucao.Item;

                    nfse_link3.tcCompNfse solucaoNfse = lista.CompNfse;

                    // Note converted into the program's own type; this is the content of every
                    // control file written on the success path.
                    tcCompNfse nfse = new tcCompNfse();
                    
                    ConverteNfse(solucaoNfse, nfse);


                    // XmlSerializer choice pattern: ItemsElementName[i] names the element written
                    // for Items[i], so both arrays must keep the same length and order. Protocolo
                    // is set to the lot number, which has no added dot, so later lot queries go to
                    // the note file saved under doc.NumeroLote.
                    resp.ItemsElementName = new ItemsChoiceType3[3];
                    resp.Items = new object[3];
                    resp.ItemsElementName[0] = ItemsChoiceType3.NumeroLote;
                    resp.Items[0] = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
                    resp.ItemsElementName[1] = ItemsChoiceType3.DataRecebimento;
                    resp.Items[1] = DateTime.Now;
                    resp.ItemsElementName[2] = ItemsChoiceType3.Protocolo;
                    resp.Items[2] = envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

                    // The success path creates the folder itself because it writes with
                    // StreamWriter directly, not through GravaRetornoConsultarLote.
                    if (!Directory.Exists("controle"))
                        Directory.CreateDirectory("controle");

                    // First copy, keyed doc.NumeroLote, which BeltaroConsultarLoteRps reads when
                    // the protocolo has no dot.
                    protocoloArq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote;
                    StreamWriter file = new StreamWriter(CaminhoControle(protocoloArq));

                    stm = new MemoryStream(512000);
                    xs = new XmlSerializer(typeof(tcCompNfse));
                    xs.Serialize(stm, nfse);
                    stm.Seek(0, System.IO.SeekOrigin.Begin);

                    dadosLidos = new byte[stm.Length];
                    stm.Read(dadosLidos, 0, (int)stm.Length);
                    file.WriteLine(Encoding.UTF8.GetString(dadosLidos));
                    file.Close();

                    // Second copy, keyed doc.Numero.Serie.Tipo from the first RPS of the lot, with
                    // the number parsed to int ("0007" becomes 7). BeltaroConsultarNfseRps
                    // rebuilds the same format and parses the same way, so zero padding may differ
                    // between send and query.
                    numRps = Int32.Parse(envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero);
                    protocoloArq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + numRps.ToString() + "." +
                                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie + "." +
                                envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;
                    file = new StreamWriter(CaminhoControle(protocoloArq));
                    file.WriteLine(Encoding.UTF8.GetString(dadosLidos));
                    file.Close();

                    // Third copy, keyed doc.nfse.Numero. The number was already normalized by
                    // retornaNumeroNfse in ConverteNfse, and BeltaroConsultarNfse normalizes the
                    // requested number the same way before the lookup.
                    protocoloArq = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + ".nfse." + nfse.Nfse.InfNfse.Numero;
                    file = new StreamWriter(CaminhoControle(protocoloArq));
                    file.WriteLine(Encoding.UTF8.GetString(dadosLidos));
                    file.Close();

                    // The caller receives the serialized EnviarLoteRpsResposta, and the same
                    // object is kept in respEnvio for the synchronous path.
                    stm = new MemoryStream(512000);
                    xs = new XmlSerializer(typeof(nfsetipos.EnviarLoteRpsResposta));
                    xs.Serialize(stm, resp);
                    stm.Seek(0, System.IO.SeekOrigin.Begin);
                    dadosLidos = new byte[stm.Length];
                    stm.Read(dadosLidos, 0, (int)stm.Length);
                    resposta = Encoding.UTF8.GetString(dadosLidos);

                    respEnvio = resp;
                }
                        
            }
            else
            {
                Log.WriteLine("Certificado não encotrado! Incluir certificado no Configurador!");
                // Same hand-built reply as the service-error branch: the issue date as
                // DataRecebimento and the dotted Serie.Numero as Protocolo.
                resposta = "<EnviarLoteRpsResposta>" +
                                  "<NumeroLote>" + envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote>" +
                                  "<DataRecebimento>" + envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.DataEmissao.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento>" +
                                  "<Protocolo>" + protocolo + "</Protocolo>" +
                              "</EnviarLoteRpsResposta>";
                // The stored failure reply wraps the fixed certificate message in the same
                // envelope and Situacao the service-error branch uses.
                string retorno = "<ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>3</Situacao><ListaMensagemRetorno>"
                    + ConverteListaMensagemRetornoSemCertificado() + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>"; 
                // The document number is prefixed to reach the same doc.Serie.Numero key the
                // service-error branch uses. resposta was built before this reassignment, so the
                // caller still sees the bare Serie.Numero.
                protocolo = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item + "." + protocolo;
                 GravaRetornoConsultarLote(retorno, protocolo);
            }
        }

        /// <summary>
        /// Sends, then replaces resposta with a lot-query answer built from the control files, so
        /// the caller receives a ConsultarLoteRpsResposta rather than the send reply.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(
            BeltaroEnviarLoteRpsEnvio envio,
            string url,
             X509Certificate2 certificado,
             int tentativas,
             int intervalo,
            ref string resposta)
        {
            Log.WriteLine("plugin_link3 BeltaroEnviarLoteRpsSincrono " + VERSAO);

            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);

            //consulta o lote pelo protocolo devolvido no envio: o lote, ou série.número do RPS quando houve erro
            if (resposta.Contains("<Protocolo>"))
            {
                // The query takes the document and municipal registration from the Prestador of
                // the first RPS, while the send keyed its files with the lot's CpfCnpj. The two
                // must carry the same value for the file to be found.
                BeltaroConsultarLoteRpsEnvio consultarLote = new BeltaroConsultarLoteRpsEnvio();
                consultarLote.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
                consultarLote.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
                consultarLote.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
                consultarLote.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName =
                    envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.ItemElementName;
                consultarLote.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item =
                    envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                consultarLote.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal =
                    envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
                // Takes the text between the first pair of Protocolo tags. Splitting
                // "<r><Protocolo>A.7</Protocolo></r>" on both tags gives "<r>", "A.7" and "</r>",
                // and index 1 is "A.7".
                consultarLote.ConsultarLoteRpsEnvio.Protocolo =
                    resposta.Split(new string[] { "<Protocolo>", "</Protocolo>" }, StringSplitOptions.None)[1];
                BeltaroConsultarLoteRps(consultarLote, url, certificado, ref resposta);
            }
            else
            {
                // Fallback for a reply without a Protocolo tag: a Situacao 3 answer whose item is
                // the first entry of respEnvio, which is the lot number from the last successful
                // send.
                ConsultarLoteRpsResposta respLote = new ConsultarLoteRpsResposta();
                respLote.Situacao = 3;
                respLote.Item = respEnvio.Items[0];
                MemoryStream stm = new MemoryStream(512000);
                XmlSerializer xs = new XmlSerializer(typeof(ConsultarLoteRpsResposta));
                xs.Serialize(stm, respLote);
                stm.Seek(0, System.IO.SeekOrigin.Begin);
                byte[] dadosLidos = new byte[stm.Length];
                stm.Read(dadosLidos, 0, (int)stm.Length);
                resposta = Encoding.UTF8.GetString(dadosLidos);
            }
        }

        /// <summary>
        /// Answers from the control folder without calling the service. A protocolo without a dot
        /// is a lot number: the stored note is deserialized and wrapped with Situacao 4. A dotted
        /// protocolo names a stored failure reply, which is returned as text.
        /// </summary>
        public void BeltaroConsultarLoteRps(
            BeltaroConsultarLoteRpsEnvio envio,
            string url,
             X509Certificate2 certificado,
            ref string resposta)
        {
            Log.WriteLine("plugin_link3 BeltaroConsultarLoteRps " + VERSAO);

            if (!(envio.ConsultarLoteRpsEnvio.Protocolo.Contains(".")))
            {

                ConsultarLoteRpsResposta respLote = new ConsultarLoteRpsResposta();
                   
                // Key doc.protocolo, matching the doc.NumeroLote file written by a successful
                // send.
                string protocoloArq = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo;
                MemoryStream stm;
                byte[] dadosLidos;

                try
                {
                    // Any failure in this block, such as a missing file or XML that does not
                    // deserialize, is caught and becomes a Situacao 3 reply with code E99 and the
                    // exception message.
                    StreamReader file = new StreamReader(CaminhoControle(protocoloArq));
                    string readText = file.ReadToEnd();
                    ConsultarLoteRpsRespostaListaNfse respLista = new ConsultarLoteRpsRespostaListaNfse();
                    // Each lot stores a single note, so the list has exactly one slot.
                    respLista.CompNfse = new tcCompNfse[1];

                    stm = new MemoryStream(512000);
                    dadosLidos = Encoding.UTF8.GetBytes(readText);
                    stm.Write(dadosLidos, 0, dadosLidos.Length);
                    stm.Seek(0, System.IO.SeekOrigin.Begin);

                    XmlSerializer xs;
                    xs = new XmlSerializer(typeof(tcCompNfse));
                    respLista.CompNfse[0] = (tcCompNfse)xs.Deserialize(stm);

                    file.Close();
                    respLote.Situacao = 4;
                    respLote.Item = respLista;
                }
                catch (Exception e)
                {
                    // não encontrado
                    ListaMensagemRetorno lista = new ListaMensagemRetorno();
                    lista.MensagemRetorno = new tcMensagemRetorno[1];
                    lista.MensagemRetorno[0] = new tcMensagemRetorno();
                    lista.MensagemRetorno[0].Codigo = "E99";
                    lista.MensagemRetorno[0].Mensagem = e.Message;
                    respLote.Situacao = 3;
                    respLote.Item = lista;
                }

                stm = new MemoryStream(512000);
                XmlSerializer xs2 = new XmlSerializer(typeof(ConsultarLoteRpsResposta));
                xs2.Serialize(stm, respLote);
                stm.Seek(0, System.IO.SeekOrigin.Begin);
                dadosLidos = new byte[stm.Length];
                stm.Read(dadosLidos, 0, (int)stm.Length);
                resposta = Encoding.UTF8.GetString(dadosLidos);
            }
            else { 
        
                // The stored text is returned as it is, without deserializing; the reader joins
                // its lines and supplies its own E999 reply when the file cannot be read.
                resposta = LeArquivoConsultarloteRpsResposta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, envio.ConsultarLoteRpsEnvio.Protocolo);
            
            }
        }

        /// <summary>
        /// Cancellation round trip: convert, serialize, sign, validate, call the service and map
        /// its reply back to the program's type. Nothing is read from or written to the control
        /// folder, so notes stored earlier stay unchanged.
        /// </summary>
        public void BeltaroCancelarNfse(
            BeltaroCancelarNfseEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta)
        {
            Log.WriteLine("plugin_link3 BeltaroCancelarNfse " + VERSAO);

            nfse_link3.CancelarNfseEnvio cancelarEnvio = ConverteCancelarNfseEnvio(envio.CancelarNfseEnvio);

            Stream stm = new MemoryStream(512000);

            XmlSerializer xs = new XmlSerializer(typeof(nfse_link3.CancelarNfseEnvio));
            xs.Serialize(stm, cancelarEnvio);
            stm.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] dadosLidos = new byte[stm.Length];
            stm.Read(dadosLidos, 0, (int)stm.Length);
            string xmlEnvio = Encoding.UTF8.GetString(dadosLidos);

            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            XmlDocument xmlIn = new XmlDocument();
            xmlIn.LoadXml(xmlEnvio);

            // Signs the InfPedidoCancelamento element by its Id; unlike the send path, no further
            // element name is passed as the fourth argument.
            AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref xmlIn);
            xmlEnvio = xmlIn.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + xmlEnvio);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_link3.xsd", xmlIn);

            proxy_link3.nfseWebService servico = new proxy_link3.nfseWebService();
            servico.Url = url;
            // Same rule as the send: the certificate is added to the connection only for https
            // addresses.
            if (url.StartsWith("https"))
                servico.ClientCertificates.Add(certificado);
            string respostaXML = servico.cancelarNfse(xmlEnvio);

            Log.WriteLine("RESPOSTA\r\n" + respostaXML);

            stm = new MemoryStream(512000);
            byte[] buff = Encoding.UTF8.GetBytes(respostaXML);
            stm.Write(buff, 0, buff.Length);
            stm.Seek(0, SeekOrigin.Begin);
            XmlSerializer xs1 = new XmlSerializer(typeof(nfse_link3.CancelarNfseResposta));
            nfse_link3.CancelarNfseResposta respSolucao = (nfse_link3.CancelarNfseResposta)xs1.Deserialize(stm);

            // For a reply that is neither an error list nor a cancellation receipt, the converter
            // leaves Item null, and XmlSerializer then writes no child element under the root.
            CancelarNfseResposta resp = ConverteCancelarNfseResposta(respSolucao);

            stm = new MemoryStream(512000);
            xs = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));
            xs.Serialize(stm, resp);
            stm.Seek(0, System.IO.SeekOrigin.Begin);
            dadosLidos = new byte[stm.Length];
            stm.Read(dadosLidos, 0, (int)stm.Length);
            resposta = Encoding.UTF8.GetString(dadosLidos);
        }

        /// <summary>
        /// Looks up the note a successful send saved under doc.Numero.Serie.Tipo. The service is
        /// not called, and url and certificate are not read.
        /// </summary>
        public void BeltaroConsultarNfseRps(
            BeltaroConsultarNfseRpsEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta)
        {
            Log.WriteLine("plugin_link3 BeltaroConsultarNfseRps " + VERSAO);
            ConsultarNfseRpsResposta respNfseRps = new ConsultarNfseRpsResposta();

            // The number is parsed to int, so "0007" and "7" find the same file. This runs outside
            // the try, so a non-numeric number throws instead of producing an E99 reply.
            int numRps = Int32.Parse(envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero);
            string protocolo = envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item + "." + numRps.ToString() + "." +
                               envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie + "." +
                               envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            // Any failure in reading or deserializing becomes a single E99 message carrying the
            // exception text.
            try
            {
                StreamReader file = new StreamReader(CaminhoControle(protocolo));
                string readText = file.ReadToEnd();

                MemoryStream stm = new MemoryStream(512000);
                byte[] buff = Encoding.UTF8.GetBytes(readText);
                stm.Write(buff, 0, buff.Length);
                stm.Seek(0, System.IO.SeekOrigin.Begin);
                XmlSerializer xs = new XmlSerializer(typeof(tcCompNfse));
                tcCompNfse nfse = (tcCompNfse)xs.Deserialize(stm);

                file.Close();
                respNfseRps.Item = nfse;
            } catch (Exception e) // não encontrado
            {
                ListaMensagemRetorno lista = new ListaMensagemRetorno();
                lista.MensagemRetorno = new tcMensagemRetorno[1];
                lista.MensagemRetorno[0] =  new tcMensagemRetorno();
                lista.MensagemRetorno[0].Codigo = "E99";
                lista.MensagemRetorno[0].Mensagem = e.Message;
                respNfseRps.Item = lista;
            }

            MemoryStream stm2 = new MemoryStream(512000);
            XmlSerializer xs2 = new XmlSerializer(typeof(ConsultarNfseRpsResposta));
            xs2.Serialize(stm2, respNfseRps);
            stm2.Seek(0, System.IO.SeekOrigin.Begin);
            byte[] dadosLidos = new byte[stm2.Length];
            stm2.Read(dadosLidos, 0, (int)stm2.Length);
            resposta = Encoding.UTF8.GetString(dadosLidos);
        }

        /// <summary>
        /// Answers a range query from the note file of the range's first number only, so at most
        /// one note is returned. NumeroNfseInicial is normalized by retornaNumeroNfse, so a long
        /// prefixed number matches the stored key.
        /// </summary>
        public void BeltaroConsultarNfse(
            BeltaroConsultarNfseEnvio envio,
            string url,
            X509Certificate2 certificado,
            ref string resposta)
        {
            Log.WriteLine("plugin_link3 BeltaroConsultarNfse " + VERSAO);

            ConsultarNfseRpsResposta respNfseRps = new ConsultarNfseRpsResposta();

            string protocolo = envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item + ".nfse.";
            // For example, "201400000123" becomes "123", giving the key doc.nfse.123.
            protocolo += retornaNumeroNfse(envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial);

            try
            {
                StreamReader file = new StreamReader(CaminhoControle(protocolo));
                string readText = file.ReadToEnd();

                MemoryStream stm = new MemoryStream(512000);
                byte[] buff = Encoding.UTF8.GetBytes(readText);
                stm.Write(buff, 0, buff.Length);
                stm.Seek(0, System.IO.SeekOrigin.Begin);
                XmlSerializer xs = new XmlSerializer(typeof(tcCompNfse));
                tcCompNfse nfse = (tcCompNfse)xs.Deserialize(stm);

                file.Close();
                respNfseRps.Item = nfse;
            }
            catch (Exception e) // não encontrado
            {
                ListaMensagemRetorno lista = new ListaMensagemRetorno();
                lista.MensagemRetorno = new tcMensagemRetorno[1];
                lista.MensagemRetorno[0] = new tcMensagemRetorno();
                lista.MensagemRetorno[0].Codigo = "E99";
                lista.MensagemRetorno[0].Mensagem = e.Message;
                respNfseRps.Item = lista;
            }

                MemoryStream stm2 = new MemoryStream(512000);

                XmlSerializer xs2 = new XmlSerializer(typeof(ConsultarNfseRpsResposta));
                xs2.Serialize(stm2, respNfseRps);
                stm2.Seek(0, System.IO.SeekOrigin.Begin);
                byte[] dadosLidos = new byte[stm2.Length];
                stm2.Read(dadosLidos, 0, (int)stm2.Length);
                resposta = Encoding.UTF8.GetString(dadosLidos);
                // The reply is serialized as ConsultarNfseRpsResposta and renamed as text. Replace
                // changes every occurrence, so the opening and closing root tags both become
                // ConsultarNfseFaixaResposta, as would any other text containing that name.
                resposta = resposta.Replace("ConsultarNfseRpsResposta", "ConsultarNfseFaixaResposta");
        }
        #endregion

        //===========================================================
        #region Conversão
        //===========================================================

        private void ConverteListaMensagemRetorno(nfse_link3.ListaMensagemRetorno orig, ListaMensagemRetorno dest)
        {
            // With an empty source list, dest.MensagemRetorno is left untouched rather than set to
            // an empty array.
            if (orig.MensagemRetorno.Length == 0)
                return;
            // Copies code, message and correction one to one, keeping the source order.
            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Fixed single-message block used when no certificate is available; the caller places it
        /// inside its own ListaMensagemRetorno element.
        /// </summary>
        private string ConverteListaMensagemRetornoSemCertificado()
        {
            return "<MensagemRetorno>" +
                                "<Codigo>E999</Codigo>" +
                                "<Mensagem>Certificado não encontrado no Configurador.exe!</Mensagem>" +
                                "<Correcao>Incluir o certificado no configurador para realizar a correta assinatura do XML.</Correcao>" +
                         "</MensagemRetorno>";

        }

        /// <summary>
        /// Maps the first RPS of the lot into one generation request; only the fields assigned here
        /// reach the service.
        /// </summary>
        public nfse_link3.GerarNfseEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_link3.GerarNfseEnvio dest = new nfse_link3.GerarNfseEnvio();

            dest.Rps = new nfse_link3.tcDeclaracaoPrestacaoServico();
            dest.Rps.InfDeclaracaoPrestacaoServico = new nfse_link3.tcInfDeclaracaoPrestacaoServico();

            nfse_link3.tcInfDeclaracaoPrestacaoServico destInf = dest.Rps.InfDeclaracaoPrestacaoServico;
            tcInfDeclaracaoPrestacaoServico origInf = orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;

            destInf.Rps = new nfse_link3.tcInfRps();

            nfse_link3.tcInfRps destRps = destInf.Rps;
            tcInfRps origRps = origInf.Rps;
            // The Id loses its "rps:" prefix and is reparsed to int: "rps:00042" becomes "00042",
            // then 42, then "42". A non-numeric Id throws FormatException.
            destRps.Id = origRps.Id.Replace("rps:", "");

            destRps.Id = Convert.ToString(Convert.ToInt32(destRps.Id));

            destRps.IdentificacaoRps = new nfse_link3.tcIdentificacaoRps();
            // The request Numero comes from the Id, not from the source IdentificacaoRps.Numero,
            // while later file keys use the source number, so the two must agree.
            destRps.IdentificacaoRps.Numero = destRps.Id;
            destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
            destRps.IdentificacaoRps.Tipo =
                origRps.IdentificacaoRps.Tipo;
            destRps.DataEmissao = origRps.DataEmissao;
            destRps.Status = origRps.Status;

            destInf.Competencia =
                origInf.Competencia;

            destInf.Servico = new nfse_link3.tcDadosServico();

            nfse_link3.tcDadosServico destSrv = destInf.Servico;
            tcDadosServico origSrv = origInf.Servico;

            // XmlSerializer writes a value-type field only when its XxxSpecified flag is true.
            // Forcing these flags makes each deduction, tax and discount appear even when zero,
            // while Aliquota keeps the source flag and is left out when the source did not set it.
            destSrv.Valores = new nfse_link3.tcValoresDeclaracaoServico();
            destSrv.Valores.ValorServicos = origSrv.Valores.ValorServicos;
            destSrv.Valores.ValorDeducoes = origSrv.Valores.ValorDeducoes;
            destSrv.Valores.ValorDeducoesSpecified = true;
            destSrv.Valores.ValorPis = origSrv.Valores.ValorPis;
            destSrv.Valores.ValorPisSpecified = true;
            destSrv.Valores.ValorCofins = origSrv.Valores.ValorCofins;
            destSrv.Valores.ValorCofinsSpecified = true;
            destSrv.Valores.ValorInss = origSrv.Valores.ValorInss;
            destSrv.Valores.ValorInssSpecified = true;
            destSrv.Valores.ValorIr = origSrv.Valores.ValorIr;
            destSrv.Valores.ValorIrSpecified = true;
            destSrv.Valores.ValorCsll = origSrv.Valores.ValorCsll;
            destSrv.Valores.ValorCsllSpecified = true;
            destSrv.Valores.OutrasRetencoes = origSrv.Valores.OutrasRetencoes;
            destSrv.Valores.OutrasRetencoesSpecified = true;
            destSrv.Valores.ValorIss = origSrv.Valores.ValorIss;
            destSrv.Valores.ValorIssSpecified = true;
            destSrv.Valores.Aliquota = origSrv.Valores.Aliquota;
            destSrv.Valores.AliquotaSpecified = origSrv.Valores.AliquotaSpecified;
            destSrv.Valores.DescontoIncondicionado = origSrv.Valores.DescontoIncondicionado;
            destSrv.Valores.DescontoIncondicionadoSpecified = true;
            destSrv.Valores.DescontoCondicionado = origSrv.Valores.DescontoCondicionado;
            destSrv.Valores.DescontoCondicionadoSpecified = true;

            destSrv.IssRetido = origSrv.IssRetido;
            destSrv.ResponsavelRetencao = origSrv.ResponsavelRetencao;
            destSrv.ItemListaServico = origSrv.ItemListaServico;
            destSrv.CodigoCnae = origSrv.CodigoCnae;
            // CodigoCnae and MunicipioIncidencia follow the source flags rather than being forced.
            destSrv.CodigoCnaeSpecified = origSrv.CodigoCnaeSpecified;
            destSrv.CodigoTributacaoMunicipio = origSrv.CodigoTributacaoMunicipio;
            destSrv.Discriminacao = origSrv.Discriminacao;
            destSrv.CodigoMunicipio = origSrv.CodigoMunicipio;
            destSrv.ExigibilidadeISS = origSrv.ExigibilidadeISS;
            destSrv.MunicipioIncidencia = origSrv.MunicipioIncidencia;
            destSrv.MunicipioIncidenciaSpecified = origSrv.MunicipioIncidenciaSpecified;
            destSrv.NumeroProcesso = origSrv.NumeroProcesso;

            destInf.Prestador = new nfse_link3.tcIdentificacaoPrestador();

            nfse_link3.tcIdentificacaoPrestador destPrest = destInf.Prestador;
            tcIdentificacaoPrestador origPrest = origInf.Prestador;
            destPrest.CpfCnpj = new nfse_link3.tcCpfCnpj();
            destPrest.CpfCnpj.Item = origPrest.CpfCnpj.Item;
            // Any document kind other than Cnpj maps to Cpf, both here and for the tomador.
            destPrest.CpfCnpj.ItemElementName =
                (origPrest.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ?
                    nfse_link3.ItemChoiceType.Cnpj : nfse_link3.ItemChoiceType.Cpf);
            destPrest.InscricaoMunicipal =
                origPrest.InscricaoMunicipal;

            destInf.Tomador = new nfse_link3.tcDadosTomador();

            nfse_link3.tcDadosTomador destTom = destInf.Tomador;
            tcDadosTomador origTom = origInf.Tomador;
            // IdentificacaoTomador is read without a null check, so the tomador must carry it;
            // Endereco and Contato below are optional.
            destTom.IdentificacaoTomador = new nfse_link3.tcIdentificacaoTomador();
            destTom.IdentificacaoTomador.CpfCnpj = new nfse_link3.tcCpfCnpj();
            destTom.IdentificacaoTomador.CpfCnpj.Item= origTom.IdentificacaoTomador.CpfCnpj.Item;
            destTom.IdentificacaoTomador.CpfCnpj.ItemElementName =
                (origTom.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ?
                    nfse_link3.ItemChoiceType.Cnpj : nfse_link3.ItemChoiceType.Cpf);

            destTom.RazaoSocial = origTom.RazaoSocial;

            if (origTom.Endereco != null)
            {
                destTom.Endereco = new nfse_link3.tcEndereco();
                destTom.Endereco.Endereco = origTom.Endereco.Endereco;
                destTom.Endereco.Numero = origTom.Endereco.Numero;
                destTom.Endereco.Bairro = origTom.Endereco.Bairro;
                destTom.Endereco.CodigoMunicipio = origTom.Endereco.CodigoMunicipio;
                destTom.Endereco.CodigoMunicipioSpecified =
                    origTom.Endereco.CodigoMunicipioSpecified;
                destTom.Endereco.Uf = origTom.Endereco.Uf;
                destTom.Endereco.CodigoPais = origTom.Endereco.CodigoPais;
                // CodigoPais is copied but its flag is forced false, so the country code is never
                // written to the request.
                destTom.Endereco.CodigoPaisSpecified = false;
                destTom.Endereco.Cep = origTom.Endereco.Cep;
            }

            if (origTom.Contato != null)
            {
                destTom.Contato = new nfse_link3.tcContato();
                destTom.Contato.Telefone = origTom.Contato.Telefone;
                destTom.Contato.Email = origTom.Contato.Email;
            }

            destInf.RegimeEspecialTributacao = origInf.RegimeEspecialTributacao;
            destInf.RegimeEspecialTributacaoSpecified = origInf.RegimeEspecialTributacaoSpecified;
            destInf.OptanteSimplesNacional = origInf.OptanteSimplesNacional;
            destInf.IncentivoFiscal = origInf.IncentivoFiscal;

            return dest;
        }

        /// <summary>
        /// Copies only the number, verification code, issue date and, when present, the RPS block.
        /// Services, values and parties are not carried over, so the stored note and every query
        /// reply built from it hold just these fields.
        /// </summary>
        private void ConverteNfse(nfse_link3.tcCompNfse orig, tcCompNfse dest)
        {
            dest.Nfse = new tcNfse();
            dest.Nfse.versao = orig.Nfse.versao;
            dest.Nfse.InfNfse = new tcInfNfse();
            // Normalized so the stored number matches the doc.nfse key and later range queries:
            // "201400000123" is stored as "123".
            dest.Nfse.InfNfse.Numero = retornaNumeroNfse(orig.Nfse.InfNfse.Numero);
            dest.Nfse.InfNfse.CodigoVerificacao = orig.Nfse.InfNfse.CodigoVerificacao;
            dest.Nfse.InfNfse.DataEmissao = orig.Nfse.InfNfse.DataEmissao;
            // The whole chain is checked; if any link is missing, the note is stored without its
            // RPS block.
            if (     orig.Nfse.InfNfse.DeclaracaoPrestacaoServico != null 
                  && orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico != null
                  && orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps != null                  
                  && orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps != null)
            {
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps = new tcInfRps();
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps = new tcIdentificacaoRps();
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero
                    = orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie
                    = orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo
					= orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao
                    = orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Status
                    = orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.Status;
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia
                    = orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia;
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional
                    = orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional;
                dest.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal
                    = orig.Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal;
            }
        }


        /// <summary>
        /// Field-by-field copy of the cancellation request; document kinds other than Cnpj map to
        /// Cpf, and the code's flag follows the source.
        /// </summary>
        public nfse_link3.CancelarNfseEnvio ConverteCancelarNfseEnvio(CancelarNfseEnvio orig)
        {
            nfse_link3.CancelarNfseEnvio dest = new nfse_link3.CancelarNfseEnvio();
            dest.Pedido = new nfse_link3.tcPedidoCancelamento();

            dest.Pedido.InfPedidoCancelamento = new nfse_link3.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_link3.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfse_link3.tcCpfCnpj();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = 
                (orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ?
                    nfse_link3.ItemChoiceType.Cnpj : nfse_link3.ItemChoiceType.Cpf);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = 
                orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;

            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = orig.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified;
            
            return dest;
        }

        /// <summary>
        /// The two type checks are independent. An Item of neither type leaves dest.Item null.
        /// </summary>
        public CancelarNfseResposta ConverteCancelarNfseResposta(nfse_link3.CancelarNfseResposta orig)
        {
            CancelarNfseResposta dest = new nfsetipos.CancelarNfseResposta();
            if (orig.Item.GetType() == typeof(nfse_link3.ListaMensagemRetorno))
            {
                dest.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno((nfse_link3.ListaMensagemRetorno)orig.Item, (nfsetipos.ListaMensagemRetorno)dest.Item);
            }
            if (orig.Item.GetType() == typeof(nfse_link3.RetCancelamento))
            {
                nfse_link3.RetCancelamento origRet = (nfse_link3.RetCancelamento)orig.Item;
                // A receipt with no cancellation entries returns a reply whose Item is still null.
                if (origRet.NfseCancelamento == null || origRet.NfseCancelamento.Length == 0)
                    return dest;
                RetCancelamento destRet = new RetCancelamento();
                // Only the first cancellation entry is converted.
                destRet.NfseCancelamento = new tcCancelamentoNfse[1];
                destRet.NfseCancelamento[0] = new tcCancelamentoNfse();
                destRet.NfseCancelamento[0].versao = origRet.NfseCancelamento[0].versao;
                tcConfirmacaoCancelamento destConf = new tcConfirmacaoCancelamento();
                nfse_link3.tcCancelamentoNfse origCanc = origRet.NfseCancelamento[0];
                nfse_link3.tcConfirmacaoCancelamento origConf = origCanc.Confirmacao;
                destConf.Pedido = new tcPedidoCancelamento();
                destConf.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();
                destConf.Pedido.InfPedidoCancelamento.Id = origConf.Pedido.InfPedidoCancelamento.Id;
                destConf.Pedido.InfPedidoCancelamento.CodigoCancelamento = origConf.Pedido.InfPedidoCancelamento.CodigoCancelamento;
                // The flag is forced true, so the cancellation code is always written.
                destConf.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified = true;
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new tcIdentificacaoNfse();
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new tcCpfCnpj();
                // The document kind is set to Cnpj whatever kind the service returned.
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item =
                        origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal =
                    origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
                    origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                destConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero =
                     origConf.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
                destConf.DataHora =
                    origConf.DataHora;
                destRet.NfseCancelamento[0].Confirmacao = destConf;
                dest.Item = destRet;
            }

            return dest;
        }

        //===========================================================
        #endregion
        //===========================================================

        //===========================================================
        #region Funções de Apoio
        //===========================================================

        private void GravaRetornoConsultarLote(string resposta, string chave)
        {
            // Creates the folder on demand so failure replies can be stored before any successful
            // send.
            if (!Directory.Exists("controle"))
                Directory.CreateDirectory("controle");
            // StreamWriter on a path creates or overwrites the file, so a later failure for the
            // same key replaces the earlier text. WriteLine adds a trailing newline, which the
            // line-joining reader drops.
            StreamWriter file = new StreamWriter(CaminhoControle(chave));
            file.WriteLine(resposta);
            file.Close();
        }

        /// <summary>
        /// Builds the full path for a key and rejects any key that would land outside the folder.
        /// </summary>
        private static string CaminhoControle(string chave)
        {
            // Relative to the process's current directory, so all reads and writes depend on where
            // the program runs.
            string pasta = Path.GetFullPath("controle");
            string caminho = Path.GetFullPath(Path.Combine(pasta, chave));
            // The separator in the check rejects paths into sibling folders: with the folder
            // C:\app\controle, a key resolving to C:\app\controleX\f would pass a plain prefix
            // test but fails here. Keys such as "..\x", rooted keys and keys resolving to the
            // folder itself also throw ArgumentException.
            if (!caminho.StartsWith(pasta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Nome de arquivo de controle inválido: " + chave);
            return caminho;
        }

        private string LeArquivoConsultarloteRpsResposta(string cnpj, string protocolo)
        {
            // Same doc.protocolo key that GravaRetornoConsultarLote wrote.
            string arq = cnpj + "." + protocolo;
            string linha;
            string txt = "";
            try
            {
                StreamReader file = new StreamReader(CaminhoControle(arq));
                // Lines are joined with no separator, so the stored reply comes back as one line
                // without its trailing newline.
                while ((linha = file.ReadLine()) != null)
                {
                    txt += linha;
                }
                file.Close();
                return txt;
            }
            catch
            {
                // Any failure, including a rejected key, yields this Situacao 3 reply with code
                // E999 and the key in the message.
                return "<ConsultarLoteRpsResposta>" +
                                    "<Situacao>3</Situacao>" +
                                        "<ListaMensagemRetorno>" +
                                            "<MensagemRetorno>" +
                                                "<Codigo>E999</Codigo>" +
                                                "<Mensagem>Arquivo " + arq + " não encontrado na pasta controle!</Mensagem>" +
                                                "<Correcao></Correcao>" +
                                            "</MensagemRetorno>" +
                                        "</ListaMensagemRetorno>" +
                                     "</ConsultarLoteRpsResposta>";
            }
        }

     /// <summary>
     /// Rebuilds the service's error list as plain MensagemRetorno blocks from the raw response
     /// text. Element matches ignore namespaces, and when no MensagemRetorno exists a fixed 9999
     /// block is returned instead.
     /// </summary>
     private string retornaMesagemRetorno(string resp){
           
             string mens="";
		    
		    XmlDocument doc = new XmlDocument();
			doc.LoadXml(resp);
			// Recupera todos os elementos na lista de erro do webservice.
			XmlNodeList retorno = doc.GetElementsByTagName("MensagemRetorno", "*");
		
			if(retorno != null && retorno.Count>0){
				String texto = retorno[0].FirstChild.Value;
			
                // Same query as above, run again over the same document.
                XmlNodeList mensagens = doc.GetElementsByTagName("MensagemRetorno", "*");

				if(mensagens != null && mensagens.Count>0){
					for(int i=0; i<mensagens.Count; i++){
						XmlNode node = mensagens[i];

						String cod = "";
						String msg = "";
						String corr = "";
                        // Children are picked by local name. InnerText flattens any nested markup,
                        // such as bold tags, into plain text, and a repeated child name keeps its
                        // last value.
                        foreach (XmlNode no in node.ChildNodes)
                        {
                            if (no.LocalName.Equals("Codigo")) { cod = no.InnerText; }
                            else if (no.LocalName.Equals("Mensagem")) { msg = no.InnerText; }
                            else if (no.LocalName.Equals("Correcao")) { corr = no.InnerText; }
                        }

						// The values are concatenated into the output string as they are.
						mens +="<MensagemRetorno>" +
                                        "<Codigo>" + cod + "</Codigo>" +
                                        "<Mensagem>" +msg+ "</Mensagem>" +
                                        "<Correcao>" +corr+ "</Correcao>" +
                                    "</MensagemRetorno>";
					}
				}
            	return mens;
		    }else
                return "<MensagemRetorno>" +
                                "<Codigo>9999</Codigo>" +
                                "<Mensagem>Erro XML retorno. Não foi encontrada lista de erros!</Mensagem>" +
                                "<Correcao>Verificar Log de resposta da prefeitura</Correcao>" +
                         "</MensagemRetorno>";
      }

        /// <summary>
        /// Turns a note number into its short int form, which is used both in stored notes and in
        /// doc.nfse keys.
        /// </summary>
        public string retornaNumeroNfse(string numeroNfse)
        {
            int n = 0;
            // Numbers longer than 11 characters after trimming lose their first four characters
            // and then their leading zeros through Int64: "201400000123" becomes "00000123" and
            // then "123".
            if (numeroNfse.Trim().Length > 11)
            {

                // este provedor gera a NFSe, junto com o ano no 5 digitos e transforma em 10,
                // assim preciso retirar esses 4 dígitos.
                // ex: "2014" + "1233445566", preciso transformar em apenas "1233445566"
                numeroNfse = Int64.Parse(numeroNfse.Substring(4)).ToString();
            }

            // An empty string gives "0". Int32.Parse throws FormatException for non-digits and
            // OverflowException for values above 2147483647.
            if (numeroNfse != null && numeroNfse != "") { n = Int32.Parse(numeroNfse); }
            return n.ToString();
        }

        #endregion



    }

}

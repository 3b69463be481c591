// Stand-in (substituto) do web service NFS-e Link3 da prefeitura, que não se tem aqui: atende em
// http://127.0.0.1:<porta>/nfseWebService as operações SOAP gerarNfse e cancelarNfse que proxy_link3 chama,
// confere a assinatura, emite e cancela NFS-e e guarda em memória, enquanto roda, o que emitiu.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using nfse_link3;
using nfsecomum;

namespace ServicoLink3
{
    public class Program
    {
        private static long sequencia;
        private static Dictionary<string, string> nfsePorRps = new Dictionary<string, string>();
        private static Dictionary<string, string> cnpjPorNfse = new Dictionary<string, string>();
        private static HashSet<string> canceladas = new HashSet<string>();

        public static void Main(string[] args)
        {
            HttpListener servidor = new HttpListener();
            servidor.Prefixes.Add("http://127.0.0.1:" + args[0] + "/nfseWebService/");
            servidor.Start();
            Console.WriteLine("Link3 stand-in em http://127.0.0.1:" + args[0] + "/nfseWebService");
            while (true)
            {
                HttpListenerContext contexto = servidor.GetContext();
                XmlDocument soap = new XmlDocument();
                soap.Load(contexto.Request.InputStream);
                XmlNode operacao = soap.GetElementsByTagName("Body", "*")[0].SelectSingleNode("*");
                XmlDocument pedido = new XmlDocument();
                pedido.LoadXml(operacao.InnerText);
                string retorno = operacao.LocalName == "gerarNfse" ? GerarNfse(pedido) : CancelarNfse(pedido);
                byte[] dados = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                    "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" +
                    "<" + operacao.LocalName + "Response xmlns=\"" + operacao.NamespaceURI + "\"><return>" + SecurityElement.Escape(retorno) +
                    "</return></" + operacao.LocalName + "Response></soap:Body></soap:Envelope>");
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(dados, 0, dados.Length);
                contexto.Response.Close();
            }
        }

        private static string GerarNfse(XmlDocument pedido)
        {
            GerarNfseEnvio envio = (GerarNfseEnvio)new XmlSerializer(typeof(GerarNfseEnvio)).Deserialize(new XmlNodeReader(pedido));
            tcInfDeclaracaoPrestacaoServico inf = envio.Rps.InfDeclaracaoPrestacaoServico;
            string cnpj = inf.Prestador.CpfCnpj.Item;
            tcIdentificacaoRps rps = inf.Rps.IdentificacaoRps;
            string chaveRps = cnpj + "." + rps.Numero + "." + rps.Serie + "." + rps.Tipo;

            GerarNfseResposta resposta = new GerarNfseResposta();
            if (!AssinaturaValida(pedido))
                resposta.Item = Mensagem("E01", "Assinatura do RPS ausente ou inválida.", "Assinar o RPS com o certificado do prestador.");
            else if (nfsePorRps.ContainsKey(chaveRps))
                resposta.Item = Mensagem("E10", "RPS já convertido na NFS-e " + nfsePorRps[chaveRps] + ".", "Enviar o RPS com outro número.");
            else
            {
                // o número da NFS-e do Link3 leva o ano na frente: ano + sequência de 10 dígitos
                string numero = DateTime.Now.Year + (++sequencia).ToString("D10");
                nfsePorRps[chaveRps] = numero;
                cnpjPorNfse[numero] = cnpj;
                tcCompNfse comp = new tcCompNfse();
                comp.Nfse = new tcNfse();
                comp.Nfse.versao = "2.01";
                comp.Nfse.InfNfse = new tcInfNfse();
                comp.Nfse.InfNfse.Numero = numero;
                byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(pedido.OuterXml));
                comp.Nfse.InfNfse.CodigoVerificacao = BitConverter.ToString(hash, 0, 5).Replace("-", "");
                comp.Nfse.InfNfse.DataEmissao = DateTime.Now;
                comp.Nfse.InfNfse.DeclaracaoPrestacaoServico = envio.Rps;
                GerarNfseRespostaListaNfse lista = new GerarNfseRespostaListaNfse();
                lista.CompNfse = comp;
                resposta.Item = lista;
            }
            return Escreve(resposta);
        }

        private static string CancelarNfse(XmlDocument pedido)
        {
            CancelarNfseEnvio envio = (CancelarNfseEnvio)new XmlSerializer(typeof(CancelarNfseEnvio)).Deserialize(new XmlNodeReader(pedido));
            tcIdentificacaoNfse nfse = envio.Pedido.InfPedidoCancelamento.IdentificacaoNfse;
            // o integrador guarda o número sem o ano; aceita-se também o número inteiro
            string numero = null;
            foreach (string emitida in cnpjPorNfse.Keys)
                if (emitida == nfse.Numero || Int64.Parse(emitida.Substring(4)).ToString() == nfse.Numero)
                    numero = emitida;

            CancelarNfseResposta resposta = new CancelarNfseResposta();
            if (!AssinaturaValida(pedido))
                resposta.Item = Mensagem("E01", "Assinatura do pedido ausente ou inválida.", "Assinar o pedido com o certificado do prestador.");
            else if (numero == null || cnpjPorNfse[numero] != nfse.CpfCnpj.Item)
                resposta.Item = Mensagem("E20", "NFS-e " + nfse.Numero + " não encontrada para o prestador.", "Conferir o número da NFS-e e o CNPJ.");
            else if (!canceladas.Add(numero))
                resposta.Item = Mensagem("E21", "NFS-e " + nfse.Numero + " já cancelada.", "");
            else
            {
                RetCancelamento ret = new RetCancelamento();
                ret.NfseCancelamento = new tcCancelamentoNfse[1];
                ret.NfseCancelamento[0] = new tcCancelamentoNfse();
                ret.NfseCancelamento[0].versao = "2.01";
                ret.NfseCancelamento[0].Confirmacao = new tcConfirmacaoCancelamento();
                ret.NfseCancelamento[0].Confirmacao.Pedido = envio.Pedido;
                ret.NfseCancelamento[0].Confirmacao.DataHora = DateTime.Now;
                resposta.Item = ret;
            }
            return Escreve(resposta);
        }

        private static bool AssinaturaValida(XmlDocument pedido)
        {
            XmlNodeList assinaturas = pedido.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (assinaturas.Count == 0)
                return false;
            AssinadorXml.AssinaturaXml assinatura = new AssinadorXml.AssinaturaXml(pedido);
            assinatura.LoadXml((XmlElement)assinaturas[0]);
            return assinatura.CheckSignature();
        }

        private static ListaMensagemRetorno Mensagem(string codigo, string mensagem, string correcao)
        {
            ListaMensagemRetorno lista = new ListaMensagemRetorno();
            lista.MensagemRetorno = new tcMensagemRetorno[1];
            lista.MensagemRetorno[0] = new tcMensagemRetorno();
            lista.MensagemRetorno[0].Codigo = codigo;
            lista.MensagemRetorno[0].Mensagem = mensagem;
            lista.MensagemRetorno[0].Correcao = correcao;
            return lista;
        }

        private static string Escreve(object resposta)
        {
            MemoryStream stm = new MemoryStream();
            new XmlSerializer(resposta.GetType()).Serialize(stm, resposta);
            return Encoding.UTF8.GetString(stm.ToArray());
        }
    }
}

// A parte do integrador NFS-e que carrega o plug-in: lê o pedido, chama a operação por IPluginSolucao e mostra a resposta.
// Uso: integrador <operacao> <pedido.xml> <url> [certificado.pfx senha]   ou   integrador URLs
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace integrador
{
    class Program
    {
        static void Main(string[] args)
        {
            // The plug-in is fixed to plugin_link3 and used only through IPluginSolucao, so every
            // operation below goes through that interface.
            IPluginSolucao plugin = new plugins.plugin_link3();
            string resposta = "";
            // args[0] is read before any length check, so running with no arguments throws
            // IndexOutOfRangeException; URLs needs no other argument.
            if (args[0] == "URLs")
            {
                string homologacao = "";
                // Fills resposta with the production address and homologacao with the homologation
                // one, reusing resposta because no operation runs in this path.
                plugin.RetornaURLs(ref resposta, ref homologacao);
                Console.WriteLine("producao: " + resposta + "\nhomologacao: " + homologacao);
                return;
            }

            // A certificate is loaded only when both a .pfx path and a password are given, that is
            // five or more arguments; with exactly four, args[3] is ignored and null is passed on.
            X509Certificate2 certificado = args.Length > 4 ? new X509Certificate2(args[3], args[4]) : null;
            string url = args[2];
            // Each case reads the input file as the matching Beltaro root type and lets the
            // plug-in write its answer into resposta.
            switch (args[0])
            {
                case "EnviarLoteRps":
                    plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "EnviarLoteRpsSincrono":
                    plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), url, certificado, 1, 0, ref resposta);
                    break;
                case "ConsultarLoteRps":
                    plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "CancelarNfse":
                    plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "ConsultarNfseRps":
                    plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                case "ConsultarNfse":
                    plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), url, certificado, ref resposta);
                    break;
                default:
                    // Unknown names fail only here, after the certificate is loaded and args[2] is
                    // read, so a missing url argument surfaces first as IndexOutOfRangeException.
                    throw new ArgumentException("Operação desconhecida: " + args[0]);
            }
            Console.WriteLine(resposta);
        }

        /// <summary>
        /// Deserializes the whole file into T; if the root element's name or namespace doesn't
        /// match T's XmlRoot, XmlSerializer throws InvalidOperationException, and the using block
        /// still closes the file.
        /// </summary>
        static T Le<T>(string arquivo)
        {
            using (StreamReader leitor = new StreamReader(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}

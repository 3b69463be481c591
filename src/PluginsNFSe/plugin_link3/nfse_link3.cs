/*
 * Maps the Link3 NFS-e messages to classes for XmlSerializer. GerarNfseEnvio and CancelarNfseEnvio
 * are the request roots. GerarNfseResposta and CancelarNfseResposta are the answer roots, and each
 * holds either a ListaMensagemRetorno or a result. Optional value-type fields are paired with an
 * XmlIgnore bool ending in Specified: the serializer writes the element only when that flag is
 * true, and sets the flag when it reads the element. The type names repeat those in nfsetipos, but
 * they live in their own namespace, so the two sets are distinct types.
 */
using System;
using System.Xml.Serialization;

namespace nfse_link3
{
    /// <summary>
    /// Root element GerarNfseEnvio in the ABRASF namespace; IsNullable false keeps xsi:nil off the
    /// root.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class GerarNfseEnvio
    {
        public tcDeclaracaoPrestacaoServico Rps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        /// <summary>
        /// DataType date writes only the calendar part, so any time of day in Competencia is
        /// dropped on output and reads back as midnight.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        /// <summary>
        /// Written only when RegimeEspecialTributacaoSpecified is true; with the flag false the
        /// element is omitted whatever the sbyte holds.
        /// </summary>
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        /// <summary>
        /// OptanteSimplesNacional and IncentivoFiscal have no Specified flag, so they are always
        /// written, as 0 when never set.
        /// </summary>
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")]
        public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// Written as an attribute of the Rps element, not as a child; an element with an Id
        /// attribute is what AssinadorXml.AssinaXML finds when passed "Id" as atributoId.
        /// </summary>
        [XmlAttribute]
        public string Id;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        public string ItemListaServico;
        /// <summary>
        /// CodigoCnae and MunicipioIncidencia are optional through their flags, while
        /// CodigoMunicipio, ExigibilidadeISS, IssRetido and ResponsavelRetencao are always written,
        /// as 0 if unset.
        /// </summary>
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    public class tcValoresDeclaracaoServico
    {
        /// <summary>
        /// ValorServicos is the only amount here without a Specified flag, so it is always written;
        /// every other amount appears only when its flag is true, so setting ValorIss to 12.5 with
        /// ValorIssSpecified false writes nothing for it.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore]
        public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore]
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore]
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore]
        public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore]
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore]
        public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore]
        public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore]
        public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore]
        public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore]
        public bool DescontoCondicionadoSpecified;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcCpfCnpj
    {
        /// <summary>
        /// ItemElementName picks the element for Item: Cpf writes &lt;Cpf&gt;, and the default
        /// value Cnpj writes &lt;Cnpj&gt;; on reading it is set from whichever of the two appeared.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// IncludeInSchema false keeps this enum out of generated schemas; it serves only as the choice
    /// identifier for tcCpfCnpj.
    /// </summary>
    [XmlType(IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// Optional here through CodigoPaisSpecified, while the tcEndereco in nfsetipos has no such
        /// flag and always writes it.
        /// </summary>
        public int CodigoPais;
        [XmlIgnore]
        public bool CodigoPaisSpecified;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class GerarNfseResposta
    {
        /// <summary>
        /// Item holds whichever element the answer carried, a ListaMensagemRetorno with returned
        /// messages or a GerarNfseRespostaListaNfse with the note, so readers must test its type;
        /// it stays null if neither appears.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(GerarNfseRespostaListaNfse))]
        public object Item;
    }

    public class GerarNfseRespostaListaNfse
    {
        public tcCompNfse CompNfse;
    }

    public class tcCompNfse
    {
        public tcNfse Nfse;
    }

    public class tcNfse
    {
        public tcInfNfse InfNfse;
        [XmlAttribute]
        public string versao;
    }

    public class tcInfNfse
    {
        public string Numero;
        public string CodigoVerificacao;
        /// <summary>
        /// No DataType is set here, so unlike the request dates this value keeps its time of day.
        /// </summary>
        public DateTime DataEmissao;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    public class ListaMensagemRetorno
    {
        [XmlElement("MensagemRetorno")]
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public sbyte CodigoCancelamento;
        [XmlIgnore]
        public bool CodigoCancelamentoSpecified;
        [XmlAttribute]
        public string Id;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class CancelarNfseResposta
    {
        /// <summary>
        /// Holds a ListaMensagemRetorno or a RetCancelamento, chosen by element name as in
        /// GerarNfseResposta.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("RetCancelamento", typeof(RetCancelamento))]
        public object Item;
    }

    public class RetCancelamento
    {
        /// <summary>
        /// Each NfseCancelamento element becomes one array entry, with no wrapper element around
        /// them.
        /// </summary>
        [XmlElement("NfseCancelamento")]
        public tcCancelamentoNfse[] NfseCancelamento;
    }

    public class tcCancelamentoNfse
    {
        public tcConfirmacaoCancelamento Confirmacao;
        [XmlAttribute]
        public string versao;
    }

    public class tcConfirmacaoCancelamento
    {
        public tcPedidoCancelamento Pedido;
        public DateTime DataHora;
    }
}

/*
 * Maps the generic request and answer messages to classes for XmlSerializer. Each Beltaro request
 * root wraps one ABRASF message, such as EnviarLoteRpsEnvio or CancelarNfseEnvio. This lets a
 * single input file carry the message, plus extra ComplementoRps entries when a batch is sent.
 * Answer roots such as ConsultarLoteRpsResposta and CancelarNfseResposta hold either a
 * ListaMensagemRetorno or a result in one object field, told apart by element name. Many types
 * repeat those in nfse_link3. Here, though, most amounts in tcValoresDeclaracaoServico and
 * CodigoPais have no Specified flag, so they are always written.
 */
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    /// <summary>
    /// Root of the batch input that the integrator reads for both EnviarLoteRps and
    /// EnviarLoteRpsSincrono.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroEnviarLoteRpsEnvio
    {
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        /// <summary>
        /// XmlElement on the array writes each entry as a sibling ComplementoRps element with no
        /// wrapper; a null or empty array writes nothing.
        /// </summary>
        [XmlElement("ComplementoRps")]
        public tcComplementoRps[] ComplementoRps;
    }

    public class tcComplementoRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        /// <summary>
        /// XmlArrayItem makes ListaRps a wrapper with one Rps child per declaration, so two entries
        /// give &lt;ListaRps&gt;&lt;Rps/&gt;&lt;Rps/&gt;&lt;/ListaRps&gt;; IsNullable false skips
        /// null entries instead of writing xsi:nil.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcCpfCnpj
    {
        /// <summary>
        /// ItemElementName picks the element: Cpf writes &lt;Cpf&gt;, and the default Cnpj writes
        /// &lt;Cnpj&gt;; reading sets it from the element found.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    [XmlType(IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        /// <summary>
        /// DataType date drops the time of day on output.
        /// </summary>
        [XmlElement(DataType = "date")]
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        /// <summary>
        /// Written only when RegimeEspecialTributacaoSpecified is true.
        /// </summary>
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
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
        /// Written as an attribute of the Rps element rather than as a child element.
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
        /// Optional through CodigoCnaeSpecified, while CodigoMunicipio beside it is always written,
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
        /// Every amount except Aliquota is written on each serialization, so an unset deduction,
        /// tax or discount appears as 0 instead of being left out.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        public decimal OutrasRetencoes;
        public decimal ValorIss;
        public decimal Aliquota;
        /// <summary>
        /// Aliquota is the one optional amount: with AliquotaSpecified false it is omitted even if
        /// nonzero.
        /// </summary>
        [XmlIgnore]
        public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        public decimal DescontoCondicionado;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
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
        /// CodigoPais has no Specified flag, so 0 is written when no country code is set.
        /// </summary>
        public int CodigoPais;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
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
        /// Without DataType this DateTime keeps its time of day.
        /// </summary>
        public DateTime DataEmissao;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class EnviarLoteRpsResposta
    {
        /// <summary>
        /// Items and ItemsElementName are parallel arrays: ItemsElementName[i] names the element
        /// for Items[i], and the element's type follows from that name, a DateTime for
        /// DataRecebimento and a string for NumeroLote or Protocolo, so both must have the same
        /// length when writing.
        /// </summary>
        [XmlElement("DataRecebimento", typeof(DateTime))]
        [XmlElement("NumeroLote", typeof(string))]
        [XmlElement("Protocolo", typeof(string))]
        [XmlChoiceIdentifier("ItemsElementName")]
        public object[] Items;
        [XmlIgnore]
        public ItemsChoiceType3[] ItemsElementName;
    }

    /// <summary>
    /// IncludeInSchema false keeps this enum out of generated schemas; it only names the elements
    /// of EnviarLoteRpsResposta.Items.
    /// </summary>
    [XmlType(IncludeInSchema = false)]
    public enum ItemsChoiceType3
    {
        DataRecebimento,
        NumeroLote,
        Protocolo,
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

    /// <summary>
    /// Root of the ConsultarLoteRps input read by the integrator.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarLoteRpsEnvio
    {
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarLoteRpsResposta
    {
        /// <summary>
        /// Situacao has no Specified flag, so it reads as 0 when the element is absent.
        /// </summary>
        public sbyte Situacao;
        /// <summary>
        /// Item is a ListaMensagemRetorno or a ConsultarLoteRpsRespostaListaNfse, depending on
        /// which element came back; callers must test its type.
        /// </summary>
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("ListaNfse", typeof(ConsultarLoteRpsRespostaListaNfse))]
        public object Item;
    }

    public class ConsultarLoteRpsRespostaListaNfse
    {
        /// <summary>
        /// Each CompNfse element becomes one array entry, with no extra wrapper inside ListaNfse.
        /// </summary>
        [XmlElement("CompNfse")]
        public tcCompNfse[] CompNfse;
    }

    /// <summary>
    /// Root of the CancelarNfse input read by the integrator.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroCancelarNfseEnvio
    {
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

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
        /// <summary>
        /// Written only when CodigoCancelamentoSpecified is true.
        /// </summary>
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
        /// <summary>
        /// CodigoMunicipio has no Specified flag and is always written, as 0 if unset.
        /// </summary>
        public int CodigoMunicipio;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class CancelarNfseResposta
    {
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        [XmlElement("RetCancelamento", typeof(RetCancelamento))]
        public object Item;
    }

    public class RetCancelamento
    {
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

    /// <summary>
    /// Root of the ConsultarNfseRps input read by the integrator.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseRpsEnvio
    {
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class ConsultarNfseRpsResposta
    {
        /// <summary>
        /// Item is a single tcCompNfse or a ListaMensagemRetorno, chosen by element name.
        /// </summary>
        [XmlElement("CompNfse", typeof(tcCompNfse))]
        [XmlElement("ListaMensagemRetorno", typeof(ListaMensagemRetorno))]
        public object Item;
    }

    /// <summary>
    /// Root of the ConsultarNfse input; the message it wraps is named ConsultarNfseFaixaEnvio.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class BeltaroConsultarNfseEnvio
    {
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public ConsultarNfseFaixaEnvioFaixa Faixa;
    }

    public class ConsultarNfseFaixaEnvioFaixa
    {
        /// <summary>
        /// Only the starting number of the range is mapped, so any other element inside Faixa is
        /// skipped when reading.
        /// </summary>
        public string NumeroNfseInicial;
    }
}

/*
 * Holds one payment record for data-contract serialization. Each public property is a DataMember
 * whose Name fixes the wire field, so renaming a property leaves the serialized form unchanged.
 * Every field except SubEntidade is a plain string, so amounts, fees and timestamps stay as
 * received text, and any parsing is left to callers.
 */
using System.Runtime.Serialization;

namespace MelneFen
{
    [DataContract]
    public class IFTP_GetPayments_Result
    {
        /// <summary>
        /// Empty constructor; every field stays null until a setter or deserializer fills it.
        /// </summary>
        public IFTP_GetPayments_Result()
        {
        }

        private string _Entidade;
        [DataMember(Name = "Entidade")] public string Entidade { get { return _Entidade; } set { _Entidade = value; } }

        /// <summary>
        /// Typed as object, unlike every other member here, so callers must check its runtime type
        /// before use.
        /// </summary>
        private object _SubEntidade;
        [DataMember(Name = "SubEntidade")] public object SubEntidade { get { return _SubEntidade; } set { _SubEntidade = value; } }

        private string _Referencia;
        [DataMember(Name = "Referencia")] public string Referencia { get { return _Referencia; } set { _Referencia = value; } }

        private string _Valor;
        [DataMember(Name = "Valor")] public string Valor { get { return _Valor; } set { _Valor = value; } }

        private string _Id;
        [DataMember(Name = "Id")] public string Id { get { return _Id; } set { _Id = value; } }

        private string _DtHrPagamento;
        [DataMember(Name = "DtHrPagamento")] public string DtHrPagamento { get { return _DtHrPagamento; } set { _DtHrPagamento = value; } }

        private string _Processamento;
        [DataMember(Name = "Processamento")] public string Processamento { get { return _Processamento; } set { _Processamento = value; } }

        private string _Terminal;
        [DataMember(Name = "Terminal")] public string Terminal { get { return _Terminal; } set { _Terminal = value; } }

        private string _Tarifa;
        [DataMember(Name = "Tarifa")] public string Tarifa { get { return _Tarifa; } set { _Tarifa = value; } }

        /// <summary>
        /// Stored independently of Valor and Tarifa; nothing here computes it or checks it against
        /// them.
        /// </summary>
        private string _ValorLiquido;
        [DataMember(Name = "ValorLiquido")] public string ValorLiquido { get { return _ValorLiquido; } set { _ValorLiquido = value; } }

        private string _CodigoErro;
        [DataMember(Name = "CodigoErro")] public string CodigoErro { get { return _CodigoErro; } set { _CodigoErro = value; } }

        private string _MensagemErro;
        [DataMember(Name = "MensagemErro")] public string MensagemErro { get { return _MensagemErro; } set { _MensagemErro = value; } }

    }
}

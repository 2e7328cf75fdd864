namespace MelneFen.IFTP_MbWay {

    /// <remarks/>
    [System.ServiceModel.ServiceContractAttribute(Namespace="https://www.ifthenpay.com/", ConfigurationName="IFTP_MbWay.IfthenPayMBWSoap")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IfthenPayMBWSoap {

        /// <summary>
        /// Asks the customer's phone for an MB WAY payment; Estado "000" means the request was
        /// accepted, and IdPedido identifies it from then on.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="https://www.ifthenpay.com/SetPedidoSync", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        PedidoSync SetPedidoSync(string MbWayKey, string canal, string referencia, string valor, string nrtlm, string email, string descricao);
    }

    /// <summary>
    /// The reply of SetPedidoSync (element SetPedidoSyncResult).
    /// </summary>
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="https://www.ifthenpay.com/")]
    public partial class PedidoSync {

        /// <remarks/>
        public string IdPedido { get; set; }

        /// <remarks/>
        public string Estado { get; set; }

        /// <remarks/>
        public string MsgDescricao { get; set; }
    }

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class IfthenPayMBWSoapClient : System.ServiceModel.ClientBase<IfthenPayMBWSoap>, IfthenPayMBWSoap {

        /// <remarks/>
        public IfthenPayMBWSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) :
                base(binding, remoteAddress) {
        }

        /// <remarks/>
        public PedidoSync SetPedidoSync(string MbWayKey, string canal, string referencia, string valor, string nrtlm, string email, string descricao) {
            return base.Channel.SetPedidoSync(MbWayKey, canal, referencia, valor, nrtlm, email, descricao);
        }
    }
}

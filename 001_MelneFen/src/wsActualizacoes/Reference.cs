namespace MelneFen.wsActualizacoes {

    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "6.0.0.0")]
    public interface ActualizacoesSoapChannel : ActualizacoesSoap, System.ServiceModel.IClientChannel {
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("svcutil", "6.0.0.0")]
    public interface Actualizacoes {

        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/VerAplic", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet VerAplic(System.Data.DataSet dsAplics);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/ListaAplicacoes", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet ListaAplicacoes(string i, int p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/ListaAplicacoes2", ReplyAction="*")]
        System.Data.DataSet ListaAplicacoes2(string i, int p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/GetDVersions", ReplyAction="*")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="result")]
        System.Data.DataTable GetDVersions(int pp, string adpackage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/GetServiceVersions", ReplyAction="*")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="result")]
        System.Data.DataTable GetServiceVersions(int pp, string sname);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/GetFileDateTime", ReplyAction="*")]
        [return: System.ServiceModel.MessageParameterAttribute(Name="result")]
        string GetFileDateTime(int pp, string FileName);
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public partial class ActualizacoesSoapClient : System.ServiceModel.ClientBase<ActualizacoesSoap>, ActualizacoesSoap {
        
        /// <remarks/>
        public ActualizacoesSoapClient() {
        }

        /// <remarks/>
        public ActualizacoesSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        /// <remarks/>
        public ActualizacoesSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public ActualizacoesSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        /// <remarks/>
        public ActualizacoesSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }

        /// <remarks/>
        public System.Data.DataSet VerAplic(System.Data.DataSet dsAplics) {
            return base.Channel.VerAplic(dsAplics);
        }

        /// <remarks/>
        public System.Data.DataSet ListaAplicacoes(string i, int p) {
            return base.Channel.ListaAplicacoes(i, p);
        }
        
        /// <remarks/>
        public System.Data.DataSet ListaAplicacoes2(string i, int p) {
            return base.Channel.ListaAplicacoes2(i, p);
        }
        
        /// <remarks/>
        public System.Data.DataTable GetDVersions(int pp, string adpackage) {
            return base.Channel.GetDVersions(pp, adpackage);
        }
        
        /// <remarks/>
        public System.Data.DataTable GetServiceVersions(int pp, string sname) {
            return base.Channel.GetServiceVersions(pp, sname);
        }
        
        /// <remarks/>
        public string GetFileDateTime(int pp, string FileName) {
            return base.Channel.GetFileDateTime(pp, FileName);
        }
    }
}

namespace MelneFen.wsActualizacoes {
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://vendor.example/", ConfigurationName="wsActualizacoes.ActualizacoesSoap")]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface ActualizacoesSoap {
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/VerAplic", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet VerAplic(System.Data.DataSet dsAplics);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/ListaAplicacoes", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet ListaAplicacoes(string i, int p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/ListaAplicacoes2", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataSet ListaAplicacoes2(string i, int p);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/GetDVersions", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetDVersions(int pp, string adpackage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/GetServiceVersions", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetServiceVersions(int pp, string sname);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/GetFileDateTime", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetFileDateTime(int pp, string FileName);
    }
}

namespace LicenseAgreement.TALDARENLicenseActivationService {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="Activate", WrapperNamespace="http://vendor.example/webservices", IsWrapped=true)]
    public partial class ActivateRequest {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://vendor.example/webservices", Order=0)]
        public string VendorGUID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://vendor.example/webservices", Order=1)]
        public string MachineID;
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://vendor.example/webservices", Order=2)]
        public string SecureKey;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Xml", "4.7.2612.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType=true, Namespace="http://vendor.example/webservices")]
    [System.Xml.Serialization.XmlRootAttribute("Result", Namespace="http://vendor.example/webservices", IsNullable=false)]
    public partial class Result {
        
        public string Key;
        
        public System.DateTime Expires;
        
        public System.DateTime SuspendedUntil;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool SuspendedUntilSpecified;

        public int ExpiresInMin;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ExpiresInMinSpecified;

        public int ValidSpanMinutes;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool ValidSpanMinutesSpecified;

        public int RENEW;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool RENEWSpecified;

        public string Message;

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool MessageSpecified;

        public int VAR;
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.MessageContractAttribute(WrapperName="ActivateResponse", WrapperNamespace="http://vendor.example/webservices", IsWrapped=true)]
    public partial class ActivateResponse {
        
        [System.ServiceModel.MessageBodyMemberAttribute(Namespace="http://vendor.example/webservices", Order=0)]
        [System.Xml.Serialization.XmlElementAttribute("ActivateResult", IsNullable=true)]
        public LicenseAgreement.TALDARENLicenseActivationService.Result ActivateResult;

        public ActivateResponse() {
        }
        
        public ActivateResponse(LicenseAgreement.TALDARENLicenseActivationService.Result ActivateResult) {
            this.ActivateResult = ActivateResult;
        }
    }

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://vendor.example/webservices", ConfigurationName="TALDARENLicenseActivationService.ActivationSoap")]
    public interface ActivationSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://vendor.example/webservices/Activate", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        LicenseAgreement.TALDARENLicenseActivationService.ActivateResponse Activate(LicenseAgreement.TALDARENLicenseActivationService.ActivateRequest request);
    }
}

namespace BrideZo.AuthorizationServiceLive {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="AuthorizationServiceLive.IAuthorizationService")]
    public interface IAuthorizationService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IAuthorizationService/AuthorizeLicense", ReplyAction="http://tempuri.org/IAuthorizationService/AuthorizeLicenseResponse")]
        byte[] AuthorizeLicense(byte[] key, byte[] mac);
    }
}

/*
 * SOAP client proxy for the key-delivery service. Its constructor takes the endpoint from the
 * application settings, and IMKeyDeliverySuccess sends the five values as one wrapped
 * document-literal call, returning the service's boolean reply.
 */
namespace DorneRia.IMKeyDeliveryN3 {
    using System.Web.Services;
    using System.Web.Services.Description;
    using System.Web.Services.Protocols;
    
    
    [WebServiceBindingAttribute(Name="IMKeyDeliveryServiceSoap", Namespace="http://tempuri.org/")]
    public partial class IMKeyDeliveryService : SoapHttpClientProtocol {
        
        public IMKeyDeliveryService() {
            this.Url = global::DorneRia.Properties.Settings.Default.DorneRia_IMKeyDeliveryN3_IMKeyDeliveryService;
        }
        
        [SoapDocumentMethodAttribute("http://tempuri.org/IMKeyDeliverySuccess", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
        public bool IMKeyDeliverySuccess(string natCode, int clinSysID, string installerVersion, string message, bool result) {
            object[] results = this.Invoke("IMKeyDeliverySuccess", new object[] { natCode, clinSysID, installerVersion, message, result });
            // The first response element is the result; the cast throws if it is missing or not a
            // boolean.
            return ((bool)(results[0]));
        }
    }
}

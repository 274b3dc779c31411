// Service reference to the translator's SOAP LanguageService: the contract with the one call the
// code makes (Translate) and its basic-HTTP client. The default constructor needs no config file;
// the env var MST_SOAP_URL points the SOAP address elsewhere.
using System;
using System.ServiceModel;
using System.Threading;

namespace ralvebexwdservice.ServiceTranslate
{
    [ServiceContract(Namespace = "http://api.microsofttranslator.com/V2", ConfigurationName = "ServiceTranslate.LanguageService")]
    public interface LanguageService
    {
        [OperationContract(Action = "http://api.microsofttranslator.com/V2/LanguageService/Translate", ReplyAction = "http://api.microsofttranslator.com/V2/LanguageService/TranslateResponse")]
        string Translate(string appId, string text, string from, string to, string contentType, string category);
    }

    public interface LanguageServiceChannel : LanguageService, IClientChannel
    {
    }

    public partial class LanguageServiceClient : ClientBase<LanguageService>, LanguageService
    {
        public static readonly string DefaultAddress = "https://api.microsofttranslator.com/V2/soap.svc";

        public LanguageServiceClient()
            : this(Environment.GetEnvironmentVariable("MST_SOAP_URL") ?? DefaultAddress)
        {
        }

        // An https address takes transport security (the bearer token goes with every call).
        private LanguageServiceClient(string address)
            : base(new BasicHttpBinding(address.StartsWith("https:", StringComparison.OrdinalIgnoreCase) ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.None), new EndpointAddress(address))
        {
        }

        public string Translate(string appId, string text, string from, string to, string contentType, string category)
        {
            // Mono's WCF call times out now and then on a thread that holds a Windows Forms
            // synchronization context, so the call runs without it.
            SynchronizationContext context = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try
            {
                return base.Channel.Translate(appId, text, from, to, contentType, category);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }
        }
    }
}

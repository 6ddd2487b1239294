namespace LicenseAgreement.TALDARENLicenseActivationService
{
    /// <summary>
    /// Client of the activation service; the endpoint comes from the application's configuration.
    /// </summary>
    public partial class ActivationSoapClient : System.ServiceModel.ClientBase<ActivationSoap>, ActivationSoap
    {
        public ActivationSoapClient()
        {
        }

        public ActivateResponse Activate(ActivateRequest request)
        {
            return base.Channel.Activate(request);
        }
    }
}

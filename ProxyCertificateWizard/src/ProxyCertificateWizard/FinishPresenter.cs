/*
 * Shows the finish message of the certificate type that was made.
 */
namespace ProxyCertificateWizard
{
    public class FinishPresenter : WizardPagePresenter
    {
        public FinishPresenter(IFinishView View, INotificationView NotificationView, CertificateWizardModel Model)
        {
            PageName = "Finished";
            PageDescription = "The proxy's server certificate is ready.";
            // FinishMessageType lists one message per generation type, in the same order.
            View.FinishMessage = (FinishMessageType)Model.CertificateGenerationType;
        }
    }
}

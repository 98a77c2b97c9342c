/*
 * Fills in the self-signed certificate's names, starting from the machine's FQDN, and saves them.
 */
using System;
using System.Threading.Tasks;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// Handles only the common and friendly names. The other subject fields are left as they are in
    /// the model.
    /// </summary>
    public class SelfSignedInformationPresenter : WizardPagePresenter
    {
        ISelfSignedInformationView  view;
        CertificateWizardModel      model;

        public SelfSignedInformationPresenter(ISelfSignedInformationView View, INotificationView NotificationView, CertificateWizardModel Model)
        {
            PageName = "Self-Signed Certificate";
            PageDescription = "Enter the name that clients use to reach the proxy, and a friendly name for the certificate.";
            view = View;
            model = Model;
        }

        public override Task Load()
        {
            // Falls back to the FQDN only while the model's name is null. The DomainCA page shares
            // model.CommonName, so a name entered there carries over.
            view.CommonName = model.CommonName ?? MachineNameHelper.GetMachineFQDN();
            view.FriendlyName = model.FriendlyName;
            return Task.CompletedTask;
        }

        public override Task Validate()
        {
            // A blank or whitespace-only name is rejected, and WizardController keeps the page and
            // shows the message.
            if (string.IsNullOrWhiteSpace(view.CommonName))
                throw new Exception("Please enter the certificate's common name.");
            return Task.CompletedTask;
        }

        public override Task SaveState()
        {
            // The name is trimmed before it is stored. Validate has already rejected blank names,
            // because the controller runs it first.
            model.CommonName = view.CommonName.Trim();
            model.FriendlyName = view.FriendlyName;
            return Task.CompletedTask;
        }
    }
}

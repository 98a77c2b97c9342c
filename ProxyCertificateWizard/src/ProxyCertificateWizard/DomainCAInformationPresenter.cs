/*
 * Fills in the names for the CA request, starting from the machine's FQDN, and saves them.
 */
using System;
using System.Threading.Tasks;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// Reads and writes only the shared model and its own view, and gives WizardController the
    /// Load, Validate and SaveState steps for this page.
    /// </summary>
    public class DomainCAInformationPresenter : WizardPagePresenter
    {
        IDomainCAInformationView    view;
        CertificateWizardModel      model;

        public DomainCAInformationPresenter(IDomainCAInformationView View, INotificationView NotificationView, CertificateWizardModel Model)
        {
            PageName = "Certificate Request";
            PageDescription = "Enter the names that the domain's certification authority puts into the certificate.";
            view = View;
            model = Model;
        }

        public override Task Load()
        {
            // Only a null common name falls back to the FQDN. That happens on the first visit,
            // because a saved name is never blank. The self-signed page writes the same
            // model.CommonName, so a name entered there shows up here after going Back.
            view.CommonName = model.CommonName ?? MachineNameHelper.GetMachineFQDN();
            view.FriendlyName = model.FriendlyName;
            view.Organization = model.Organization;
            view.OrganizationalUnit = model.OrganizationalUnit;
            view.City = model.City;
            view.State = model.State;
            view.Country = model.Country;
            return Task.CompletedTask;
        }

        public override Task Validate()
        {
            // A blank or whitespace-only name is rejected, and WizardController.Next shows the
            // exception's message and keeps the page.
            if (string.IsNullOrWhiteSpace(view.CommonName))
                throw new Exception("Please enter the certificate's common name.");
            return Task.CompletedTask;
        }

        public override Task SaveState()
        {
            // The name is trimmed before it is stored. WizardController.Next runs Validate first,
            // so a blank name never reaches this line.
            model.CommonName = view.CommonName.Trim();
            model.FriendlyName = view.FriendlyName;
            model.Organization = view.Organization;
            model.OrganizationalUnit = view.OrganizationalUnit;
            model.City = view.City;
            model.State = view.State;
            model.Country = view.Country;
            return Task.CompletedTask;
        }
    }
}

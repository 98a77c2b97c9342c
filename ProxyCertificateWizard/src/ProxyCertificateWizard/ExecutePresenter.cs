/*
 * Makes the certificate of the chosen type off the UI thread while the progress view shows it and
 * the window's buttons are held: self-signed, issued by the domain's CA, or imported from a PFX.
 * The thumbprint goes into the model; an exception goes into model.InstallationException.
 */
using CERTENROLLLib;
using EldeTo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// Its Load does the real work. WizardController waits for Load, then moves on to Finish or
    /// FinishWithError.
    /// </summary>
    public class ExecutePresenter : WizardPagePresenter
    {
        IProgressView               view;
        CertificateWizardModel      model;
        IWizardView                 container;

        public ExecutePresenter(IProgressView View, INotificationView NotificationView, CertificateWizardModel Model, IWizardView Container)
        {
            PageName = "Installing the Certificate";
            PageDescription = "Please wait while the certificate is installed in the local machine's Personal store.";
            view = View;
            model = Model;
            container = Container;
        }

        public override async Task Load()
        {
            // ShowPage enables Next just before it calls Load, so the buttons are turned off here
            // for the whole job. The next ShowPage turns them back on.
            container.NextEnabled = false;
            container.BackEnabled = false;
            // A marquee bar is used because the job reports no step count to show as a value.
            view.IsMarquee = true;
            view.Message = model.CertificateGenerationType == CertificateGenerationTypeEnum.Import
                ? $"Importing {model.CertificateFilename}..."
                : $"Creating the certificate for {model.CommonName}...";

            try
            {
                // An await rather than a blocking wait, so the form keeps drawing while the
                // certificate work runs on the thread pool.
                model.Thumbprint = await Task.Run(() => Execute());
            }
            catch (Exception exc)
            {
                // The exception is stored, not rethrown. WizardController.NextPage sees it and
                // chooses FinishWithError, and Thumbprint keeps whatever it held before.
                model.InstallationException = exc;
            }
        }

        /// <summary>
        /// Runs on a worker thread and returns the thumbprint from the CertificateUtils call for
        /// the chosen type. The default branch handles Import and any other value.
        /// </summary>
        string Execute()
        {
            CertificateUtils utils = new CertificateUtils();
            switch (model.CertificateGenerationType)
            {
                case CertificateGenerationTypeEnum.SelfSigned:
                    return utils.CreateSelfSignedCertificate(CreateSubject(), new List<string> { model.CommonName }, model.FriendlyName, false);

                case CertificateGenerationTypeEnum.DomainCA:
                    return utils.CreateCACertificate(model.CAConfig, model.CATemplate, CreateSubject(), new List<string> { model.CommonName }, model.FriendlyName);

                default:
                    return utils.ImportPFX(model.CertificateFilename, model.CertificatePassword, false);
            }
        }

        /// <summary>
        /// Builds the subject from the non-empty fields in a fixed order, CN, O, OU, L, S, C, and
        /// escapes each value. For example, CN "proxy.example.com" and O "Example", with the other
        /// fields empty, give "CN=proxy.example.com, O=Example".
        /// </summary>
        CX500DistinguishedName CreateSubject()
        {
            var parts = new[]
            {
                ("CN", model.CommonName),
                ("O", model.Organization),
                ("OU", model.OrganizationalUnit),
                ("L", model.City),
                ("S", model.State),
                ("C", model.Country),
            };

            CX500DistinguishedName subject = new CX500DistinguishedName();
            // Empty or null fields are skipped, so the string never holds a key with an empty
            // value such as "OU=".
            subject.Encode(string.Join(", ", parts.Where(p => !string.IsNullOrEmpty(p.Item2)).Select(p => p.Item1 + "=" + MachineNameHelper.EscapeRDNValue(p.Item2))));
            return subject;
        }
    }
}

/*
 * Takes the PFX file to import and its password; the file must exist.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// Keeps the file name and password only in the view and the model, and checks that the file
    /// exists before the wizard moves on.
    /// </summary>
    class ImportCertificateSelectFilePresenter : WizardPagePresenter
    {
        IImportCertificateSelectFileView    view;
        CertificateWizardModel              model;

        public ImportCertificateSelectFilePresenter(IImportCertificateSelectFileView View, INotificationView NotificationView, CertificateWizardModel Model)
        {
            PageName = "Import Certificate";
            PageDescription = "Choose the PFX file that holds the certificate and its private key, and enter its password.";
            view = View;
            model = Model;
        }

        public override Task Load()
        {
            view.CertificateFilename = model.CertificateFilename;
            // The password is kept in the model, so going Back and returning shows it again.
            view.CertificatePassword = model.CertificatePassword;
            return Task.CompletedTask;
        }

        public override Task Validate()
        {
            // File.Exists returns false for a null or empty name, for a directory, and for a path
            // it can't check. All of these give this error, with the entered name in quotes.
            if (!File.Exists(view.CertificateFilename))
                throw new Exception($"The file '{view.CertificateFilename}' does not exist.");
            return Task.CompletedTask;
        }

        public override Task SaveState()
        {
            // Saved as typed. ExecutePresenter passes both values to ImportPFX.
            model.CertificateFilename = view.CertificateFilename;
            model.CertificatePassword = view.CertificatePassword;
            return Task.CompletedTask;
        }
    }
}

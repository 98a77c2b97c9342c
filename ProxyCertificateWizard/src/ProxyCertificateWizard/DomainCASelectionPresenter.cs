/*
 * Asks the domain's default certification authority for its templates, off the UI thread, and
 * saves the CA and the chosen template. A CA that can't be reached is reported, and no template can
 * then be chosen.
 */
using EldeTo;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// The CA configuration string it reads is kept in caConfig between Load and SaveState, because
    /// the view only displays the CA name and can't give it back.
    /// </summary>
    class DomainCASelectionPresenter : WizardPagePresenter
    {
        IDomainCASelectionView      view;
        INotificationView           notificationView;
        CertificateWizardModel      model;
        /// <summary>
        /// Written on the worker thread in Load, and read later in SaveState. It stays null if the
        /// lookup throws before it is set.
        /// </summary>
        string                      caConfig;

        public DomainCASelectionPresenter(IDomainCASelectionView View, INotificationView NotificationView, CertificateWizardModel Model)
        {
            PageName = "Certification Authority";
            PageDescription = "Choose the certificate template that the domain's certification authority issues the certificate from.";
            view = View;
            notificationView = NotificationView;
            model = Model;
        }

        public override async Task Load()
        {
            // Stays null if the template lookup returns null, and the check after the await
            // reports that case separately from an exception.
            List<string> templates = null;
            try
            {
                // The inner finally hides the busy message on success and on failure, before the
                // outer catch shows any error.
                notificationView.ShowBusyMessage("Asking the domain's certification authority for its templates...");
                try
                {
                    // Both CA calls run off the UI thread. The await returns to the WinForms
                    // context, so the view writes below happen on the UI thread.
                    await Task.Run(() =>
                    {
                        caConfig = CAUtils.GetDefaultCAConfig();
                        templates = CAUtils.GetAvailableTemplates(caConfig);
                    });
                }
                finally
                {
                    notificationView.HideBusyMessage();
                }
            }
            catch (Exception exc)
            {
                // After an error the page keeps no templates and no CA name, so Validate rejects
                // Next until the page is loaded again.
                notificationView.ShowError(exc);
                return;
            }

            view.CAName = caConfig;
            if (templates == null)
            {
                // The CA name is shown before this check, so the user can see which CA failed to
                // return templates.
                notificationView.ShowError("The certificate templates of {0} could not be read.", caConfig);
                return;
            }
            view.Templates = templates;
            // Restores the template saved on an earlier visit. It must come after Templates is
            // set, so that the item is in the list.
            view.SelectedTemplate = model.CATemplate;
        }

        public override Task Validate()
        {
            // Fails when nothing is selected, which includes every case where no templates were
            // loaded.
            if (string.IsNullOrEmpty(view.SelectedTemplate))
                throw new Exception("Please choose a certificate template.");
            return Task.CompletedTask;
        }

        public override Task SaveState()
        {
            // Saves the CA found in Load, not anything read from the view.
            model.CAConfig = caConfig;
            model.CATemplate = view.SelectedTemplate;
            return Task.CompletedTask;
        }
    }
}

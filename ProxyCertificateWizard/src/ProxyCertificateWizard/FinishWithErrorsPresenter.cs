/*
 * Fills the error-finish view from the wizard model: it copies the cancel flag and, when an
 * installation exception exists, joins the messages of it and each inner exception.
 */
using System;

namespace ProxyCertificateWizard
{
    public class FinishWithErrorsPresenter : WizardPagePresenter
    {
        IWizardModel            model;
        IFinishWithErrorView    view;

        public FinishWithErrorsPresenter(
            IFinishWithErrorView View,
            INotificationView NotificationView,
            IWizardModel Model)
        {
            // Blank name and description give this page an empty title and description in the
            // container.
            PageName = "";
            PageDescription = "";
            model = Model;
            view = View;

            view.WizardWasCanceled = model.WizardWasCanceled;
            if (model.InstallationException != null)
            {
                String errorText = "";

                // build the error message
                for (Exception exc = model.InstallationException; exc != null; exc = exc.InnerException)
                {
                    if (errorText != "")
                    {
                        errorText += "\r\n";
                    }
                    errorText += exc.Message;
                }
                view.ErrorMessage = errorText;
            }
        }
    }
}

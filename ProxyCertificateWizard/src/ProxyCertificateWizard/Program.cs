/*
 * Starts the wizard: one window, which is also the notification view, one model shared by all
 * pages, the page generator and the navigation, on the type selection page.
 */
using System;
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            WizardForm form = new WizardForm();
            CertificateWizardModel model = new CertificateWizardModel();
            CertificateWizardPageGenerator generator = new CertificateWizardPageGenerator(form, model, form);
            WizardController controller = new WizardController(form, generator, model, form);
            _ = controller.Start();

            Application.Run(form);
        }
    }
}

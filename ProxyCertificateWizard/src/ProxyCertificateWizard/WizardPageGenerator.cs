/*
 * Base of the class that creates and shows the wizard's pages.
 */
namespace ProxyCertificateWizard
{
    public abstract class WizardPageGenerator
    {
        public abstract WizardPagePresenter DisplayWizardPage(WizardPages Page);

        public abstract void DisplayPopupPage(PopupPages Page);
    }
}

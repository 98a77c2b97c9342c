/*
 * Offers every certificate type and saves the chosen one, which decides the pages that follow.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// The type saved here drives WizardController.NextPage, ExecutePresenter.Execute and the
    /// finish message.
    /// </summary>
    public class TypeSelectionPresenter : WizardPagePresenter
    {
        ITypeSelectionView          view;
        CertificateWizardModel      model;

        public TypeSelectionPresenter(ITypeSelectionView View, INotificationView NotificationView, CertificateWizardModel Model)
        {
            PageName = "Certificate Type";
            PageDescription = "Choose how the proxy's server certificate is made.";
            view = View;
            model = Model;
        }

        public override Task Load()
        {
            // Offers every value of the enum, in the order of their numeric values, so a new enum
            // member appears here without other changes.
            view.AvailableTypes = Enum.GetValues(typeof(CertificateGenerationTypeEnum)).Cast<CertificateGenerationTypeEnum>().ToList();
            // Must follow AvailableTypes, because the view's setter looks for a button among the
            // ones just created.
            view.CertificateGenerationType = model.CertificateGenerationType;
            return Task.CompletedTask;
        }

        public override Task SaveState()
        {
            // Overwrites the type only. Fields saved for another type stay in the model.
            model.CertificateGenerationType = view.CertificateGenerationType;
            return Task.CompletedTask;
        }
    }
}

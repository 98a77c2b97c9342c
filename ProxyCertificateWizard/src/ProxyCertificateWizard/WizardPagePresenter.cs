/*
 * Base of every wizard page presenter. Each presenter sets PageName and PageDescription in its
 * constructor and overrides the steps its page needs; the others finish at once.
 */
using System.Threading.Tasks;

namespace ProxyCertificateWizard
{
    public abstract class WizardPagePresenter : IWizardPresenter
    {
        public string PageName { get; protected set; }
        public string PageDescription { get; protected set; }

        public virtual Task Load() { return Task.CompletedTask; }

        /// <summary>
        /// A page that can't be left throws, with the message to show to the user.
        /// </summary>
        public virtual Task Validate() { return Task.CompletedTask; }

        public virtual Task SaveState() { return Task.CompletedTask; }

        public virtual Task Cancel() { return Task.CompletedTask; }
    }
}

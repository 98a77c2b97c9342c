/*
 * Asks for the self-signed certificate's common name and friendly name.
 */
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// The properties pass straight through to the text boxes, so a null that is set reads back as
    /// an empty string.
    /// </summary>
    public class SelfSignedInformationView : WizardPageView, ISelfSignedInformationView
    {
        TextBox commonNameText;
        TextBox friendlyNameText;

        public SelfSignedInformationView()
        {
            commonNameText = AddField("Common name:", new TextBox());
            friendlyNameText = AddField("Friendly name:", new TextBox());
        }

        public string CommonName { get { return commonNameText.Text; } set { commonNameText.Text = value; } }
        /// <summary>
        /// Lets a presenter lock the common name while it stays visible. It maps straight to
        /// TextBox.ReadOnly.
        /// </summary>
        public bool CommonNameIsReadOnly { get { return commonNameText.ReadOnly; } set { commonNameText.ReadOnly = value; } }
        public string FriendlyName { get { return friendlyNameText.Text; } set { friendlyNameText.Text = value; } }
    }
}

/*
 * Tells that the wizard was canceled, or shows the error that stopped it.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    public class FinishWithErrorView : WizardPageView, IFinishWithErrorView
    {
        /// <summary>
        /// The label sits above the error box, which starts at y 40, just below the label's
        /// 30-pixel height.
        /// </summary>
        Label messageLabel = new Label { Location = new Point(8, 8), Size = new Size(470, 30) };
        /// <summary>
        /// Multiline, read-only and vertically scrolled, so long exception text can be read and
        /// copied but not edited.
        /// </summary>
        TextBox errorText = new TextBox { Location = new Point(8, 40), Size = new Size(470, 150), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public FinishWithErrorView()
        {
            Controls.Add(messageLabel);
            Controls.Add(errorText);
        }

        public bool WizardWasCanceled
        {
            // True shows the cancel message, and false shows a lead-in for the text placed in
            // ErrorMessage.
            set { messageLabel.Text = value ? "The wizard was canceled. No certificate was installed." : "The certificate could not be installed:"; }
        }

        public string ErrorMessage { set { errorText.Text = value; } }
    }
}

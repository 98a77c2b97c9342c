/*
 * Tells what the wizard has done.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// The message is chosen through a write-only property that FinishPresenter sets once, in its
    /// constructor.
    /// </summary>
    public class FinishView : WizardPageView, IFinishView
    {
        Label messageLabel = new Label { Location = new Point(8, 8), Size = new Size(470, 60) };

        public FinishView()
        {
            Controls.Add(messageLabel);
        }

        public FinishMessageType FinishMessage
        {
            set
            {
                // A value that matches no case leaves the label's text unchanged.
                switch (value)
                {
                    case FinishMessageType.SelfSignedComplete:
                        // Each text names the local machine's Personal store, the same store that
                        // the execute page's description names.
                        messageLabel.Text = "The self-signed certificate was created and installed in the local machine's Personal store.";
                        break;
                    case FinishMessageType.DomainCAComplete:
                        messageLabel.Text = "The certificate issued by the domain's certification authority was installed in the local machine's Personal store.";
                        break;
                    case FinishMessageType.ImportComplete:
                        messageLabel.Text = "The certificate was imported into the local machine's Personal store.";
                        break;
                }
            }
        }
    }
}

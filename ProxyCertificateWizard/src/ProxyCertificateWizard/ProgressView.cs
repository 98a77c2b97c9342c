/*
 * Shows what the wizard is doing, with a progress bar.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    public class ProgressView : WizardPageView, IProgressView
    {
        Label messageLabel = new Label { Location = new Point(8, 8), Size = new Size(470, 30) };
        ProgressBar progressBar = new ProgressBar { Location = new Point(8, 45), Size = new Size(470, 20) };

        public ProgressView()
        {
            Controls.Add(messageLabel);
            Controls.Add(progressBar);
        }

        public string Message { set { messageLabel.Text = value; } }
        /// <summary>
        /// ProgressBar.Value throws ArgumentOutOfRangeException outside Minimum to Maximum, which
        /// default to 0 to 100.
        /// </summary>
        public int Progress { set { progressBar.Value = value; } }
        /// <summary>
        /// Marquee animates without a value, and Blocks shows the value set through Progress.
        /// </summary>
        public bool IsMarquee { set { progressBar.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Blocks; } }
    }
}

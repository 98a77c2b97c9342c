/*
 * Asks for the PFX file, with a button to browse for it, and its password.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    class ImportCertificateSelectFileView : WizardPageView, IImportCertificateSelectFileView
    {
        TextBox filenameText;
        TextBox passwordText;

        public ImportCertificateSelectFileView()
        {
            filenameText = AddField("PFX file:", new TextBox());
            // Narrowed so the Browse button at x 375 fits beside the box.
            filenameText.Width = 220;
            // Placed one pixel above the text box's top, so the button lines up with the box.
            Button browseButton = new Button { Text = "Browse...", Location = new Point(375, filenameText.Top - 1) };
            browseButton.Click += (sender, e) =>
            {
                // The using block disposes the dialog after each click. The filter offers .pfx and
                // .p12 files first, then all files.
                using (OpenFileDialog dialog = new OpenFileDialog { Filter = "PFX files (*.pfx;*.p12)|*.pfx;*.p12|All files (*.*)|*.*" })
                {
                    // Only OK replaces the file name. Cancel keeps what was there. Passing this
                    // makes the page the dialog's owner.
                    if (dialog.ShowDialog(this) == DialogResult.OK)
                        filenameText.Text = dialog.FileName;
                }
            };
            Controls.Add(browseButton);
            // The system password character masks what is typed.
            passwordText = AddField("Password:", new TextBox { UseSystemPasswordChar = true });
        }

        public string CertificateFilename { get { return filenameText.Text; } set { filenameText.Text = value; } }
        public string CertificatePassword { get { return passwordText.Text; } set { passwordText.Text = value; } }
    }
}

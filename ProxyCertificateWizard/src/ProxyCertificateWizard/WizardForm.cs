/*
 * The wizard's window: the page's name and description, the page itself, and the Back, Next and
 * Cancel buttons, which raise the navigation requests. It is also the notification view that every
 * presenter reports through: message boxes, and the BusyForm for a busy message.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// Hosts the wizard in a fixed-size dialog: a bold page name, a description, a panel that holds
    /// one page view at a time, and the Back, Next and Cancel buttons. The buttons only raise
    /// RequestBack, RequestNext and RequestCancel and leave navigation to whoever subscribes. The
    /// exception is Cancel: once CancelIsClose is set, it closes the form itself. The same form is
    /// the notification view. Errors and prompts are modal message boxes owned by it. A busy
    /// message is a single BusyForm that each new call replaces and HideBusyMessage closes.
    /// </summary>
    public class WizardForm : Form, IWizardView, INotificationView
    {
        Label           pageNameLabel;
        Label           pageDescriptionLabel;
        Panel           pagePanel;
        Button          backButton;
        Button          nextButton;
        Button          cancelButton;
        BusyForm        busyForm;
        /// <summary>
        /// Read by the Cancel click handler. It is set only through CancelIsClose, which also
        /// relabels the button, so the button's text and behaviour change together.
        /// </summary>
        bool            cancelIsClose;

        public event EventHandler RequestNext;
        public event EventHandler RequestBack;
        public event EventHandler RequestCancel;

        public WizardForm()
        {
            Text = "Proxy Certificate Wizard";
            ClientSize = new Size(520, 380);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            pageNameLabel = new Label { Location = new Point(12, 10), AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
            pageDescriptionLabel = new Label { Location = new Point(12, 32), Size = new Size(496, 32) };
            pagePanel = new Panel { Location = new Point(12, 70), Size = new Size(496, 262) };
            backButton = new Button { Text = "< Back", Location = new Point(253, 345) };
            nextButton = new Button { Text = "Next >", Location = new Point(334, 345) };
            cancelButton = new Button { Text = "Cancel", Location = new Point(433, 345) };

            // The handlers pass the form, not the button, as sender. Because they use ?., a click
            // with no subscriber does nothing.
            backButton.Click += (sender, e) => RequestBack?.Invoke(this, e);
            nextButton.Click += (sender, e) => RequestNext?.Invoke(this, e);
            cancelButton.Click += (sender, e) =>
            {
                if (cancelIsClose)
                    Close();
                else
                    RequestCancel?.Invoke(this, e);
            };

            Controls.AddRange(new Control[] { pageNameLabel, pageDescriptionLabel, pagePanel, backButton, nextButton, cancelButton });
            // Pressing Enter clicks Next until SetAcceptButton points AcceptButton at another
            // button.
            AcceptButton = nextButton;
        }

        /// <summary>
        /// Returns the form itself, so presenters reporting through the view reach the ShowError,
        /// busy and prompt methods below.
        /// </summary>
        public INotificationView NotificationView { get { return this; } }

        public bool NextEnabled { set { nextButton.Enabled = value; } }

        public bool BackEnabled { set { backButton.Enabled = value; } }

        public bool CancelIsClose
        {
            set
            {
                cancelIsClose = value;
                cancelButton.Text = value ? "Close" : "Cancel";
            }
        }

        public string NextButtonLabel { set { nextButton.Text = value; } }

        public void ShowWizardPage(string PageName, string PageDescription, IWizardPageView WizardPage)
        {
            pageNameLabel.Text = PageName;
            pageDescriptionLabel.Text = PageDescription;

            // NativeUIObject must be a Control, or the cast throws InvalidCastException.
            // Controls.Clear removes the previous page without disposing it, so the panel holds
            // only the new page and a page view can be shown again later.
            Control page = (Control)WizardPage.NativeUIObject;
            page.Dock = DockStyle.Fill;
            pagePanel.Controls.Clear();
            pagePanel.Controls.Add(page);
            // Called after the page is added, so the page is inside the form when it selects its
            // first control.
            WizardPage.ResetDefaultFocus();
        }

        public void SetAcceptButton(Button acceptButton)
        {
            AcceptButton = acceptButton;
        }

        public void ShowError(Exception Exc)
        {
            // Only the exception's Message is shown, with the form's Text as the title.
            MessageBox.Show(this, Exc.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        public void ShowError(string ErrorMessage, params object[] Args)
        {
            ShowError(MessageBoxButtons.OK, MessageBoxIcon.Error, ErrorMessage, Args);
        }

        public int ShowError(MessageBoxButtons MBButtons, MessageBoxIcon MBIcon, string ErrorMessage, params object[] Args)
        {
            // The message is run through string.Format even when Args is empty, so literal braces
            // must be doubled; ShowError("Cannot open {0}", path) fills in the path. The returned
            // int is the DialogResult value.
            return (int)MessageBox.Show(this, string.Format(ErrorMessage, Args), Text, MBButtons, MBIcon);
        }

        public void ShowBusyMessage(string MessageFmt, params object[] Args)
        {
            ShowBusyMessage(null, MessageFmt, Args);
        }

        public void ShowBusyMessage(Action CancelHandler, string MessageFmt, params object[] Args)
        {
            // Closes any busy form already shown, so at most one is open at a time.
            HideBusyMessage();
            busyForm = new BusyForm { Text = Text, Message = string.Format(MessageFmt, Args), Owner = this, StartPosition = FormStartPosition.CenterParent };
            if (CancelHandler != null)
                busyForm.RequestCancel += (sender, e) => CancelHandler();
            busyForm.DisplayView();
        }

        public void HideBusyMessage()
        {
            // Does nothing when no busy message is showing, so it can be called after every
            // operation.
            if (busyForm != null)
            {
                busyForm.Close();
                busyForm = null;
            }
        }

        public DialogResult UserPrompt(string Message, string Caption, MessageBoxButtons MBButtons, MessageBoxIcon MBIcon)
        {
            // Unlike ShowError, the caption comes from the caller and the DialogResult is returned
            // as is.
            return MessageBox.Show(this, Message, Caption, MBButtons, MBIcon);
        }

        /// <summary>
        /// Reading Handle creates the window handle if the form has not been shown yet.
        /// </summary>
        public IntPtr WindowHandle { get { return Handle; } }
    }
}

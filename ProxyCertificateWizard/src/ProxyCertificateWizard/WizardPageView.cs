/*
 * Base of the wizard's page views: a plain UserControl whose fields stand one under another, each
 * with its label, and which reports through the notification view of the window it is shown in.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    public class WizardPageView : UserControl
    {
        int nextTop = 8;

        public object NativeUIObject { get { return this; } }

        public INotificationView NotificationView { get { return FindForm() as INotificationView; } }

        public void EnableUI(bool Enable)
        {
            Enabled = Enable;
        }

        public void ResetDefaultFocus()
        {
            SelectNextControl(null, true, true, true, false);
        }

        protected T AddField<T>(string Label, T Field) where T : Control
        {
            Controls.Add(new Label { Text = Label, Location = new Point(0, nextTop + 3), AutoSize = true });
            Field.Location = new Point(150, nextTop);
            Field.Width = 300;
            Controls.Add(Field);
            nextTop += 30;
            return Field;
        }
    }
}

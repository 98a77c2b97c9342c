/*
 * Shows a fixed-size dialog with a message and an optional Cancel button, and raises RequestCancel
 * when that button is clicked. Callers set Message and subscribe to RequestCancel before calling
 * DisplayView, because the button's visibility is decided only at that moment. A handler added
 * after DisplayView is still raised on click, but the button stays hidden.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    public class BusyForm : Form
    {
        // required by the designer
        private System.ComponentModel.Container         components = null;
        private System.Windows.Forms.Label              messageDisplay;
        private System.Windows.Forms.Button             cancelButton;

        public event EventHandler RequestCancel;

		public BusyForm()
        {
            InitializeComponent();
        }

        public String Message
        {
            // Write-only; the label auto-sizes, so long messages widen it rather than wrap.
            set { messageDisplay.Text = value; }
        }

        public void DisplayView()
        {
            if (RequestCancel != null)
            { // only display cancel button if there is a handler registered
                cancelButton.Visible = true;
            }
            else
            { // do not display the cancel button if there is no handler registered
                cancelButton.Visible = false;
            }
            Show();
        }

        void NotifyRequestCancel()
        {
            // The null check keeps a click with no subscribers from throwing.
            if (RequestCancel != null)
                RequestCancel(this, new EventArgs());
        }

        private void cancelButton_Click(object sender, System.EventArgs e)
        {
            NotifyRequestCancel();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            // Only the designer container is released here; the base Form disposes its child
            // controls.
            if( disposing )
            {
                if( components != null )
                    components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.messageDisplay = new System.Windows.Forms.Label();
            this.cancelButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // messageDisplay
            // 
            this.messageDisplay.AutoSize = true;
            this.messageDisplay.Location = new System.Drawing.Point(12, 55);
            this.messageDisplay.Name = "messageDisplay";
            this.messageDisplay.Size = new System.Drawing.Size(61, 13);
            this.messageDisplay.TabIndex = 0;
            this.messageDisplay.Text = "<message>";
            // 
            // cancelButton
            // 
            this.cancelButton.Location = new System.Drawing.Point(15, 104);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.cancelButton_Click);
            // 
            // BusyForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(365, 148);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.messageDisplay);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BusyForm";
            this.Text = "BusyForm";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}

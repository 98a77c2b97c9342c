/*
 * Shows the domain's certification authority and lets the user choose one of its templates.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    class DomainCASelectionView : WizardPageView, IDomainCASelectionView
    {
        TextBox caNameText;
        ComboBox templateList;

        public DomainCASelectionView()
        {
            caNameText = AddField("Certification authority:", new TextBox { ReadOnly = true });
            // DropDownList lets the user pick only listed items, so the selection is always one of
            // the template strings or nothing.
            templateList = AddField("Certificate template:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        }

        public List<string> Templates
        {
            set
            {
                // The list is cleared first, so a repeated Load replaces the templates rather than
                // adding them again.
                templateList.Items.Clear();
                templateList.Items.AddRange(value.ToArray());
            }
        }

        /// <summary>
        /// The "as string" cast gives null when nothing is selected, and Validate then rejects the
        /// page.
        /// </summary>
        public string SelectedTemplate { get { return templateList.SelectedItem as string; } set { templateList.SelectedItem = value; } }

        public string CAName { set { caNameText.Text = value; } }
    }
}

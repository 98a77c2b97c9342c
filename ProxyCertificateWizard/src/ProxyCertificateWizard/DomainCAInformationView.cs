/*
 * Asks for the names that go into the request to the domain's certification authority.
 */
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    /// <summary>
    /// Each property reads or writes its TextBox directly, so the presenter always sees the current
    /// contents. TextBox.Text gives an empty string, not null, so a null model value comes back as
    /// "" after a save.
    /// </summary>
    public class DomainCAInformationView : WizardPageView, IDomainCAInformationView
    {
        TextBox commonNameText;
        TextBox friendlyNameText;
        TextBox organizationText;
        TextBox organizationalUnitText;
        TextBox cityText;
        TextBox stateText;
        TextBox countryText;

        public DomainCAInformationView()
        {
            // Each field is created through AddField, and the TextBox that AddField returns is
            // kept so the properties below can reach it.
            commonNameText = AddField("Common name:", new TextBox());
            friendlyNameText = AddField("Friendly name:", new TextBox());
            organizationText = AddField("Organization:", new TextBox());
            organizationalUnitText = AddField("Organizational unit:", new TextBox());
            cityText = AddField("City:", new TextBox());
            stateText = AddField("State or province:", new TextBox());
            // MaxLength limits only what the user types. A longer value set through the Country
            // property is not cut to two characters.
            countryText = AddField("Country (two letters):", new TextBox { MaxLength = 2 });
        }

        public string CommonName { get { return commonNameText.Text; } set { commonNameText.Text = value; } }
        /// <summary>
        /// Lets a presenter lock the common name while it is still shown. It reads and sets the
        /// TextBox's ReadOnly state directly.
        /// </summary>
        public bool CommonNameIsReadOnly { get { return commonNameText.ReadOnly; } set { commonNameText.ReadOnly = value; } }
        public string FriendlyName { get { return friendlyNameText.Text; } set { friendlyNameText.Text = value; } }
        public string Organization { get { return organizationText.Text; } set { organizationText.Text = value; } }
        public string OrganizationalUnit { get { return organizationalUnitText.Text; } set { organizationalUnitText.Text = value; } }
        public string City { get { return cityText.Text; } set { cityText.Text = value; } }
        public string State { get { return stateText.Text; } set { stateText.Text = value; } }
        public string Country { get { return countryText.Text; } set { countryText.Text = value; } }
    }
}

/*
 * Offers the certificate types as radio buttons, one for each available type.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ProxyCertificateWizard
{
    public class TypeSelectionView : WizardPageView, ITypeSelectionView
    {
        /// <summary>
        /// Every type passed to AvailableTypes needs an entry here, or the dictionary lookup throws
        /// KeyNotFoundException.
        /// </summary>
        static readonly Dictionary<CertificateGenerationTypeEnum, string> typeLabels = new Dictionary<CertificateGenerationTypeEnum, string>
        {
            { CertificateGenerationTypeEnum.SelfSigned, "Create a self-signed certificate" },
            { CertificateGenerationTypeEnum.DomainCA, "Request a certificate from the domain's certification authority" },
            { CertificateGenerationTypeEnum.Import, "Import a certificate from a PFX file" },
        };

        /// <summary>
        /// Each button's Tag holds its enum value, which the CertificateGenerationType property
        /// reads and matches.
        /// </summary>
        List<RadioButton> typeButtons = new List<RadioButton>();

        public CertificateGenerationTypeEnum CertificateGenerationType
        {
            // First throws InvalidOperationException when no button is checked. The radio buttons
            // share one container, so at most one is checked.
            get { return (CertificateGenerationTypeEnum)typeButtons.First(b => b.Checked).Tag; }
            // First throws if no button has this value, so AvailableTypes must be set before this
            // property.
            set { typeButtons.First(b => (CertificateGenerationTypeEnum)b.Tag == value).Checked = true; }
        }

        public List<CertificateGenerationTypeEnum> AvailableTypes
        {
            set
            {
                // The old buttons are removed from the page before the list is replaced, so a
                // repeated load does not stack two sets.
                typeButtons.ForEach(b => Controls.Remove(b));
                // The buttons are placed 30 pixels apart. For example, the third type, at index 2,
                // sits at y 8 + 2 × 30 = 68.
                typeButtons = value.Select((type, index) => new RadioButton
                {
                    Text = typeLabels[type],
                    Tag = type,
                    Location = new Point(8, 8 + index * 30),
                    AutoSize = true,
                }).ToList();
                // The new buttons start unchecked, until the presenter sets
                // CertificateGenerationType.
                Controls.AddRange(typeButtons.ToArray());
            }
        }
    }
}

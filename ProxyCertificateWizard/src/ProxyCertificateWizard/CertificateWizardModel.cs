/*
 * What the pages save and the execute step reads, shared by every presenter of one wizard run.
 */
using System;

namespace ProxyCertificateWizard
{
    public class CertificateWizardModel : IWizardModel
    {
        public bool WizardWasCanceled { get; set; }
        public Exception InstallationException { get; set; }

        public CertificateGenerationTypeEnum CertificateGenerationType { get; set; }

        public string CommonName { get; set; }
        public string FriendlyName { get; set; }
        public string Organization { get; set; }
        public string OrganizationalUnit { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Country { get; set; }

        public string CAConfig { get; set; }
        public string CATemplate { get; set; }

        public string CertificateFilename { get; set; }
        public string CertificatePassword { get; set; }

        /// <summary>
        /// The installed certificate's thumbprint, set by the execute step.
        /// </summary>
        public string Thumbprint { get; set; }
    }
}

/*
 * Holds one certificate's details together with the results of checking it: chain status entries,
 * whether it is valid, whether it has a private key and whether its FQDN matches. The caller fills
 * these through the setters, and the computed properties read them on each access. CanBeUsed and
 * ValidOrHasNoUnacceptableStatus decide usability by running each chain status through
 * AcceptableStatus. ValidationStatus and ValidationStatusOnlyErrors build readable reports,
 * listing the chain entries for which IncludeInValidationStatus returns true. Description gives a
 * short label built from the common name, the friendly name and the expiry date.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace EldeTo
{
    public class CertificateInfo
    {
        public bool MatchingFQDN { get; set; } = false;

        public bool Valid { get; set; } = false;

        public X509ChainStatus [] ChainStatus { get; set; }

        public bool HasPrivateKey { get; set; } = false;

        public string Thumbprint { get; set; } = null;

        public string CommonName { get; set; } = null;
        public string FriendlyName { get; set; } = null;
        public string Subject { get; set; } = null;
        public string Issuer { get; set; } = null;
        public DateTime NotBefore { get; set; }
        public DateTime ExpirationDate { get; set; }

        public string Description { get { return (CertificateDescription(CommonName, FriendlyName, ExpirationDate)); } }

        /// <summary>
        /// The date is formatted as a four-digit year, the abbreviated month name and the day
        /// without a leading zero, using the current culture. The friendly name appears before the
        /// expiry only when it is non-empty.
        /// </summary>
        public static string CertificateDescription(string commonName, string friendlyName, DateTime expiration)
        {
            if (string.IsNullOrEmpty(friendlyName))
            {                
                return (string.Format("'{0}' (Expires: {1:yyyy-MMM-d})", commonName, expiration));
            }
            else
            {                
                return (string.Format("'{0}' ({1}; Expires: {2:yyyy-MMM-d})", commonName, friendlyName, expiration));
            }
        }

        public byte[] RawData { get; set; }
        public uint EncodingType { get; set; }

        public X509Certificate2 x509cert { get; set; } = null;

        /// <summary>
        /// A certificate marked Valid with a key is accepted at once. Otherwise any unacceptable
        /// chain entry rejects it, and if every entry passes the result is HasPrivateKey.
        /// </summary>
        public bool CanBeUsed
        {
            get
            {                
                if (Valid == true && HasPrivateKey == true)
                {
                    return true;
                }

                // Unlike ValidOrHasNoUnacceptableStatus, a null ChainStatus here does not reject
                // the certificate; it falls through to HasPrivateKey.
                if (ChainStatus != null)
                {
                    foreach (var status in ChainStatus)
                    {                        
                        if (AcceptableStatus(status.Status) == false)
                        {
                            return false;
                        }
                    }
                }                

                return HasPrivateKey;
            }
        }        

        /// <summary>
        /// Treats a certificate that is not Valid as good enough when every chain entry is
        /// acceptable. For example, entries RevocationStatusUnknown and OfflineRevocation give
        /// true, while adding UntrustedRoot gives false.
        /// </summary>
        public bool ValidOrHasNoUnacceptableStatus
        {
            get
            {
                if (Valid)
                {
                    return true;
                }

                // With no chain information, nothing can show the failure was harmless, so an
                // invalid certificate stays rejected.
                if (ChainStatus == null || ChainStatus.Length == 0)
                {
                    return false;
                }

                foreach(var item in ChainStatus)
                {
                    if (AcceptableStatus(item.Status) == false)
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Produces a fixed order of lines: validity and key, FQDN match, thumbprint, then an
        /// optional block of chain messages. The four branches cover every combination of the two
        /// flags, so exactly one first line is written.
        /// </summary>
        public string ValidationStatus
        {
            get
            {
                var strValidationStatus = new StringBuilder();

                if (ValidOrHasNoUnacceptableStatus && HasPrivateKey == true)
                {
                    strValidationStatus.AppendFormat("Certificate is Valid and has Private Key.\n");
                }
                else if (ValidOrHasNoUnacceptableStatus && HasPrivateKey == false)
                {
                    strValidationStatus.AppendFormat("Certificate is Valid but has no Private Key.\n");
                }
                else if (ValidOrHasNoUnacceptableStatus == false && HasPrivateKey == true)
                {
                    strValidationStatus.AppendFormat("Certificate has Private Key but is not Valid.\n");
                }
                else if (ValidOrHasNoUnacceptableStatus == false && HasPrivateKey == false)
                {
                    strValidationStatus.AppendFormat("Certificate has no Private Key and is not Valid.\n");
                }

                if (MatchingFQDN == true)
                {
                    strValidationStatus.AppendFormat("Certificate has matching FQDN.\n");
                }
                else
                {
                    strValidationStatus.AppendFormat("Certificate has no matching FQDN.\n");
                }

                strValidationStatus.AppendFormat("Thumbprint: {0}\n", Thumbprint);

                // The first loop only decides whether the header is needed; the second writes the
                // trimmed StatusInformation of each reported entry. Since
                // IncludeInValidationStatus rejects only NoError, acceptable warnings such as
                // OfflineRevocation are listed too.
                if (ChainStatus != null && ChainStatus.Length > 0)
                {
                    var bValidationErrorsExist = false;

                    foreach (var status in ChainStatus)
                    {
                        if (IncludeInValidationStatus(status.Status))
                        {
                            bValidationErrorsExist = true;
                            break;
                        }
                    }

                    if (bValidationErrorsExist)
                    {
                        strValidationStatus.AppendLine();
                        strValidationStatus.AppendLine("Validation Status:");

                        foreach (var status in ChainStatus)
                        {
                            if (IncludeInValidationStatus(status.Status))
                            {
                                strValidationStatus.AppendFormat(". {0}\n", status.StatusInformation.Trim());
                            }
                        }
                    }
                }
                return strValidationStatus.ToString();
            }
        }

        /// <summary>
        /// Same report as ValidationStatus, but without the lines for a healthy state (valid with
        /// key, matching FQDN) or the thumbprint. A valid certificate that has a key and a matching
        /// FQDN and no reportable chain entries gives an empty string.
        /// </summary>
        public string ValidationStatusOnlyErrors
        {
            get
            {
                var strValidationStatus = new StringBuilder();
                
                if (ValidOrHasNoUnacceptableStatus && HasPrivateKey == false)
                {
                    strValidationStatus.AppendFormat("Certificate is Valid but has no Private Key.\n");
                }                
                else if (ValidOrHasNoUnacceptableStatus == false && HasPrivateKey == true)
                {
                    strValidationStatus.AppendFormat("Certificate has Private Key but is not Valid.\n");
                }
                else if (ValidOrHasNoUnacceptableStatus == false && HasPrivateKey == false)
                {
                    strValidationStatus.AppendFormat("Certificate has no Private Key and is not Valid.\n");
                }

                if (MatchingFQDN == false)
                {
                    strValidationStatus.AppendFormat("Certificate's has no matching FQDN.\n");
                }

                if (ChainStatus != null && ChainStatus.Length > 0)
                {
                    var bValidationErrorsExist = false;

                    foreach (var status in ChainStatus)
                    {
                        if (IncludeInValidationStatus(status.Status))
                        {
                            bValidationErrorsExist = true;
                            break;
                        }
                    }

                    // When no problem line came before, the output starts with the blank line
                    // added here.
                    if (bValidationErrorsExist)
                    {
                        strValidationStatus.AppendLine();
                        strValidationStatus.AppendLine("Validation Status:");

                        foreach (var status in ChainStatus)
                        {
                            if (IncludeInValidationStatus(status.Status))
                            {
                                strValidationStatus.AppendFormat(". {0}\n", status.StatusInformation.Trim());
                            }
                        }
                    }
                }

                return strValidationStatus.ToString();
            }
        }


        /// <summary>
        /// The switch compares the whole flag value, not single bits, so a combination is true only
        /// if listed. NotTimeNested or OfflineRevocation alone gives true, but NotTimeNested |
        /// OfflineRevocation matches no case and falls to default, giving false.
        /// </summary>
        public bool AcceptableStatus(X509ChainStatusFlags flag)
        {
            switch (flag)
            {
                case X509ChainStatusFlags.NoError:
                case X509ChainStatusFlags.NotTimeNested:
                case X509ChainStatusFlags.NotValidForUsage:
                case X509ChainStatusFlags.RevocationStatusUnknown:
                case X509ChainStatusFlags.CtlNotValidForUsage:
                case X509ChainStatusFlags.OfflineRevocation:
                    return true;

                case X509ChainStatusFlags.NotTimeValid:
                // Combined values of NotTimeValid, NotTimeNested and Revoked are spelled out
                // because a switch on a flags enum matches only exact values; they return the same
                // false as default.
                case X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested:
                case X509ChainStatusFlags.Revoked:
                case X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.Revoked:
                case X509ChainStatusFlags.NotTimeNested | X509ChainStatusFlags.Revoked:
                case X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested | X509ChainStatusFlags.Revoked:
                case X509ChainStatusFlags.NotSignatureValid:
                case X509ChainStatusFlags.UntrustedRoot:
                case X509ChainStatusFlags.Cyclic:
                case X509ChainStatusFlags.InvalidExtension:
                case X509ChainStatusFlags.InvalidPolicyConstraints:
                case X509ChainStatusFlags.InvalidBasicConstraints:
                case X509ChainStatusFlags.InvalidNameConstraints:
                case X509ChainStatusFlags.HasNotSupportedNameConstraint:
                case X509ChainStatusFlags.HasNotDefinedNameConstraint:
                case X509ChainStatusFlags.HasNotPermittedNameConstraint:
                case X509ChainStatusFlags.HasExcludedNameConstraint:
                case X509ChainStatusFlags.PartialChain:
                case X509ChainStatusFlags.CtlNotTimeValid:
                case X509ChainStatusFlags.CtlNotSignatureValid:
                case X509ChainStatusFlags.NoIssuanceChainPolicy:
                    default:
                        return false;

            }
        }


        /// <summary>
        /// Decides which chain entries appear in the text reports. Only the exact NoError value is
        /// left out; every other value, listed or not, reaches the true branch, including those
        /// that AcceptableStatus treats as harmless.
        /// </summary>
        public bool IncludeInValidationStatus(X509ChainStatusFlags flag)
        {
            switch (flag)
            {
                case X509ChainStatusFlags.NoError:
                    return false;
                    
                case X509ChainStatusFlags.NotTimeValid:
                case X509ChainStatusFlags.NotTimeNested:                
                case X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested:
                case X509ChainStatusFlags.Revoked:
                case X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.Revoked:
                case X509ChainStatusFlags.NotTimeNested | X509ChainStatusFlags.Revoked:
                case X509ChainStatusFlags.NotTimeValid | X509ChainStatusFlags.NotTimeNested | X509ChainStatusFlags.Revoked:
                case X509ChainStatusFlags.NotSignatureValid:
                case X509ChainStatusFlags.UntrustedRoot:
                case X509ChainStatusFlags.Cyclic:
                case X509ChainStatusFlags.InvalidExtension:
                case X509ChainStatusFlags.InvalidPolicyConstraints:
                case X509ChainStatusFlags.InvalidBasicConstraints:
                case X509ChainStatusFlags.InvalidNameConstraints:
                case X509ChainStatusFlags.HasNotSupportedNameConstraint:
                case X509ChainStatusFlags.HasNotDefinedNameConstraint:
                case X509ChainStatusFlags.HasNotPermittedNameConstraint:
                case X509ChainStatusFlags.HasExcludedNameConstraint:
                case X509ChainStatusFlags.PartialChain:
                case X509ChainStatusFlags.CtlNotTimeValid:
                case X509ChainStatusFlags.CtlNotSignatureValid:
                case X509ChainStatusFlags.NotValidForUsage:
                case X509ChainStatusFlags.RevocationStatusUnknown:
                case X509ChainStatusFlags.OfflineRevocation:
                case X509ChainStatusFlags.NoIssuanceChainPolicy:
                case X509ChainStatusFlags.CtlNotValidForUsage:
                    default:
                        return true;

            }
        }
    }
}

/*
 * Checks CertificateInfo's derived values by building instances straight from property
 * initializers. The tests cover whether a certificate can be used given its chain statuses, the
 * exact text of the validation reports, and the Description format.
 */
using EldeTo;
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Xunit;

namespace Security.Tests
{
    public class CertificateInfoTests
    {
        /// <summary>
        /// Gives a one-element chain status array, which is enough to exercise how each single
        /// status is judged.
        /// </summary>
        static X509ChainStatus[] Status(X509ChainStatusFlags flag, string information)
        {
            return new[] { new X509ChainStatus { Status = flag, StatusInformation = information } };
        }

        [Fact]
        public void CanBeUsed_and_ValidOrHasNoUnacceptableStatus_tolerate_only_the_acceptable_statuses()
        {
            // RevocationStatusUnknown is expected to be tolerated and UntrustedRoot is not; both
            // instances have a private key, so only the status differs.
            var tolerated = new CertificateInfo { HasPrivateKey = true, ChainStatus = Status(X509ChainStatusFlags.RevocationStatusUnknown, "unknown") };
            var untrusted = new CertificateInfo { HasPrivateKey = true, ChainStatus = Status(X509ChainStatusFlags.UntrustedRoot, "untrusted") };

            Assert.True(tolerated.CanBeUsed);
            Assert.True(tolerated.ValidOrHasNoUnacceptableStatus);
            Assert.False(untrusted.CanBeUsed);
            Assert.False(untrusted.ValidOrHasNoUnacceptableStatus);
            Assert.False(new CertificateInfo { HasPrivateKey = true }.ValidOrHasNoUnacceptableStatus);
            Assert.False(new CertificateInfo { Valid = true }.CanBeUsed);
            Assert.True(new CertificateInfo { Valid = true }.ValidOrHasNoUnacceptableStatus);
        }

        [Fact]
        public void ValidationStatus_lists_the_state_and_the_chain_problems_and_OnlyErrors_leaves_out_the_positive_lines()
        {
            var info = new CertificateInfo { HasPrivateKey = true, Thumbprint = "AB12", ChainStatus = Status(X509ChainStatusFlags.RevocationStatusUnknown, "The revocation status is unknown.\r\n") };
            // The expected chain section is a newline, the header, and each status line prefixed
            // with ". ". The status information's trailing "\r\n" comes out as "\n".
            string chain = Environment.NewLine + "Validation Status:" + Environment.NewLine + ". The revocation status is unknown.\n";

            Assert.Equal("Certificate is Valid and has Private Key.\nCertificate has no matching FQDN.\nThumbprint: AB12\n" + chain, info.ValidationStatus);
            Assert.Equal("Certificate's has no matching FQDN.\n" + chain, info.ValidationStatusOnlyErrors);
            Assert.Equal("Certificate has no Private Key and is not Valid.\nCertificate has matching FQDN.\nThumbprint: \n", new CertificateInfo { MatchingFQDN = true }.ValidationStatus);
            // A valid certificate with a private key and a matching FQDN is expected to give an
            // empty error report.
            Assert.Equal("", new CertificateInfo { Valid = true, HasPrivateKey = true, MatchingFQDN = true }.ValidationStatusOnlyErrors);
        }

        [Fact]
        public void Description_shows_the_friendly_name_only_when_there_is_one()
        {
            // The invariant culture fixes the month abbreviation, so the expected "Mar" holds on
            // any machine.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            var info = new CertificateInfo { CommonName = "proxy.example.test", ExpirationDate = new DateTime(2030, 3, 5) };

            // The expected format is year, abbreviated month and unpadded day: 5 March 2030 gives
            // 2030-Mar-5.
            Assert.Equal("'proxy.example.test' (Expires: 2030-Mar-5)", info.Description);
            info.FriendlyName = "Proxy";
            Assert.Equal("'proxy.example.test' (Proxy; Expires: 2030-Mar-5)", info.Description);
        }
    }
}

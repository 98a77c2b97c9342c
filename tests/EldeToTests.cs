/*
 * Exercises CAUtils and CertificateUtils against the CertEnroll and Certificate Services
 * imitations. The CA's config string, type and templates asserted here must match stubca.settings
 * or the file named by STUB_CA_SETTINGS. The certificate tests write to the LocalMachine My and
 * Root stores, so each run leaves newly made certificates there.
 */
using CERTENROLLLib;
using EldeTo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Xunit;

namespace Security.Tests
{
    public class EldeToTests
    {
        /// <summary>
        /// The PFX is read from a data folder beside the test assembly and opened with
        /// ProxyPfxPassword.
        /// </summary>
        internal static readonly string ProxyPfx = Path.Combine(Path.GetDirectoryName(typeof(EldeToTests).Assembly.Location), "data", "proxy.pfx");
        internal const string ProxyPfxPassword = "test-password";
        readonly CertificateUtils utils = new CertificateUtils();

        static CX500DistinguishedName Subject(string commonName)
        {
            var subject = new CX500DistinguishedName();
            // Uses the quoted CryptoAPI form that CX500DistinguishedName.Encode parses.
            subject.Encode($"CN=\"{commonName}\", O=\"Security tests\"");
            return subject;
        }

        [Fact]
        public void CAUtils_reads_the_default_CA_its_type_and_templates()
        {
            string config = CAUtils.GetDefaultCAConfig();

            Assert.Equal(@"localhost\Stub Issuing CA", config);
            Assert.Equal(CAUtils.ENUM_CATYPES.ENUM_ENTERPRISE_ROOTCA, CAUtils.GetCAType(config));
            Assert.Equal(new[] { "WebServer", "Machine" }, CAUtils.GetAvailableTemplates(config));
            // For any other config the CA's Connect throws, and this test expects
            // GetAvailableTemplates to return null rather than pass the exception on.
            Assert.Null(CAUtils.GetAvailableTemplates(@"otherhost\No CA"));
        }

        [Fact]
        public void CreateSelfSignedCertificate_installs_a_self_signed_certificate_in_My_and_Root()
        {
            string thumbprint = utils.CreateSelfSignedCertificate(Subject("self.example.test"), new List<string> { "self.example.test" }, "Self", true);

            var cert = utils.GetCertificateX509(thumbprint);
            Assert.Equal("self.example.test", cert.GetNameInfo(X509NameType.SimpleName, false));
            Assert.True(utils.IsCertificateSelfSigned(thumbprint));
            Assert.True(CertificateUtils.CheckServerIdentity(cert, "self.example.test"));
            var root = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            root.Open(OpenFlags.ReadOnly);
            // Each run creates a new key and serial number and so a new thumbprint, so exactly one
            // Root entry is expected.
            Assert.Single(root.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false));
            root.Close();
        }

        [Fact]
        public void CreateCACertificate_installs_what_the_CA_issues_and_fails_on_a_denied_request()
        {
            string config = CAUtils.GetDefaultCAConfig();

            // WebServer is among the published templates, so the CA issues the certificate and
            // CreateCACertificate returns its thumbprint.
            string thumbprint = utils.CreateCACertificate(config, "WebServer", Subject("ca.example.test"), new List<string> { "ca.example.test" }, "From CA", keyLength: 2048);

            var cert = utils.GetCertificateX509(thumbprint);
            // The issuer's common name is the part of the config after the last backslash:
            // localhost\Stub Issuing CA gives Stub Issuing CA.
            Assert.Equal("Stub Issuing CA", cert.GetNameInfo(X509NameType.SimpleName, true));
            Assert.False(utils.IsCertificateSelfSigned(thumbprint));
            Assert.True(CertificateUtils.CheckServerIdentity(cert, "ca.example.test"));
            // The User template is not published, so the CA denies the request with a "Denied by
            // Policy Module" disposition message. Assert.Throws requires exactly Exception
            // carrying that text, not a subclass.
            var denied = Assert.Throws<Exception>(() => utils.CreateCACertificate(config, "User", Subject("ca.example.test"), new List<string> { "ca.example.test" }, "", keyLength: 2048));
            Assert.Contains("Denied by Policy Module", denied.Message);
        }

        [Fact]
        public void ImportPFX_installs_the_certificate_and_refuses_a_wrong_password()
        {
            string thumbprint = utils.ImportPFX(ProxyPfx, ProxyPfxPassword, false);

            Assert.Equal("proxy.example.test", utils.GetCertificateX509(thumbprint).GetNameInfo(X509NameType.SimpleName, false));
            Assert.True(utils.IsCertificateSelfSigned(thumbprint));
            // ThrowsAny also accepts subclasses of CryptographicException.
            Assert.ThrowsAny<CryptographicException>(() => utils.ImportPFX(ProxyPfx, "wrong", false));
        }

        [Fact]
        public void CheckServerIdentity_matches_dns_wildcard_and_ip_names_past_an_email_name()
        {
            var cert = new X509Certificate2(ProxyPfx, ProxyPfxPassword);
            // The certificate's alternative names start with an e-mail address.
            Func<string, bool> check = host =>
            {
                // The check runs on a task with a ten-second wait, so a hang fails the test
                // instead of blocking the run.
                var task = Task.Run(() => CertificateUtils.CheckServerIdentity(cert, host));
                Assert.True(task.Wait(10000), "CheckServerIdentity hangs for " + host);
                return task.Result;
            };

            // Host names are expected to match regardless of case.
            Assert.True(check("PROXY.example.test"));
            Assert.True(check("www.example.org"));
            Assert.False(check("a.www.example.org"));
            // Both an IPv4 and an IPv6 address are expected to match IP address entries in the
            // alternative names.
            Assert.True(check("127.0.0.1"));
            Assert.True(check("::1"));
            Assert.False(check("admin@example.test"));
            Assert.False(check("other.example.test"));
        }
    }
}

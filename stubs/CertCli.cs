/*
 * Stand-in for the Windows Certificate Services client COM library (CERTCLILib) and for the
 * certification authority behind it, which can't be had here. The CA's config string, type and
 * published templates come from stubca.settings beside this assembly, or from the file that the
 * environment variable STUB_CA_SETTINGS names; the file is read on every call. The CA signs what it
 * issues with its own key (made once a process, with BouncyCastle) and keeps it by request id.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CERTCLILib
{
    /// <summary>
    /// Imitates the Certificate Services client. CCertConfig gives the configured CA string, and
    /// CCertRequest checks each call's config string, submits base64 PKCS#10 requests, and issues
    /// or denies them by the published templates. Every result is kept by request id for
    /// RetrievePending and GetCertificate.
    /// </summary>
    public class CCertConfig
    {
        /// <summary>
        /// Flags is ignored and the one configured string is returned, whereas the real GetConfig
        /// can, for example, show a CA picker for CC_UIPICKCONFIG.
        /// </summary>
        public string GetConfig(int Flags)
        {
            return StubCertificateAuthority.Setting("Config").Single();
        }
    }

    public interface ICertRequest2
    {
        int Submit(int Flags, string strRequest, string strAttributes, string strConfig);
        int RetrievePending(int RequestId, string strConfig);
        int GetLastStatus();
        int GetRequestId();
        string GetDispositionMessage();
        string GetCertificate(int Flags);
        dynamic GetCAProperty(string strConfig, int PropId, int PropIndex, int PropType, int Flags);
    }

    public class CCertRequest : ICertRequest2
    {
        const int CR_DISP_DENIED = 2, CR_DISP_ISSUED = 3, CR_OUT_CHAIN = 0x100;
        const int CR_PROP_CATYPE = 10, CR_PROP_TEMPLATES = 29;

        int requestId, lastStatus;
        string dispositionMessage;
        X509Certificate issued;

        /// <summary>
        /// Flags and strAttributes are ignored, so the template is read only from the request's
        /// template extension. The real CA also accepts a CertificateTemplate attribute in
        /// strAttributes.
        /// </summary>
        public int Submit(int Flags, string strRequest, string strAttributes, string strConfig)
        {
            StubCertificateAuthority.Connect(strConfig);
            var request = new Pkcs10CertificationRequest(Convert.FromBase64String(strRequest));
            var extensions = request.GetRequestedExtensions();
            var templateExtension = extensions?.GetExtension(new DerObjectIdentifier("1.3.6.1.4.1.311.20.2"));
            string template = templateExtension == null ? "" : DerBmpString.GetInstance(templateExtension.GetParsedValue()).GetString();
            var published = StubCertificateAuthority.Setting("Template").Select(t => t.Split(' ')[0]);

            lock (StubCertificateAuthority.Issued)
            {
                requestId = StubCertificateAuthority.Issued.Count + 1;
                StubCertificateAuthority.Issued.Add(null);
                if (!request.Verify() || !published.Contains(template, StringComparer.OrdinalIgnoreCase))
                {
                    lastStatus = unchecked((int)0x80094800);
                    dispositionMessage = $"Denied by Policy Module: the request was for the certificate template '{template}', which this CA does not publish";
                    return CR_DISP_DENIED;
                }
                issued = StubCertificateAuthority.Issue(request.GetCertificationRequestInfo().Subject, request.GetPublicKey(), extensions);
                StubCertificateAuthority.Issued[requestId - 1] = issued;
            }
            lastStatus = 0;
            dispositionMessage = "Issued";
            return CR_DISP_ISSUED;
        }

        public int RetrievePending(int RequestId, string strConfig)
        {
            StubCertificateAuthority.Connect(strConfig);
            lock (StubCertificateAuthority.Issued)
                issued = StubCertificateAuthority.Issued.ElementAtOrDefault(RequestId - 1);
            requestId = RequestId;
            return issued == null ? CR_DISP_DENIED : CR_DISP_ISSUED;
        }

        public int GetLastStatus() { return lastStatus; }

        public int GetRequestId() { return requestId; }

        public string GetDispositionMessage() { return dispositionMessage; }

        /// <summary>Base64; with CR_OUT_CHAIN a PKCS#7 that holds the CA's certificate too.</summary>
        public string GetCertificate(int Flags)
        {
            // Flags other than CR_OUT_CHAIN are ignored, and the result is always bare base64. The
            // real GetCertificate adds PEM header lines for CR_OUT_BASE64HEADER and returns binary
            // for CR_OUT_BINARY.
            if ((Flags & CR_OUT_CHAIN) == 0)
                return Convert.ToBase64String(issued.GetEncoded());
            var generator = new CmsSignedDataGenerator();
            generator.AddCertificates(CollectionUtilities.CreateStore(new[] { issued, StubCertificateAuthority.Certificate.Value.Item2 }));
            return Convert.ToBase64String(generator.Generate(new CmsAbsentContent()).GetEncoded());
        }

        /// <summary>The CA type as an int; the templates as lines of name and OID, one after the other.</summary>
        public dynamic GetCAProperty(string strConfig, int PropId, int PropIndex, int PropType, int Flags)
        {
            StubCertificateAuthority.Connect(strConfig);
            switch (PropId)
            {
                case CR_PROP_CATYPE:
                    return int.Parse(StubCertificateAuthority.Setting("CAType").Single());
                case CR_PROP_TEMPLATES:
                    return string.Concat(StubCertificateAuthority.Setting("Template").Select(t => t.Replace(' ', '\n') + "\n"));
                default:
                    throw new COMException("The parameter is incorrect.", unchecked((int)0x80070057));
            }
        }
    }

    static class StubCertificateAuthority
    {
        internal static readonly List<X509Certificate> Issued = new List<X509Certificate>();

        internal static readonly Lazy<Tuple<AsymmetricCipherKeyPair, X509Certificate>> Certificate = new Lazy<Tuple<AsymmetricCipherKeyPair, X509Certificate>>(() =>
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            var keys = generator.GenerateKeyPair();
            var name = new X509Name("CN=" + Setting("Config").Single().Split('\\').Last());
            var extensions = new Dictionary<DerObjectIdentifier, X509Extension> { [X509Extensions.BasicConstraints] = new X509Extension(true, new DerOctetString(new BasicConstraints(true))) };
            return Tuple.Create(keys, Sign(name, name, keys.Public, new X509Extensions(extensions), 3650, keys.Private));
        });

        internal static X509Certificate Issue(X509Name subject, AsymmetricKeyParameter publicKey, X509Extensions extensions)
        {
            var ca = Certificate.Value;
            return Sign(subject, ca.Item2.SubjectDN, publicKey, extensions, 365, ca.Item1.Private);
        }

        static X509Certificate Sign(X509Name subject, X509Name issuer, AsymmetricKeyParameter publicKey, X509Extensions extensions, int days, AsymmetricKeyParameter signingKey)
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, new SecureRandom()).Add(BigInteger.One));
            generator.SetSubjectDN(subject);
            generator.SetIssuerDN(issuer);
            generator.SetNotBefore(DateTime.UtcNow.AddMinutes(-5));
            generator.SetNotAfter(DateTime.UtcNow.AddDays(days));
            generator.SetPublicKey(publicKey);
            foreach (var oid in extensions?.ExtensionOids ?? Enumerable.Empty<DerObjectIdentifier>())
                generator.AddExtension(oid, extensions.GetExtension(oid).IsCritical, extensions.GetExtension(oid).GetParsedValue());
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signingKey));
        }

        /// <summary>Like the RPC call to a CA that isn't there, a config string other than this CA's fails.</summary>
        internal static void Connect(string config)
        {
            if (!string.Equals(config, Setting("Config").Single(), StringComparison.OrdinalIgnoreCase))
                throw new COMException($"The RPC server is unavailable: {config}", unchecked((int)0x800706BA));
        }

        internal static IEnumerable<string> Setting(string key)
        {
            string path = Environment.GetEnvironmentVariable("STUB_CA_SETTINGS")
                ?? Path.Combine(Path.GetDirectoryName(typeof(StubCertificateAuthority).Assembly.Location), "stubca.settings");
            return File.ReadAllLines(path)
                .Where(l => l.StartsWith(key + "="))
                .Select(l => l.Substring(key.Length + 1).Trim())
                .ToList();
        }
    }
}

/*
 * Stand-in for the Windows CertEnroll COM library (CERTENROLLLib): plain classes with only the members
 * that EldeTo and the wizard call, reached with new. Keys, requests and certificates are made for real
 * with BouncyCastle; InstallResponse puts the certificate into LocalMachine/My.
 */
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace CERTENROLLLib
{
    /// <summary>
    /// Imitates the CertEnroll classes with in-memory BouncyCastle objects. Keys, requests and
    /// self-signed certificates are made for real. CreateRequest remembers each key by its public
    /// key, so that InstallResponse can pair the returned certificate with its key and add both to
    /// LocalMachine/My.
    /// </summary>
    public enum ObjectIdGroupId { XCN_CRYPT_HASH_ALG_OID_GROUP_ID = 1 }
    public enum ObjectIdPublicKeyFlags { XCN_CRYPT_OID_INFO_PUBKEY_ANY = 0 }
    public enum AlgorithmFlags { AlgorithmFlagsNone = 0 }
    public enum AlternativeNameType { XCN_CERT_ALT_NAME_DNS_NAME = 3 }
    public enum X509CertificateEnrollmentContext { ContextMachine = 2 }
    public enum X509PrivateKeyUsageFlags { XCN_NCRYPT_ALLOW_ALL_USAGES = 0xffffff }
    public enum X509KeySpec { XCN_AT_NONE = 0, XCN_AT_KEYEXCHANGE = 1 }
    public enum X509PrivateKeyExportFlags { XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG = 2 }
    public enum EncodingType { XCN_CRYPT_STRING_BASE64 = 1 }
    public enum InstallResponseRestrictionFlags { AllowNone = 0, AllowUntrustedCertificate = 2 }
    public enum PFXExportOptions { PFXExportChainWithRoot = 2 }

    [Flags]
    public enum X509KeyUsageFlags
    {
        XCN_CERT_KEY_AGREEMENT_KEY_USAGE = 0x08,
        XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE = 0x10,
        XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE = 0x20,
        XCN_CERT_NON_REPUDIATION_KEY_USAGE = 0x40,
        XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE = 0x80,
    }

    public class CObjectId
    {
        internal string Value;

        public void InitializeFromValue(string strValue) { Value = strValue; }

        public void InitializeFromAlgorithmName(ObjectIdGroupId GroupId, ObjectIdPublicKeyFlags KeyFlags, AlgorithmFlags AlgFlags, string strAlgorithmName)
        {
            // GroupId and the flags are ignored, and only digest names known to BouncyCastle
            // resolve; the real method searches the group given.
            Value = DigestUtilities.GetObjectIdentifier(strAlgorithmName).Id;
        }
    }

    public class CObjectIds : List<CObjectId> { }

    public class CAlternativeName
    {
        internal GeneralName Name;

        public void InitializeFromString(AlternativeNameType Type, string strValue)
        {
            // Type is ignored and every name is encoded as a DNS name, whereas the real method
            // encodes by the type given.
            Name = new GeneralName(GeneralName.DnsName, strValue);
        }
    }

    public class CAlternativeNames : List<CAlternativeName> { }

    public class CX509Extension
    {
        internal DerObjectIdentifier Oid;
        internal bool Critical;
        internal Asn1Encodable Value;
    }

    public class CX509ExtensionKeyUsage : CX509Extension
    {
        public void InitializeEncode(X509KeyUsageFlags UsageFlags)
        {
            Oid = X509Extensions.KeyUsage;
            Critical = true;
            Value = new KeyUsage((int)UsageFlags);
        }
    }

    public class CX509ExtensionEnhancedKeyUsage : CX509Extension
    {
        public void InitializeEncode(CObjectIds Usages)
        {
            Oid = X509Extensions.ExtendedKeyUsage;
            Value = new ExtendedKeyUsage(Usages.Select(u => new DerObjectIdentifier(u.Value)));
        }
    }

    public class CX509ExtensionAlternativeNames : CX509Extension
    {
        public void InitializeEncode(CAlternativeNames Names)
        {
            Oid = X509Extensions.SubjectAlternativeName;
            Value = new GeneralNames(Names.Select(n => n.Name).ToArray());
        }
    }

    public class CX509Extensions
    {
        internal readonly List<CX509Extension> Items = new List<CX509Extension>();

        public void Add(CX509Extension Extension)
        {
            if (Items.Any(e => e.Oid.Equals(Extension.Oid)))
                throw new COMException($"Extension already present: {Extension.Oid.Id}", unchecked((int)0x80070050));
            Items.Add(Extension);
        }
    }

    public class CX500DistinguishedName
    {
        internal X509Name Name;

        /// <summary>Reads a CryptoAPI style name such as CN="a", O="b", S="c"; S stands for the state.</summary>
        public void Encode(string strName)
        {
            var lookUp = new Dictionary<string, DerObjectIdentifier>(X509Name.DefaultLookup, StringComparer.OrdinalIgnoreCase) { ["s"] = X509Name.ST };
            Name = new X509Name(false, lookUp, strName);
        }
    }

    public class CX509PrivateKey
    {
        internal AsymmetricCipherKeyPair KeyPair;

        public string ProviderName { get; set; }
        public bool MachineContext { get; set; }
        public int Length { get; set; }
        public X509PrivateKeyUsageFlags KeyUsage { get; set; }
        public X509KeySpec KeySpec { get; set; }
        public X509PrivateKeyExportFlags ExportPolicy { get; set; }

        public void Create()
        {
            // Only Length is used. The key stays in memory, so ProviderName, MachineContext,
            // KeySpec, KeyUsage and ExportPolicy have no effect. The real Create makes a persisted
            // key in the named provider.
            var generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(new SecureRandom(), Length));
            KeyPair = generator.GenerateKeyPair();
        }
    }

    /// <summary>A PKCS#10 request; CX509CertificateRequestCertificate derives from it, as in CertEnroll.</summary>
    public class CX509CertificateRequestPkcs10
    {
        internal CX509PrivateKey Key;

        public CX500DistinguishedName Subject { get; set; }
        public CX509Extensions X509Extensions { get; } = new CX509Extensions();

        /// <summary>A template name adds the certificate template name extension, which names it to the CA.</summary>
        public void InitializeFromPrivateKey(X509CertificateEnrollmentContext Context, CX509PrivateKey PrivateKey, string strTemplateName)
        {
            Key = PrivateKey;
            if (!string.IsNullOrEmpty(strTemplateName))
                X509Extensions.Add(new CX509Extension { Oid = new DerObjectIdentifier("1.3.6.1.4.1.311.20.2"), Value = new DerBmpString(strTemplateName) });
        }

        internal Org.BouncyCastle.Asn1.X509.X509Extensions EncodeExtensions()
        {
            return new Org.BouncyCastle.Asn1.X509.X509Extensions(X509Extensions.Items.ToDictionary(e => e.Oid, e => new Org.BouncyCastle.Asn1.X509.X509Extension(e.Critical, new DerOctetString(e.Value))));
        }

        internal virtual byte[] EncodeRequest()
        {
            var attributes = new DerSet(new AttributePkcs(PkcsObjectIdentifiers.Pkcs9AtExtensionRequest, new DerSet(EncodeExtensions())));
            return new Pkcs10CertificationRequest(new Asn1SignatureFactory("SHA256WITHRSA", Key.KeyPair.Private), Subject.Name, Key.KeyPair.Public, attributes).GetEncoded();
        }
    }

    public class CX509CertificateRequestCertificate : CX509CertificateRequestPkcs10
    {
        Org.BouncyCastle.X509.X509Certificate certificate;

        public CX500DistinguishedName Issuer { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        public CObjectId HashAlgorithm { get; set; }

        /// <summary>Signs the certificate with the request's own key, so it is self-signed when the issuer is the subject.</summary>
        public void Encode()
        {
            var generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(new BigInteger(64, new SecureRandom()).Add(BigInteger.One));
            generator.SetSubjectDN(Subject.Name);
            generator.SetIssuerDN(Issuer.Name);
            generator.SetNotBefore(NotBefore);
            generator.SetNotAfter(NotAfter);
            generator.SetPublicKey(Key.KeyPair.Public);
            foreach (var e in X509Extensions.Items)
                generator.AddExtension(e.Oid, e.Critical, e.Value);
            string hash = DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(HashAlgorithm.Value)).Replace("-", "");
            certificate = generator.Generate(new Asn1SignatureFactory(hash + "WITHRSA", Key.KeyPair.Private));
        }

        internal override byte[] EncodeRequest() { return certificate.GetEncoded(); }
    }

    public interface IX509Enrollment2
    {
        string CertificateFriendlyName { get; set; }
        void Initialize(X509CertificateEnrollmentContext Context);
        void InitializeFromRequest(CX509CertificateRequestPkcs10 pRequest);
        string CreateRequest(EncodingType Encoding);
        void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding, string strPassword);
        string CreatePFX(string strPassword, PFXExportOptions ExportOptions, EncodingType Encoding);
    }

    public class CX509Enrollment : IX509Enrollment2
    {
        /// <summary>The machine's outstanding requests (CertEnroll keeps them in the Request store): key and friendly name by public key.</summary>
        static readonly Dictionary<string, Tuple<AsymmetricKeyParameter, string>> pending = new Dictionary<string, Tuple<AsymmetricKeyParameter, string>>();

        CX509CertificateRequestPkcs10 request;
        AsymmetricKeyParameter installedKey;
        List<Org.BouncyCastle.X509.X509Certificate> installedChain;
        string installedFriendlyName;

        public string CertificateFriendlyName { get; set; }

        /// <summary>
        /// Empty here, so the context is ignored; the real Initialize prepares the enrollment for
        /// that context.
        /// </summary>
        public void Initialize(X509CertificateEnrollmentContext Context) { }

        public void InitializeFromRequest(CX509CertificateRequestPkcs10 pRequest) { request = pRequest; }

        public string CreateRequest(EncodingType Encoding)
        {
            lock (pending)
                pending[KeyId(request.Key.KeyPair.Public)] = Tuple.Create(request.Key.KeyPair.Private, CertificateFriendlyName);
            return Convert.ToBase64String(request.EncodeRequest());
        }

        /// <summary>Takes a certificate or a PKCS#7 chain; the certificate must answer an outstanding request.</summary>
        public void InstallResponse(InstallResponseRestrictionFlags Restrictions, string strResponse, EncodingType Encoding, string strPassword)
        {
            // Restrictions, Encoding and strPassword are ignored, so an untrusted chain is
            // installed even with AllowNone. The real InstallResponse rejects an untrusted chain
            // unless AllowUntrustedCertificate is set.
            var certificates = new X509CertificateParser().ReadCertificates(Convert.FromBase64String(strResponse)).ToList();
            Tuple<AsymmetricKeyParameter, string> outstanding = null;
            var leaf = certificates.FirstOrDefault(c => { lock (pending) return pending.TryGetValue(KeyId(c.GetPublicKey()), out outstanding); });
            if (leaf == null)
                throw new COMException("Cannot find the original certificate request.", unchecked((int)0x80092004));

            installedKey = outstanding.Item1;
            installedFriendlyName = outstanding.Item2;
            installedChain = new[] { leaf }.Concat(certificates.Where(c => c != leaf)).ToList();
            lock (pending)
                pending.Remove(KeyId(leaf.GetPublicKey()));

            var installed = new X509Certificate2(Pfx(""), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try { store.Add(installed); }
            finally { store.Close(); }
        }

        public string CreatePFX(string strPassword, PFXExportOptions ExportOptions, EncodingType Encoding)
        {
            return Convert.ToBase64String(Pfx(strPassword ?? ""));
        }

        /// <summary>The installed certificate, its chain and key as PKCS#12 encrypted the old way (3DES, SHA-1 MAC), which Mono reads.</summary>
        byte[] Pfx(string password)
        {
            var store = new Pkcs12StoreBuilder()
                .SetKeyAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc)
                .Build();
            string alias = string.IsNullOrEmpty(installedFriendlyName) ? installedChain[0].SerialNumber.ToString(16) : installedFriendlyName;
            store.SetKeyEntry(alias, new AsymmetricKeyEntry(installedKey), installedChain.Select(c => new X509CertificateEntry(c)).ToArray());
            var stream = new MemoryStream();
            store.Save(stream, password.ToCharArray(), new SecureRandom());
            return stream.ToArray();
        }

        static string KeyId(AsymmetricKeyParameter publicKey)
        {
            return Convert.ToBase64String(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(publicKey).GetEncoded());
        }
    }
}

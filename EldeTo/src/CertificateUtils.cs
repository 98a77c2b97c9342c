/*
 * Manages certificates in the local machine's personal (My) store: it lists and describes them,
 * creates self-signed or CA-issued certificates, imports PFX files, grants accounts access to
 * private keys, and checks whether a certificate's subject alternative names cover a host name.
 * Most public methods open the LocalMachine/My store, find a certificate by thumbprint and close
 * the store in a finally block. Creation and import return the new thumbprint, so callers can pass
 * it on to the lookup, trust and access-right methods. Descriptions are built by
 * CreateCertificateInfo, which copies the native encoding, builds a chain and runs the host-name
 * match. That match parses the subjectAltName extension with AsnReader and applies wildcard rules
 * in Match.
 */
using CERTENROLLLib;
using CERTCLILib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Formats.Asn1;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using static EldeTo.X509Certificates.X509Certificate2ExtensionMethods;
using static EldeTo.X509Certificates.X509CertificateExtensionMethods;
using X509KeyUsageFlags = CERTENROLLLib.X509KeyUsageFlags;

namespace EldeTo
{
    public class CertificateUtils
    {
        /// <summary>
        /// Numeric flags and disposition codes for the certificate services request interface;
        /// CR_IN_BASE64 goes to Submit, CR_DISP_ISSUED and CR_DISP_UNDER_SUBMISSION are compared
        /// with its result, and CR_OUT_BASE64 | CR_OUT_CHAIN selects the output format of
        /// GetCertificate.
        /// </summary>
        const int CC_DEFAULTCONFIG = 0;
        const int CC_UIPICKCONFIG = 1;
        const int CR_IN_BASE64 = 1;
        const int CR_IN_FORMATANY = 0;
        const int CR_IN_PKCS10 = 256;
        const int CR_DISP_ISSUED = 3;
        const int CR_DISP_UNDER_SUBMISSION = 5;
        const int CR_OUT_BASE64 = 0x1, CR_OUT_CHAIN = 0x100;

        /// <summary>
        /// Provider names handed to CX509PrivateKey.ProviderName by
        /// CreatePrivateKeyForSSLCertificate, one for each ProviderType value.
        /// </summary>
        const string PROV_RSA = "Microsoft Enhanced RSA and AES Cryptographic Provider";
        const string PROV_CNG = "Microsoft Software Key Storage Provider";

        /// <summary>
        /// Chooses between the legacy CryptoAPI provider and the CNG key storage provider when a
        /// key is generated.
        /// </summary>
        public enum ProviderType { RSA, CNG };
        /// <summary>
        /// Managed mirror of the native CERT_CONTEXT structure, read from X509Certificate2.Handle
        /// by ExportCertificate; with sequential layout the field order and types must stay as they
        /// are, or the reads land on the wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        public struct CERT_CONTEXT
        {
            public UInt32 dwCertEncodingType;
            /// <summary>
            /// Points to cbCertEncoded bytes of encoded certificate data owned by the native
            /// context, valid only while the certificate object is alive.
            /// </summary>
            public IntPtr pbCertEncoded;
            public UInt32 cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }


        /// <summary>
        /// Describes every certificate in LocalMachine/My and orders the list so that those
        /// matching FQDN come first; a null FQDN leaves every entry unmatched.
        /// </summary>
        public List<CertificateInfo> FindMatchingCertificates(string FQDN)
        {
            List<CertificateInfo> ret = new List<CertificateInfo>();
            
            X509Store stor = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            stor.Open(OpenFlags.ReadOnly);
            try
            {
                // Certificates are read while the store is open; the X509Certificate2 objects stay
                // usable after Close because CreateCertificateInfo keeps them in the result.
                foreach (X509Certificate2 x509 in stor.Certificates)
                {
                    CertificateInfo ci = CreateCertificateInfo(x509, FQDN);
                    ret.Add(ci);
                }
            }
            finally
            {
                stor.Close();
            }

            // Comparing y to x sorts the booleans in descending order, so true (matching) entries
            // come before false ones; List.Sort is not stable, so the store order among equal
            // entries is not kept.
            ret.Sort((x,y) => y.MatchingFQDN.CompareTo(x.MatchingFQDN));
            return ret;
        }


        /// <summary>
        /// Returns the first certificate in LocalMachine/My whose thumbprint equals the argument,
        /// or null when none does.
        /// </summary>
        public X509Certificate2 GetCertificateX509(string thumbprint)
        {
            X509Store stor = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                stor.Open(OpenFlags.ReadOnly);

                // validOnly is false, so expired or untrusted certificates are found too.
                return stor.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault();
            }
            finally
            {
                stor.Close();
            }
        }


        /// <summary>
        /// Same lookup as GetCertificateX509, but the result is wrapped in a CertificateInfo
        /// matched against FQDN; a missing thumbprint yields null instead of an exception.
        /// </summary>
        public CertificateInfo GetCertificateInfo(string thumbprint, string FQDN)
        {
            X509Certificate2 cert = null;

            X509Store stor = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                stor.Open(OpenFlags.ReadOnly);

                cert = stor.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault();
                if (cert == null)
                    return null;

                return CreateCertificateInfo(cert, FQDN);
            }
            finally
            {
                stor.Close();
            }
        }

        /// <summary>
        /// Returns false both for a missing certificate and for one whose issuer differs from its
        /// subject.
        /// </summary>
        public bool IsCertificateSelfSigned(string thumbprint)
        {
            X509Certificate2 cert = null;

            X509Store stor = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                stor.Open(OpenFlags.ReadOnly);

                cert = stor.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault();
                if (cert == null)
                    return false;

                // Only the DER-encoded subject and issuer names are compared byte by byte; the
                // signature is not checked, so any certificate whose issuer name equals its
                // subject counts as self-signed.
                return cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData);
            }
            finally
            {
                stor.Close();
            }
        }

        /// <summary>
        /// Generates a machine key, builds a self-signed certificate with DNS subject alternative
        /// names, installs it with its key in LocalMachine/My, optionally copies it to
        /// LocalMachine/Root, and returns its thumbprint; a null altNames list throws in the
        /// foreach.
        /// </summary>
        public string CreateSelfSignedCertificate(CX500DistinguishedName subject,
            List<string> altNames,
            string friendlyName, 
            bool useItAsTrustedRoot,
            ProviderType providerType = ProviderType.CNG,
            int keyLength = 2048,
            int daysToExpiration = 365)
        {
            CX509PrivateKey key = CreatePrivateKeyForSSLCertificate(providerType, keyLength);

            CObjectId hashObjectId = new CObjectId();
            // SHA256 is resolved to its hash-algorithm object identifier, later set as the
            // signature hash.
            hashObjectId.InitializeFromAlgorithmName(ObjectIdGroupId.XCN_CRYPT_HASH_ALG_OID_GROUP_ID,
                                                     ObjectIdPublicKeyFlags.XCN_CRYPT_OID_INFO_PUBKEY_ANY,
                                                     AlgorithmFlags.AlgorithmFlagsNone,
                                                    "SHA256");
            
            CX509ExtensionKeyUsage        keyUsage = new CX509ExtensionKeyUsage();
            // The key may be used for digital signatures, key encipherment and key agreement.
            keyUsage.InitializeEncode(X509KeyUsageFlags.XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_KEY_AGREEMENT_KEY_USAGE);

            CObjectId                 objectId1 = new CObjectId();
            // The enhanced key usage lists the standard TLS server-authentication and
            // client-authentication purposes.
            objectId1.InitializeFromValue("1.3.6.1.5.5.7.3.1");
            CObjectId                 objectId2 = new CObjectId();
            objectId2.InitializeFromValue("1.3.6.1.5.5.7.3.2");
            CObjectIds                 objectIds = new CObjectIds();
            objectIds.Add(objectId1);
            objectIds.Add(objectId2);
            CX509ExtensionEnhancedKeyUsage      enhancedKeyUsage = new CX509ExtensionEnhancedKeyUsage();
            enhancedKeyUsage.InitializeEncode(objectIds);

            CX509ExtensionAlternativeNames altName = new CX509ExtensionAlternativeNames();
            CAlternativeNames               tmpNames = new CAlternativeNames();
                
            // Every entry is encoded as a DNS name; IP addresses passed here are not encoded as
            // iPAddress entries.
            foreach(string s in altNames)
            {
                CAlternativeName tmpAlt = new CAlternativeName();
                tmpAlt.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, s);

                tmpNames.Add(tmpAlt);
            }
            altName.InitializeEncode(tmpNames);

            // create a new certificate request and initialize it from the private key in the machine context
            CX509CertificateRequestCertificate cert = new CX509CertificateRequestCertificate();
            // The empty template string builds the request from the key alone, without an
            // enrollment template.
            cert.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, key, "");

            cert.Subject = subject;
            cert.Issuer = subject; // the issuer and the subject are the same
            cert.NotBefore = DateTime.Now.ToUniversalTime(); // this cert is valid from today
            // Validity runs from now in UTC for daysToExpiration days; the default 365 gives a
            // NotAfter one year after NotBefore.
            cert.NotAfter = cert.NotBefore + TimeSpan.FromDays(daysToExpiration);

            cert.X509Extensions.Add((CX509Extension)keyUsage);
            cert.X509Extensions.Add((CX509Extension)enhancedKeyUsage);
            cert.X509Extensions.Add((CX509Extension)altName);
            
            cert.HashAlgorithm = hashObjectId; 
            // Encode signs the certificate with the private key and must run after all fields and
            // extensions are set.
            cert.Encode();

            // enrollment object is created and initialized with the CertRequest, and then installed in the local machine certificate store
            IX509Enrollment2 certEnroll = (IX509Enrollment2) new CX509Enrollment();
            certEnroll.InitializeFromRequest(cert);
            certEnroll.CertificateFriendlyName = friendlyName;
            string encodedCertificate = certEnroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            // AllowUntrustedCertificate is needed because the self-signed certificate does not
            // chain to a trusted root when it is installed.
            certEnroll.InstallResponse(
                InstallResponseRestrictionFlags.AllowUntrustedCertificate,
                encodedCertificate,
                EncodingType.XCN_CRYPT_STRING_BASE64,
                "");

            // export key and create .pfx from BASE64 data
            X509Certificate2 pfx = new X509Certificate2(Convert.FromBase64String(certEnroll.CreatePFX("", PFXExportOptions.PFXExportChainWithRoot, EncodingType.XCN_CRYPT_STRING_BASE64)),
                                                        "",
                                                        X509KeyStorageFlags.DefaultKeySet);
            // PlaceCertificateInTrustedRootStore looks the certificate up in LocalMachine/My, so
            // it only works after InstallResponse has put it there.
            if (useItAsTrustedRoot)
                PlaceCertificateInTrustedRootStore(pfx.Thumbprint);

            return pfx.Thumbprint;
        }

        /// <summary>
        /// Requests a certificate from the certification authority named by CAConfig using template
        /// CATemplate, installs the issued certificate with its chain in LocalMachine/My and
        /// returns its thumbprint; a pending or refused request throws instead.
        /// </summary>
        public string CreateCACertificate(string CAConfig,
                                          string CATemplate,
                                          CX500DistinguishedName subject, 
                                          List<string> altNames,
                                          string friendlyName,
                                          ProviderType providerType = ProviderType.CNG,
                                          int keyLength = 4096, 
                                          int daysToExpiration = 365)
        {
            CX509PrivateKey key = CreatePrivateKeyForSSLCertificate(providerType, keyLength);

            CX509CertificateRequestPkcs10 pkcs10 = new CX509CertificateRequestPkcs10();
            // Initializing from the template can already add extensions to the request, which is
            // why each extension below is added inside its own try.
            pkcs10.InitializeFromPrivateKey(X509CertificateEnrollmentContext.ContextMachine, key, CATemplate);

            try
            {
                CX509ExtensionKeyUsage keyUsage = new CX509ExtensionKeyUsage();
                keyUsage.InitializeEncode(X509KeyUsageFlags.XCN_CERT_DIGITAL_SIGNATURE_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_NON_REPUDIATION_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_KEY_ENCIPHERMENT_KEY_USAGE | X509KeyUsageFlags.XCN_CERT_DATA_ENCIPHERMENT_KEY_USAGE);

                pkcs10.X509Extensions.Add((CX509Extension)keyUsage);
            }
            catch (COMException ex)
            {
                // This HResult is swallowed so the template's own extension stays and the step is
                // skipped; any other COM failure is rethrown.
                if (ex.HResult != -2147024816) //Extension already present: szOID_KEY_USAGE
                    throw;
            }

            try
            {
                CObjectId objectId = new CObjectId();
                CObjectIds objectIds = new CObjectIds();
                CX509ExtensionEnhancedKeyUsage enhancedKeyUsage = new CX509ExtensionEnhancedKeyUsage();

                objectId.InitializeFromValue("1.3.6.1.5.5.7.3.1"); // Server auth
                objectIds.Add(objectId);
                enhancedKeyUsage.InitializeEncode(objectIds);

                pkcs10.X509Extensions.Add((CX509Extension)enhancedKeyUsage);
            }
            catch (COMException ex)
            {
                if (ex.HResult != -2147024816) //Extension already present: szOID_ENHANCED_KEY_USAGE
                    throw;
            }

            try
            {
                CX509ExtensionAlternativeNames altName = new CX509ExtensionAlternativeNames();
                CAlternativeNames tmpNames = new CAlternativeNames();

                foreach (string s in altNames)
                {
                    CAlternativeName tmpAlt = new CAlternativeName();
                    tmpAlt.InitializeFromString(AlternativeNameType.XCN_CERT_ALT_NAME_DNS_NAME, s);

                    tmpNames.Add(tmpAlt);
                }
                altName.InitializeEncode(tmpNames);

                pkcs10.X509Extensions.Add((CX509Extension)altName);
            }
            catch (COMException ex)
            {
                if (ex.HResult != -2147024816) //Extension already present: szOID_SUBJECT_ALT_NAME2
                    throw;
            }

            pkcs10.Subject = subject;


            IX509Enrollment2 enroll = (IX509Enrollment2)new CX509Enrollment();
            enroll.InitializeFromRequest(pkcs10);
            enroll.CertificateFriendlyName = friendlyName;

            string csr = enroll.CreateRequest(EncodingType.XCN_CRYPT_STRING_BASE64);
            
            ICertRequest2 certRequest = (ICertRequest2)new CCertRequest();
            // The request is submitted as base64 with no extra attributes; the returned
            // disposition decides between success, pending and failure.
            int disposition = certRequest.Submit(CR_IN_BASE64, csr, string.Empty, CAConfig);
            // A pending request throws even though it may be issued later, so callers never get a
            // thumbprint for it from this call.
            if (disposition != CR_DISP_ISSUED)
            {
                if (disposition == CR_DISP_UNDER_SUBMISSION)
                    throw new Exception("Certificate request is pending admin's approval.");

                throw new Exception($"The submission failed: {certRequest.GetDispositionMessage()}, Last status: {certRequest.GetLastStatus()}");
            }

            // Get the certificate by request id
            int requestId = certRequest.GetRequestId();
            ICertRequest2 pendingRequest = (ICertRequest2)new CCertRequest();
            pendingRequest.RetrievePending(requestId, CAConfig);

            // CR_OUT_CHAIN returns the certificate together with its chain as base64 data for
            // InstallResponse.
            string base64Enc = pendingRequest.GetCertificate(CR_OUT_BASE64 | CR_OUT_CHAIN);

            // Now install the certificate in the local machine store
            IX509Enrollment2 enr2 = (IX509Enrollment2)new CX509Enrollment();
            enr2.Initialize(X509CertificateEnrollmentContext.ContextMachine);
            // AllowNone means installation needs the returned chain to be trusted on this machine;
            // the response is matched to the pending request and key created by CreateRequest.
            enr2.InstallResponse(InstallResponseRestrictionFlags.AllowNone, base64Enc, EncodingType.XCN_CRYPT_STRING_BASE64, null);


            // export key and create .pfx from BASE64 data
            X509Certificate2 pfx = new X509Certificate2(Convert.FromBase64String(enr2.CreatePFX("", PFXExportOptions.PFXExportChainWithRoot, EncodingType.XCN_CRYPT_STRING_BASE64)),
                                                        "",
                                                        X509KeyStorageFlags.DefaultKeySet);
            
            return pfx.Thumbprint;
        }

        /// <summary>
        /// Loads a PFX, adds it to LocalMachine/My with its private key, and copies it to the
        /// trusted root store only when asked and when its issuer name equals its subject name.
        /// </summary>
        public string ImportPFX(string pfxPath, string pwd, bool useItAsTrustedRoot)
        {
            // Create certificate object from a .pfx file
            X509Certificate2 newCert = new X509Certificate2(pfxPath, pwd, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
            
            X509Store stor = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                stor.Open(OpenFlags.ReadWrite);

                stor.Add(newCert);
            }
            finally
            {
                stor.Close();
            }


            // IsCertificateSelfSigned reads the certificate back from LocalMachine/My, so the Add
            // above must come first.
            if (useItAsTrustedRoot && IsCertificateSelfSigned(newCert.Thumbprint))
                PlaceCertificateInTrustedRootStore(newCert.Thumbprint);

            return newCert.Thumbprint;
        }

        /// <summary>
        /// Grants LocalSystem and the built-in Administrators group full control of the
        /// certificate's private key, despite the Read in the name; each call goes through
        /// SetPrivateKeyAccessRightForTheSid and adds a rule.
        /// </summary>
        public void SetPrivateKeyAccessRightReadForTheIIS(string thumbprint)
        {
            // Accessing Machine Keys 
            // https://docs.microsoft.com/en-us/dotnet/framework/security/accessing-machine-keys
            // Where Are Keys and Certificates Stored? 
            // https://social.msdn.microsoft.com/Forums/en-US/3ba087a4-eebb-4b7c-ad1d-c74cb64bec17/where-are-keys-and-certificates-stored
            SecurityIdentifier localSystemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            SetPrivateKeyAccessRightForTheSid(thumbprint, localSystemSID, CryptoKeyRights.FullControl);

            SecurityIdentifier localAdminsSID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            SetPrivateKeyAccessRightForTheSid(thumbprint, localAdminsSID, CryptoKeyRights.FullControl);
        }

        /// <summary>
        /// Resolves an account name to a SID and gives it GenericRead on the private key of the
        /// certificate with the given thumbprint.
        /// </summary>
        public void SetPrivateKeyAccessRightReadForTheUser(string thumbprint, string user)
        {
            NTAccount account = null;
            // Names starting with ".\" are resolved against the local machine account.
            if (user.StartsWith(@".\"))
                account = new NTAccount(Environment.MachineName, user.Substring(2)); // Security Identification (SID)
            else
                account = new NTAccount(user); // Security Identification (SID)

            // Translate throws when the name cannot be mapped to a SID, so an unknown account
            // stops before any key is touched.
            SecurityIdentifier sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));

            // Acquire read access to the keyfile.
            // We store the private key in the machine key folder, not user profile folder.
            // http://stackoverflow.com/questions/4611989/granting-windows-user-access-to-private-key-file-for-an-x509certificate2-rsa-ke
            // https://msdn.microsoft.com/en-us/library/ms172831(v=vs.100).aspx
            SetPrivateKeyAccessRightForTheSid(thumbprint, sid, CryptoKeyRights.GenericRead);
        }

        /// <summary>
        /// Adds an Allow rule for sid with cryptoKeyRights to the private key's access list, using
        /// the CNG security descriptor property or the legacy CSP key container; throws when the
        /// thumbprint is not in LocalMachine/My.
        /// </summary>
        public void SetPrivateKeyAccessRightForTheSid(string thumbprint, SecurityIdentifier sid, CryptoKeyRights cryptoKeyRights)
        {
            X509Certificate2 cert = null;

            X509Store stor = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                stor.Open(OpenFlags.ReadWrite);

                cert = stor.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault();
                if (cert == null)
                    throw new Exception($"Couldn't certificate {thumbprint} in the LocalMachine/My for setting security rights.");
                
                // CNG keys are updated through the native key property; other keys take the
                // RSACryptoServiceProvider path, and keys of any other type are left unchanged
                // without an error.
                if (cert.HasCngKey())
                {
                    using (var cngKey = cert.GetCngPrivateKey())
                    using (var h = cngKey.Handle)
                    {
                        // Only the DACL part of the key's security descriptor is requested, and
                        // only the DACL is written back below.
                        var securityDescriptor = NativeCryptUtils.NCryptGetProperty(h, "Security Descr", NativeCryptUtils.NCryptGetPropertyFlags.DACL_SECURITY_INFORMATION);

                        var sd = new RawSecurityDescriptor(securityDescriptor, 0);

                        // The raw ACL is wrapped as a container, non-directory ACL so AddAccess
                        // can merge the new entry with an existing one for the same SID.
                        var dacl = new DiscretionaryAcl(true, false, sd.DiscretionaryAcl);

                        dacl.AddAccess(
                            AccessControlType.Allow,
                            sid,
                            (int)cryptoKeyRights,
                            InheritanceFlags.None,
                            PropagationFlags.None);

                        var daclBytes = new byte[dacl.BinaryLength];
                        dacl.GetBinaryForm(daclBytes, 0);
                        sd.DiscretionaryAcl = new RawAcl(daclBytes, 0);
                        // Marking the DACL protected stops inherited entries from being applied to
                        // the key on top of the explicit list.
                        sd.SetFlags(sd.ControlFlags | ControlFlags.DiscretionaryAclProtected);

                        var sdBytes = new byte[sd.BinaryLength];
                        sd.GetBinaryForm(sdBytes, 0);
                        NativeCryptUtils.NCryptSetProperty(h, "Security Descr", sdBytes, NativeCryptUtils.NCryptSetPropertyFlags.DACL_SECURITY_INFORMATION);
                    }
                }
                else
                {
                    // A certificate without a private key, or with a key that is not an
                    // RSACryptoServiceProvider, yields null here and nothing is changed.
                    var privateKey = cert.PrivateKey as RSACryptoServiceProvider;
                    if (privateKey != null)
                    {                                        
                        // The parameters name the existing machine key container; UseExistingKey
                        // makes the constructor open it instead of creating a new key.
                        var cspParams = new CspParameters(
                            privateKey.CspKeyContainerInfo.ProviderType,
                            privateKey.CspKeyContainerInfo.ProviderName,
                            privateKey.CspKeyContainerInfo.KeyContainerName)
                        {
                            Flags = CspProviderFlags.UseMachineKeyStore | CspProviderFlags.UseExistingKey,
                            CryptoKeySecurity = privateKey.CspKeyContainerInfo.CryptoKeySecurity
                        };


                        cspParams.CryptoKeySecurity.AddAccessRule(new CryptoKeyAccessRule(sid, cryptoKeyRights, AccessControlType.Allow));
                        // The rule set is protected from inheritance, and the true second argument
                        // keeps the inherited rules as explicit entries.
                        cspParams.CryptoKeySecurity.SetAccessRuleProtection(true, true);

                        // Constructing the provider with CryptoKeySecurity set writes the changed
                        // access rules to the key container; the object is released at once.
                        using (new RSACryptoServiceProvider(cspParams)) { } // Updates the KeyContainerPermissionAccessEntry
                    }
                }
            }
            finally
            {
                stor.Close();
            }
        }


        /// <summary>
        /// Copies names, dates, thumbprint and the native encoding of cert into a CertificateInfo,
        /// then adds chain validity and, when FQDN is not null, whether the subject alternative
        /// names cover FQDN.
        /// </summary>
        CertificateInfo CreateCertificateInfo(X509Certificate2 cert, string FQDN)
        {
            CertificateInfo ci = new CertificateInfo();
            
            ci.x509cert = cert;
            ci.HasPrivateKey = cert.HasPrivateKey;
            ci.Thumbprint = cert.Thumbprint;
            ci.CommonName = cert.GetNameInfo(X509NameType.SimpleName, false);
            ci.FriendlyName = cert.FriendlyName;
            ci.Subject = cert.Subject;
            // The true argument reads the simple name from the issuer instead of the subject.
            ci.Issuer = cert.GetNameInfo(X509NameType.SimpleName, true);
            ci.NotBefore = cert.NotBefore;
            ci.ExpirationDate = cert.NotAfter;

            var handle = cert.Handle;

            // Item1 is a copy of the encoded certificate bytes and Item2 the native encoding type.
            var exportedProperties = ExportCertificate(handle);

            ci.RawData = exportedProperties.Item1;
            ci.EncodingType = exportedProperties.Item2;

            // Validate the certificate against the machine context chain.
            X509ChainStatus[] chainStatus;
            // Chain building may go online for revocation and can take up to the five-second
            // timeout set in ValidateCertificate.
            ci.Valid = ValidateCertificate(cert, true, out chainStatus);
            ci.ChainStatus = chainStatus;

            // Check subject alternative names
            if (FQDN != null)
                ci.MatchingFQDN = MatchingFQDN(cert, FQDN);
            else
                ci.MatchingFQDN = false;

            return ci;
        }

        /// <summary>
        /// Builds a chain for cert and returns whether it succeeded, handing out a copy of the
        /// chain status entries; useMachineContext selects the machine's stores instead of the
        /// user's.
        /// </summary>
        bool ValidateCertificate(X509Certificate2 cert, bool useMachineContext, out X509ChainStatus[] status)
        {
            X509Chain chain = new X509Chain(useMachineContext);
            // Revocation is checked online only for the end certificate, not for the intermediates
            // or the root.
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
            chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
            // Each URL retrieval for revocation data is given five seconds.
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 5);

            bool result = chain.Build(cert);
            if (chain.ChainStatus != null)
                status = (X509ChainStatus[])chain.ChainStatus.Clone();
            else
                status = null;

            chain.Reset();

            return result;
        }


        /// <summary>
        /// Generates a new machine-wide key of keyLength bits in the provider chosen by
        /// providerType; any other enum value throws ArgumentException.
        /// </summary>
        private CX509PrivateKey CreatePrivateKeyForSSLCertificate(ProviderType providerType, int keyLength)
        {
            string providerName = "";
            switch (providerType)
            {
                case ProviderType.RSA:
                    providerName = PROV_RSA;
                    break;
                case ProviderType.CNG:
                    providerName = PROV_CNG;
                    break;
                default:
                    throw new ArgumentException($"Invalid provider type: {providerType}");
            }

            // create new key with the requested provider and length
            CX509PrivateKey key = new CX509PrivateKey();
            key.ProviderName = providerName;
            key.MachineContext = true;   // here we want to create a machine key, not user key
            key.Length = keyLength;      // defines the size of the key

            // All key usages are allowed, so the same key can serve the signature and encipherment
            // usages set on the certificates.
            key.KeyUsage = X509PrivateKeyUsageFlags.XCN_NCRYPT_ALLOW_ALL_USAGES;
            // CNG keys take no key spec; the legacy provider uses the key-exchange slot.
            key.KeySpec = providerType == ProviderType.CNG ? X509KeySpec.XCN_AT_NONE : X509KeySpec.XCN_AT_KEYEXCHANGE; // AT_KEYEXCHANGE allows encryption and decryption of session keys and AT_SIGNATURE
            // Plaintext export is allowed; the later CreatePFX calls export the private key into a
            // PFX.
            key.ExportPolicy = X509PrivateKeyExportFlags.XCN_NCRYPT_ALLOW_PLAINTEXT_EXPORT_FLAG;

            // Create generates and persists the key; the returned object is then passed to the
            // request builders.
            key.Create();

            return key;
        }

        /// <summary>
        /// Copies the certificate with the given thumbprint from LocalMachine/My into
        /// LocalMachine/Root, making it a trusted root for the machine; throws when the thumbprint
        /// is not in My.
        /// </summary>
        private void PlaceCertificateInTrustedRootStore(string thumbprint)
        {
            X509Certificate2 cert = null;

            X509Store stor = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                stor.Open(OpenFlags.ReadOnly);

                cert = stor.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Cast<X509Certificate2>().FirstOrDefault();
                if (cert == null)
                    throw new Exception($"Couldn't find newly created certificate in a LocalMachine/My for copying it over to LocalMachine/Root");
            }
            finally
            {
                stor.Close();
            }

            X509Store rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            try
            {
                rootStore.Open(OpenFlags.ReadWrite);

                // The certificate object read while My was open is still valid after that store is
                // closed.
                rootStore.Add(cert);
            }
            finally
            {
                rootStore.Close();
            }
        }

        /// <summary>
        /// Adds cert to the store named by storeName at storeLocation, opening it for writing and
        /// closing it even on failure.
        /// </summary>
        void PlaceInStore(X509Certificate2 cert, StoreName storeName, StoreLocation storeLocation)
        {
            X509Store store = new X509Store(storeName, storeLocation);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
            finally
            {
                store.Close();
            }
        }

        /// <summary>
        /// Delegates to CheckServerIdentity, so only subject alternative names are consulted, never
        /// the subject common name.
        /// </summary>
        bool MatchingFQDN(X509Certificate2 cert, string FQDN)
        {
            return CheckServerIdentity(cert, FQDN);
        }

        /// <summary>
        /// Reads the native CERT_CONTEXT behind certHandle and copies its encoded bytes into a
        /// managed array; the handle must belong to a live certificate.
        /// </summary>
        static Tuple<byte[], uint> ExportCertificate(IntPtr certHandle)
        {
            CERT_CONTEXT ctx = (CERT_CONTEXT)Marshal.PtrToStructure(certHandle, typeof(CERT_CONTEXT));
            var raw = new byte[ctx.cbCertEncoded];
            Marshal.Copy(ctx.pbCertEncoded, raw, 0, raw.Length);
            return Tuple.Create(raw, ctx.dwCertEncodingType);
        }

        /// <summary>
        /// Returns true when a DNS name in the subjectAltName extension matches FQDN by the
        /// wildcard rules of Match, or when an IP address entry equals FQDN as text; a certificate
        /// without that extension never matches.
        /// </summary>
        public static bool CheckServerIdentity(X509Certificate2 cert, string FQDN)
        {
            X509Extension ext = cert.Extensions["2.5.29.17"];
            if (ext != null)
            {
                var dnsNames = new List<string>();
                var ipAddresses = new List<string>();
                ParseASNFmtData(ext.RawData, dnsNames, ipAddresses);

                foreach (string e in dnsNames)
                {                    
                    if (Match(FQDN, e))
                        return true;
                }

                foreach (string e in ipAddresses)
                {
                    // IP entries are compared as text, so FQDN must be written as
                    // IPAddress.ToString would write it, for example 10.0.0.1.
                    if (string.Equals(e, FQDN, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the DER SEQUENCE of GeneralName entries in rawData and appends DNS names and IP
        /// addresses to the two lists; malformed data makes AsnReader throw.
        /// </summary>
        static void ParseASNFmtData(byte[] rawData, List<string> dnsNames, List<string> ipAddresses)
        {
            AsnReader reader = new AsnReader(rawData, AsnEncodingRules.DER);
            AsnReader sequenceReader = reader.ReadSequence();

            while (sequenceReader.HasData)
            {
                Asn1Tag t = sequenceReader.PeekTag();

                // Only the context-specific tag numbers are examined. Tag 2 is dNSName and tag 7
                // is iPAddress in GeneralName. Other name kinds are skipped.
                switch (t.TagValue)
                {
                    case 2: // DNS Name
                        {
                            // The value is read as an IA5String under the entry's own tag t.
                            dnsNames.Add(sequenceReader.ReadCharacterString(UniversalTagNumber.IA5String, t));
                            break;
                        }
                    case 7: // IP Address
                        {
                            var ip = sequenceReader.ReadOctetString(t);
                            // Only 4-byte and 16-byte values are turned into addresses; an entry
                            // of any other length is consumed and dropped.
                            if (ip.Length == 4) // IPv4
                                ipAddresses.Add(new System.Net.IPAddress(ip).ToString());
                            else if (ip.Length == 16) // IPv6
                                ipAddresses.Add(new System.Net.IPAddress(ip).ToString());
                            break;
                        }
                    default:
                        // Other entries are skipped whole so the loop moves on to the next one.
                        sequenceReader.ReadEncodedValue();
                        break;
                }
            }
        }

        /// <summary>
        /// Extracts the value after CN= from a distinguished name string and matches FQDN against
        /// it with Match.
        /// </summary>
        static bool CheckDomainName(string subjectName, string FQDN)
        {
            string domainName = string.Empty;
            Regex regex = new Regex(@"CN\s*=\s*([^,]*)");
            MatchCollection matchCollection = regex.Matches(subjectName);

            // With no CN or with more than one, domainName stays empty, and Match then succeeds
            // only if FQDN is empty too.
            if (matchCollection.Count == 1 && matchCollection[0].Success)
                domainName = matchCollection[0].Groups[1].Value;

            return Match(FQDN, domainName);
        }

        /// <summary>
        /// Case-insensitive host name match in which pattern may hold one asterisk for part of a
        /// single label.
        /// </summary>
        static bool Match(string hostname, string pattern)
        {
            // Match, taken from SslStream.CertificateValidation() - SslStream.cs

            int idx = pattern.IndexOf('*');
            // Without an asterisk the names must be equal, ignoring case.
            if (idx == -1)
                return String.Compare(hostname, pattern, true) == 0;

            // The asterisk must end the pattern or be followed by a dot, so a pattern like foo*bar
            // never matches.
            if (idx != pattern.Length - 1 && pattern[idx + 1] != '.')
                return false;

            // A wildcard cert can only contain one '*'
            if (pattern.IndexOf('*', idx + 1) != -1)
                return false;

            string afterWildcard = pattern.Substring(idx + 1);
            int hostnameEnd = hostname.Length - afterWildcard.Length;
            // The asterisk has to cover at least one character, so a host name no longer than the
            // suffix is refused.
            if (hostnameEnd <= 0)
                return false;

            // Everything after the wildcard must match
            if (String.Compare(hostname, hostnameEnd, afterWildcard, 0, afterWildcard.Length, true) != 0)
                return false;

            // If the wildcard is at the front, the first separator can't come before the 
            // end of the domain name.
            if (idx == 0)
            {
                int firstSeparator = hostname.IndexOf('.');
                if (firstSeparator != -1 && firstSeparator < hostnameEnd)
                    return false;
            }
            else // everything up to the wildcard must match
            {
                // For a pattern such as w*.example.com, the leading w must also start the host
                // name, ignoring case.
                string beforeWildcard = pattern.Substring(0, idx);
                if (String.Compare(hostname, 0, beforeWildcard, 0, beforeWildcard.Length, true) != 0)
                    return false;
            }

            return true;
        }
    }
}

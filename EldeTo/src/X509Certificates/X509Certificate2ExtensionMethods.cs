using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EldeTo.X509Certificates
{
    /// <summary>
    /// Reaches the CNG key behind a certificate's private key (Windows only).
    /// </summary>
    public static class X509Certificate2ExtensionMethods
    {
        /// <summary>
        /// True when the private key lives in a CNG key storage provider rather than in a CSP.
        /// </summary>
        public static bool HasCngKey(this X509Certificate2 cert)
        {
            return cert.GetRSAPrivateKey() is RSACng;
        }

        public static CngKey GetCngPrivateKey(this X509Certificate2 cert)
        {
            return ((RSACng)cert.GetRSAPrivateKey()).Key;
        }
    }
}

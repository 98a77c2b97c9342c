namespace EldeTo.X509Certificates
{
    /// <summary>
    /// Extension methods for X509Certificate; CertificateUtils imports it and calls none yet.
    /// </summary>
    public static class X509CertificateExtensionMethods
    {
    }
}

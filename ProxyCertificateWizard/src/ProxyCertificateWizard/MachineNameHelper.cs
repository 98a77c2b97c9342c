/*
 * Builds the local machine's fully qualified name in lower case and quotes a value for use in a
 * distinguished name.
 */
using System;
using System.Net.NetworkInformation;

namespace ProxyCertificateWizard
{
    class MachineNameHelper
    {
        public static string GetMachineFQDN()
        {
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

            string result = properties.HostName;

            // E.g. host "Srv1" with domain "corp.local" gives "srv1.corp.local"; an empty domain
            // gives "srv1".
            if (properties.DomainName.Length > 0)
            {
                result = result + "." + properties.DomainName;
            }

            return result.ToLower();
        }

        public static string EscapeRDNValue(string Value)
        {
            string result = Value;
            // Inner quotes are doubled before wrapping, so a"b becomes "a""b".
            result = result.Replace("\"", "\"\"");
            result = "\"" + result + "\"";
            return result;
        }
    }
}

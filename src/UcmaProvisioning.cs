using System;
using System.DirectoryServices;
using System.Reflection;

namespace OCSConnector
{
    /// <summary>
    /// The trusted service this application runs as: the FQDN and port the server reaches it at,
    /// and the GRUU provisioning assigned to it.
    /// </summary>
    internal class TrustedService
    {
        public string Fqdn { get; private set; }
        public int Port { get; private set; }
        public string Gruu { get; private set; }

        public TrustedService(string fqdn, int port, string gruu)
        {
            Fqdn = fqdn;
            Port = port;
            Gruu = gruu;
        }
    }

    /// <summary>
    /// Gives the provisioning object of the TLS configuration; initialize may be called again on
    /// every configuration.
    /// </summary>
    internal static class UcmaProvisioningFactory
    {
        private static IProvisioning provisioning;

        public static void initialize()
        {
            if (provisioning == null)
            {
                provisioning = new DirectoryProvisioning();
            }
        }

        public static IProvisioning getProvisioningObject()
        {
            return provisioning;
        }
    }

    /// <summary>
    /// Keeps the trusted services in the directory, one entry per application and server, in the
    /// Trusted Services container of the RTC service.
    /// </summary>
    internal class DirectoryProvisioning : IProvisioning
    {
        private const string TRUSTED_SERVICE_CLASS = "msRTCSIP-TrustedService";

        public TrustedService getOrCreateTrustedService(string applicationName, int port, string ocsPoolFQDN, string appServerFQDN, bool loadBalanced, string loadBalancerFQDN, bool autoProvision)
        {
            // Behind a load balancer the server reaches the application at the balancer's FQDN.
            string fqdn = loadBalanced ? loadBalancerFQDN : appServerFQDN;
            SearchResult result = find(applicationName, fqdn);
            if (result != null)
            {
                Logger.logInfo(MethodBase.GetCurrentMethod(), "Using the trusted service of {0} at {1}", applicationName, fqdn);
                return new TrustedService(fqdn, Convert.ToInt32(result.Properties["msRTCSIP-TrustedServicePort"][0]), result.Properties["msRTCSIP-TrustedServiceGruu"][0].ToString());
            }
            if (!autoProvision)
            {
                Logger.logWarning(MethodBase.GetCurrentMethod(), "No trusted service of {0} at {1} is provisioned", applicationName, fqdn);
                return null;
            }

            string gruu = "sip:" + fqdn + "@" + UcmaProxy.property_ocsHostDomain + ";gruu;opaque=srvr:" + applicationName + ":" + Guid.NewGuid().ToString("N");
            DirectoryEntry service = new DirectoryEntry(containerPath()).Children.Add("CN=" + applicationName + "@" + fqdn, TRUSTED_SERVICE_CLASS);
            service.Properties["msRTCSIP-TrustedServiceType"].Value = applicationName;
            service.Properties["msRTCSIP-TrustedServerFQDN"].Value = fqdn;
            service.Properties["msRTCSIP-TrustedServicePort"].Value = port.ToString();
            service.Properties["msRTCSIP-TrustedServiceGruu"].Value = gruu;
            service.Properties["msRTCSIP-PrimaryHomeServer"].Value = ocsPoolFQDN;
            service.CommitChanges();
            Logger.logInfo(MethodBase.GetCurrentMethod(), "Provisioned the trusted service of {0} at {1}:{2}", applicationName, fqdn, port);
            return new TrustedService(fqdn, port, gruu);
        }

        public void deleteTrustedApplication(string applicationName)
        {
            delete("(&(objectClass=" + TRUSTED_SERVICE_CLASS + ")(msRTCSIP-TrustedServiceType=" + escape(applicationName) + "))");
        }

        public void deleteTrustedService(string applicationName, string appServerFQDN)
        {
            delete("(&(objectClass=" + TRUSTED_SERVICE_CLASS + ")(msRTCSIP-TrustedServiceType=" + escape(applicationName) + ")(msRTCSIP-TrustedServerFQDN=" + escape(appServerFQDN) + "))");
        }

        private SearchResult find(string applicationName, string fqdn)
        {
            DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry(containerPath()));
            searcher.Filter = "(&(objectClass=" + TRUSTED_SERVICE_CLASS + ")(msRTCSIP-TrustedServiceType=" + escape(applicationName) + ")(msRTCSIP-TrustedServerFQDN=" + escape(fqdn) + "))";
            return searcher.FindOne();
        }

        private void delete(string filter)
        {
            DirectorySearcher searcher = new DirectorySearcher(new DirectoryEntry(containerPath()));
            searcher.Filter = filter;
            foreach (SearchResult result in searcher.FindAll())
            {
                result.GetDirectoryEntry().DeleteTree();
            }
        }

        /// <summary>
        /// LDAP path of the Trusted Services container in the configuration partition of the
        /// computer's domain, e.g. example.com gives ...,CN=Configuration,DC=example,DC=com.
        /// </summary>
        private static string containerPath()
        {
            string domainName = UcmaProxy.domain.Name;
            return "LDAP://" + domainName + "/CN=Trusted Services,CN=RTC Service,CN=Services,CN=Configuration,DC=" + domainName.Replace(".", ",DC=");
        }

        private static string escape(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}

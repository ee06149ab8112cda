/*
 * Declares provisioning operations: get or create a trusted service for an application, and delete
 * the application or its service.
 */
namespace OCSConnector
{
	internal interface IProvisioning
	{
		TrustedService getOrCreateTrustedService(string applicationName, int port, string ocsPoolFQDN, string appServerFQDN, bool loadBalanced, string loadBalancerFQDN, bool autoProvision);
		void deleteTrustedApplication(string applicationName);
		void deleteTrustedService(string applicationName, string appServerFQDN);
	}
}

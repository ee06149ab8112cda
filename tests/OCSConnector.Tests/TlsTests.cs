/*
 * Drives TLS configuration through the states of a trusted service. Without autoProvision and with
 * no service yet, it fails with code 3; with autoProvision it provisions the service and then
 * fails with code 4 for lacking a certificate. A later non-provisioning attempt reuses that
 * service and still gets 4. A plain Configure afterwards returns 0, and login still works.
 */
using System.Collections.Generic;
using Xunit;

namespace OCSConnector.Tests
{
    using Json = Dictionary<string, object>;

    public class TlsTests
    {
        private static Json Tls(bool autoProvision)
        {
            // Only autoProvision varies between calls.
            return new Json { { "ocsTransport", "tls" }, { "autoProvision", autoProvision }, { "ocsListeningPort", 65061 } };
        }

        [Fact]
        public void TlsConfigurationProvisionsTheTrustedServiceThenFindsNoCertificate()
        {
            using (Connector c = new Connector())
            {
                c.Configure();
                Json absent = c.Configure(Tls(false));
                Assert.Equal(new object[] { 3, "There was an issue getting the trusted Service" }, new[] { absent["errorCode"], absent["description"] });

                Json created = c.Configure(Tls(true));
                Assert.Equal(new object[] { 4, "Error: No certificates were found matching the required criteria" }, new[] { created["errorCode"], created["description"] });
                c.WaitOutput(l => l.StartsWith("3Provisioned the trusted service of CaldeTo"));
                Assert.Equal(4, c.Configure(Tls(false))["errorCode"]);
                c.WaitOutput(l => l.StartsWith("3Using the trusted service of CaldeTo"));

                Assert.Equal(0, c.Configure()["errorCode"]);
                c.LoggedIn("alice", 1);
            }
        }
    }
}

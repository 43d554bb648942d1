using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace GuardDesk
{
    public class NetworkAuditTests
    {
        [Fact]
        public void DefaultExitProbeJudgesTheAddressTheStandInSaw()
        {
            using (var endpoints = new ProbeEndpoints(new Dictionary<string, string> { { "127.0.0.1", "FR" } }))
            {
                NetworkAudit.ProbeUrls[2] = endpoints.Root + "cdn-cgi/trace";
                var row = NetworkAudit.ProbeDefaultExit(new Options { ExpectedIps = "127.0.0.1", AllowedCountries = "FR" }, CancellationToken.None);
                Assert.Equal("127.0.0.1", row.Value);
                Assert.Equal("FR", row.Country);
                Assert.Equal("ok", row.State);
            }
        }
    }
}

/*
 * Points the sign-in account URL setting at a SignInServer on a free loopback port. It then checks
 * the user that EvritraIDManager builds from a token, and restores the setting afterwards.
 */
using EvritraID;
using Midanix.Plus.Models.EvritraID;
using Midanix.Plus.Properties;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Midanix.Plus.App.Tests
{
    public class SignInTests
    {
        [Fact]
        public void GetUserInfoByTokenReadsTheUserOfTheSignInService()
        {
            // Port 0 lets the system choose a free port. The port is read, then the listener stops
            // so the HTTP server can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            string prefix = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            string url = Settings.Default.EvritraIDGetAccountIDUrl;
            using (new SignInServer(prefix))
            {
                try
                {
                    Settings.Default.EvritraIDGetAccountIDUrl = prefix + "identity/account?token={0}";

                    // The token is expected to yield user "alice" with Verified "1".
                    EvritraIDUserInfo user = new EvritraIDManager(null).GetUserInfoByToken("alice.x1");

                    Assert.Equal(new[] { "alice", "1" }, new[] { user.Username, user.Verified });
                    // AccountID must be exactly 16 uppercase hex digits.
                    Assert.Matches("^[0-9A-F]{16}$", user.AccountID);
                }
                finally
                {
                    Settings.Default.EvritraIDGetAccountIDUrl = url;
                }
            }
        }
    }
}

using System;
using System.Net;
using System.Net.Sockets;
using CashierTerminal;
using Xunit;

namespace Tests
{
    public class CashierApiTests
    {
        [Fact]
        public void LoginWithNoServerReturnsFailureInsteadOfThrowing()
        {
            // A port just released on loopback: nothing listens there.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var api = new CashierApi("http://127.0.0.1:" + port);
            var r = api.Login("admin", "123456");

            Assert.NotNull(r);
            Assert.False(CashierApi.Bool(r, "ok"));
            // Mono says "ConnectFailure (Connection refused)", .NET "Unable to connect to the remote server".
            Assert.Contains("connect", CashierApi.Str(r, "msg"), StringComparison.OrdinalIgnoreCase);
        }
    }
}

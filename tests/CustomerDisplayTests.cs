using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Tests
{
    public class CustomerDisplayTests
    {
        /// <summary>
        /// D2: with nothing listening, the display keeps running through several 2-second polls
        /// (the first one loads the MediaPlayer stand-in). Its offline status shows only on
        /// screen, so running on is what is checked.
        /// </summary>
        [Fact]
        public void StaysUpWhenTheServerIsDown()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            string dir = TestUtil.CopyOutput("004_BtPrintDemo");
            // "--server" counts only as the first argument (Program.cs), so the address is given as
            // the last server used, which the display tries when discovery finds none.
            File.WriteAllText(Path.Combine(dir, "display-server.txt"), url);
            using (var p = TestUtil.Start(dir, "CustomerDisplay.exe", "--windowed --server " + url))
            {
                try
                {
                    // Discovery gives up after 3.5 s; the polls after it fail every 2 s.
                    Assert.False(p.WaitForExit(12000), "CustomerDisplay.exe exited");
                    Assert.True(File.Exists(Path.Combine(dir, "display-client-id.txt")));
                }
                finally
                {
                    try { p.Kill(); } catch { }
                    p.WaitForExit();
                    Directory.Delete(dir, true);
                }
            }
        }
    }
}

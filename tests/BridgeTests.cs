/*
 * The online jobs: a guest's game reaching the host's game through the stand-in relay, the
 * guest's taken port, and the command line's refusals.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Deckwreck.Tests
{
    /// <summary>
    /// Each test makes its own temporary folder, ports and servers, and stops them in finally or
    /// Dispose.
    /// </summary>
    public class BridgeTests
    {
        // Sends text to a loopback port, retrying the connect for a while, and reads as many bytes back.
        internal static string Echo(int port, string text)
        {
            // Only a SocketException, such as a refused connect before the bridge listens, is
            // retried, every 200 ms for up to 20 seconds; after that it is rethrown.
            for (var until = DateTime.UtcNow.AddSeconds(20); ; Thread.Sleep(200))
            {
                try
                {
                    using (var c = new TcpClient("127.0.0.1", port))
                    {
                        var s = c.GetStream();
                        s.ReadTimeout = 15000;
                        byte[] b = Encoding.UTF8.GetBytes(text);
                        s.Write(b, 0, b.Length);
                        int got = 0, n;
                        while (got < b.Length && (n = s.Read(b, got, b.Length - got)) > 0) got += n;
                        return Encoding.UTF8.GetString(b, 0, got);
                    }
                }
                catch (SocketException) { if (DateTime.UtcNow > until) throw; }
            }
        }

        [Fact]
        public void GuestReachesTheHostsGameThroughTheRelay()
        {
            using (var app = new TempRoot())
            using (var server = new StubServer(""))
            {
                // The host's game: echoes one connection.
                var game = new TcpListener(IPAddress.Loopback, 0);
                game.Start();
                // Copying the stream onto itself echoes everything until the client closes.
                Task.Run(async delegate
                {
                    using (var c = await game.AcceptTcpClientAsync())
                        await c.GetStream().CopyToAsync(c.GetStream());
                });
                var host = new HostBridge(server.Uri, "123456", ((IPEndPoint)game.LocalEndpoint).Port, app.Log);
                int listen = Repo.FreePort();
                var guest = new GuestBridge(server.Uri, "123456", listen, app.Log);
                try
                {
                    host.Start();
                    for (int i = 0; i < 100 && host.State != "open"; i++) Thread.Sleep(100);
                    Assert.Equal("open", host.State);
                    string err;
                    Assert.True(guest.Start(out err));
                    Assert.Equal("hello through the relay", Echo(listen, "hello through the relay"));
                    Assert.Equal(1, host.Guests);
                    Assert.Equal("Connected to 123456", guest.Message);
                }
                finally
                {
                    host.Stop();
                    guest.Stop();
                    game.Stop();
                }
            }
        }

        [Fact]
        public void GuestOnATakenPortExits7()
        {
            using (var app = new TempRoot())
            {
                var taken = new TcpListener(IPAddress.Loopback, 0);
                taken.Start();
                // The listener holds the port through the call, so the guest bridge can't bind it
                // and the mode returns PortInUse.
                try { Assert.Equal(ExitCode.PortInUse, Headless.Guest(new Options { ListenPort = ((IPEndPoint)taken.LocalEndpoint).Port }, app.Log)); }
                finally { taken.Stop(); }
            }
        }

        [Fact]
        public void CommandLineRefusesBadArgumentsWithUsage()
        {
            // Runs the built launcher in its own process so Main's exit code is seen. "--guest 12"
            // fails the six-digit code rule.
            Assert.Equal(ExitCode.Usage, Repo.Run("mono", "\"" + Repo.LauncherExe + "\" --bogus"));
            Assert.Equal(ExitCode.Usage, Repo.Run("mono", "\"" + Repo.LauncherExe + "\" --guest 12"));
        }
    }
}

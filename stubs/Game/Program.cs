/*
 * Stand-in for the game that the launcher installs and starts: it listens on 127.0.0.1 at the game
 * port (7777, or its first argument) and echoes back whatever each connection sends, until the
 * process is closed.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Game
{
    internal static class Program
    {
        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7777;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("game listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient c = listener.AcceptTcpClient();
                Task.Run(() => Echo(c));
            }
        }

        static async Task Echo(TcpClient c)
        {
            using (c)
            {
                var s = c.GetStream();
                var buf = new byte[16384];
                int n;
                try { while ((n = await s.ReadAsync(buf, 0, buf.Length)) > 0) await s.WriteAsync(buf, 0, n); }
                catch (Exception) { }
            }
        }
    }
}

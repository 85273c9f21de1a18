/*
 * What the tests share: a temporary launcher folder with its log, free loopback ports, the stand-in
 * server of stubs/ started as a process, and a small HTTP server that answers fixed texts for the
 * cases the stand-in never produces (bad data from a server).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Deckwreck.Tests
{
    internal sealed class TempRoot : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "deckwreck-test-" + Guid.NewGuid().ToString("N"));
        public readonly Log Log;

        public TempRoot()
        {
            Directory.CreateDirectory(Dir);
            Log = new Log(Path.Combine(Dir, "Deckwreck.log"));
        }

        public string this[string relative] { get { return Path.Combine(Dir, relative); } }
        public string LogText { get { return File.ReadAllText(this["Deckwreck.log"]); } }

        // Writes a file under the folder, making its subfolders.
        public string Put(string relative, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this[relative]));
            File.WriteAllText(this[relative], text);
            return this[relative];
        }

        public void Dispose()
        {
            try { Directory.Delete(Dir, true); } catch (Exception) { }
        }
    }

    internal static class Repo
    {
        // tests/bin/{configuration}/net48 holds this assembly (its CodeBase, as the runner may run a copy).
        static readonly string Out = Path.GetDirectoryName(new Uri(typeof(Repo).Assembly.CodeBase).LocalPath);
        static readonly string Config = Path.GetFileName(Path.GetDirectoryName(Out));
        public static readonly string Root = Path.GetFullPath(Path.Combine(Out, "../../../.."));
        public static readonly string ServerDll = Path.Combine(Root, "stubs/Server/bin", Config, "net10.0/Server.dll");
        public static readonly string GameBuild = Path.Combine(Root, "stubs/Game/bin", Config, "net48");
        public static readonly string LauncherExe = Path.Combine(Out, "Deckwreck.exe");

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Runs a program to its end and gives its exit code.
        public static int Run(string file, string args)
        {
            using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000), file + " " + args + " did not end");
                return p.ExitCode;
            }
        }
    }

    // The stand-in update and relay server of stubs/Server, on a free port.
    internal sealed class StubServer : IDisposable
    {
        readonly Process process;
        public readonly Uri Uri;

        public StubServer(string args)
        {
            int port = Repo.FreePort();
            Uri = new Uri("http://127.0.0.1:" + port + "/");
            process = Process.Start(new ProcessStartInfo("dotnet", "\"" + Repo.ServerDll + "\" --port " + port + " " + args) { UseShellExecute = false, RedirectStandardOutput = true });
            process.OutputDataReceived += delegate { };
            process.BeginOutputReadLine();
            for (var until = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(100))
            {
                Assert.False(process.HasExited, "the stand-in server ended");
                Assert.True(DateTime.UtcNow < until, "the stand-in server did not start");
                try { using (new TcpClient("127.0.0.1", port)) break; } catch (SocketException) { }
            }
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(5000); } catch (Exception) { }
        }
    }

    // Answers GET requests with fixed texts by path; anything else is 404.
    internal sealed class FixedServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        public readonly Uri Uri;

        public FixedServer(Dictionary<string, string> texts)
        {
            Uri = new Uri("http://127.0.0.1:" + Repo.FreePort() + "/");
            listener.Prefixes.Add(Uri.ToString());
            listener.Start();
            new Thread(delegate()
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); } catch (Exception) { return; }
                    string text;
                    byte[] body = texts.TryGetValue(c.Request.Url.AbsolutePath, out text) ? Encoding.UTF8.GetBytes(text) : new byte[0];
                    c.Response.StatusCode = text != null ? 200 : 404;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            try { listener.Close(); } catch (Exception) { }
        }
    }
}

/*
 * The start: reads the command line into Options and runs one mode, the window or one of the
 * modes without a window, in the folder that holds Deckwreck.exe. Returns the mode's exit code.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Deckwreck
{
    internal static class Program
    {
        const string Usage = "usage: Deckwreck.exe [--update-only | --host CODE | --guest CODE] [--server URL] [--game-port N] [--listen-port N]";

        // The running Deckwreck.exe and the arguments it was given; a self-update relaunches the
        // new exe with the same arguments.
        public static readonly string ExePath = Path.GetFullPath(Assembly.GetExecutingAssembly().Location);
        public static string[] Args = new string[0];

        [STAThread]
        static int Main(string[] args)
        {
            Args = args;
            string root = Path.GetDirectoryName(ExePath);
            var log = new Log(Path.Combine(root, "Deckwreck.log"));
            var o = new Options();
            string mode = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string v = i + 1 < args.Length ? args[i + 1] : null;
                int n = 0;
                bool ok;
                if (a == "--update-only") { ok = mode == null; mode = a; }
                else if (a == "--host" || a == "--guest")
                {
                    // A code is six digits, the rule that the window's Join applies.
                    ok = mode == null && v != null && Regex.IsMatch(v, @"^[0-9]{6}\z");
                    mode = a; i++;
                    if (a == "--host") o.BridgeHost = v; else o.BridgeGuest = v;
                }
                else if (a == "--server")
                {
                    Uri u;
                    ok = Uri.TryCreate(v == null || v.EndsWith("/") ? v : v + "/", UriKind.Absolute, out u)
                        && (u.Scheme == "http" || u.Scheme == "https");
                    if (ok) o.ServerUri = u;
                    i++;
                }
                else if (a == "--game-port" || a == "--listen-port")
                {
                    ok = int.TryParse(v, out n) && n > 0 && n < 65536;
                    if (a == "--game-port") o.GamePort = n; else o.ListenPort = n;
                    i++;
                }
                else ok = false;
                if (!ok)
                {
                    Console.Error.WriteLine("bad argument: " + a);
                    Console.Error.WriteLine(Usage);
                    return ExitCode.Usage;
                }
            }

            try
            {
                if (mode == "--update-only") return Headless.Update(o, root, log);
                if (mode == "--host") return Headless.Host(o, log);
                if (mode == "--guest") return Headless.Guest(o, log);
                return Gui.Run(o, root, log);
            }
            catch (Exception e)
            {
                log.Write("unexpected error: " + e);
                return ExitCode.Unexpected;
            }
        }

        // One command line that a new process splits back into the same arguments, by the rules
        // of the Windows C runtime: quotes around an argument with blanks or quotes, a quote inside
        // written as \", and backslashes doubled where a quote follows them.
        public static string QuoteArgs(string[] args)
        {
            var sb = new StringBuilder();
            foreach (string a in args)
            {
                if (sb.Length > 0) sb.Append(' ');
                if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) { sb.Append(a); continue; }
                sb.Append('"');
                int slashes = 0;
                foreach (char c in a)
                {
                    if (c == '\\') { slashes++; continue; }
                    sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                    slashes = 0;
                    sb.Append(c);
                }
                sb.Append('\\', slashes * 2).Append('"');
            }
            return sb.ToString();
        }
    }
}

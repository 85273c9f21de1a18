/*
 * Runs the launcher's modes without a window. Each logs instead of showing UI and returns a
 * process exit code.
 */
using System;
using System.Threading;

namespace Deckwreck
{
    // Non-GUI paths: the updater and the relay sides of an online game.
    internal static class Headless
    {
        public static int Update(Options o, string root, Log log)
        {
            log.Write("update-only: launcher " + 2 + ", server " + o.ServerUri + ", dir " + root);
            var up = new Updater(o.ServerUri, root, log, false, CancellationToken.None);
            up.Status = delegate(string s) { log.Write("status: " + s); };
            long lastDecile = -1;
            up.Progress = delegate(long done, long total)
            {
                // Progress is logged once per tenth. For example, 350 of 1000 bytes gives decile
                // 3, which is logged only when it differs from the last one. A total of 0 counts
                // as 10.
                long d = total > 0 ? done * 10 / total : 10;
                // Exchange stores the new decile and returns the old one in one atomic step, so
                // two callbacks can't both log the same step.
                if (d == Interlocked.Exchange(ref lastDecile, d)) return;
                log.Write("progress: " + done + " / " + total + " bytes");
            };
            try
            {
                InstallInfo info = up.Run();
                log.Write("ok: build " + info.Version + " in " + info.BuildDir);
                return ExitCode.Ok;
            }
            catch (UpdateException e)
            {
                log.Write("error: " + e.Message);
                // UpdateException carries its own exit code; any other exception exits with 1.
                return e.Code;
            }
            catch (Exception e)
            {
                log.Write("error: " + e);
                return ExitCode.Unexpected;
            }
        }

        public static int Host(Options o, Log log)
        {
            var bridge = new HostBridge(o.ServerUri, o.BridgeHost, o.GamePort, log);
            bridge.Changed = delegate { log.Write("host " + bridge.Code + ": state " + bridge.State + ", guests " + bridge.Guests); };
            bridge.Start();
            // Blocks forever while the bridge keeps working on background tasks until the process
            // ends.
            Thread.Sleep(Timeout.Infinite);
            return ExitCode.Ok;
        }

        public static int Guest(Options o, Log log)
        {
            var bridge = new GuestBridge(o.ServerUri, o.BridgeGuest, o.ListenPort, log);
            bridge.Changed = delegate { log.Write("guest " + bridge.Code + ": " + bridge.Message + ", active " + bridge.Active); };
            string err;
            if (!bridge.Start(out err))
            {
                log.Write("error: " + (err == "in use" ? "port " + o.ListenPort + " is already in use" : err));
                // Exit code 7 means the guest listener could not start.
                return ExitCode.PortInUse;
            }
            Thread.Sleep(Timeout.Infinite);
            return ExitCode.Ok;
        }
    }
}

/*
 * Runs the windowed launcher, one per user session via a named mutex, and removes a leftover old
 * executable in the background.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Deckwreck
{
    internal static class Gui
    {
        public static int Run(Options o, string root, Log log)
        {
            var mutex = new Mutex(false, "Local\\DeckwreckLauncher");
            bool owned;
            // Waits up to 10 seconds for a closing launcher to release the mutex. An abandoned
            // mutex still counts as acquired.
            try { owned = mutex.WaitOne(10000); }
            catch (AbandonedMutexException) { owned = true; }
            if (!owned)
            {
                log.Write("another launcher is already open");
                return ExitCode.Ok;
            }
            try
            {
                log.Write("launcher " + 2 + " starting, server " + o.ServerUri);
                Task.Run(delegate { DeleteOldExe(log); });
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Exceptions on the UI thread are logged rather than shown.
                Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
                {
                    log.Write("ui error: " + e.Exception);
                };
                Application.Run(new LauncherForm(o, root, log));
            }
            finally { mutex.ReleaseMutex(); }
            return ExitCode.Ok;
        }

        private static void DeleteOldExe(Log log)
        {
            string old = Path.Combine(Path.GetDirectoryName(Program.ExePath), "Deckwreck.old.exe");
            // Tries up to 20 times, 500 ms apart (about 10 seconds), since the file may still be
            // locked. It stops after the first successful delete.
            for (int i = 0; i < 20 && File.Exists(old); i++)
            {
                try { File.Delete(old); log.Write("removed Deckwreck.old.exe"); return; }
                catch { Thread.Sleep(500); }
            }
        }
    }
}

/*
 * The launcher's log: each line gets the time, is appended to Deckwreck.log and is written to
 * standard output. Bridges and download threads write at once, so lines are written under a lock.
 */
using System;
using System.IO;

namespace Deckwreck
{
    internal sealed class Log
    {
        private readonly string path;
        private readonly object gate = new object();

        public Log(string path)
        {
            this.path = path;
        }

        public void Write(string line)
        {
            string text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + line;
            lock (gate)
            {
                Console.WriteLine(text);
                // A log file that can't be written must not break the caller, which is often
                // already handling an error.
                try { File.AppendAllText(path, text + Environment.NewLine); }
                catch (Exception) { }
            }
        }
    }
}

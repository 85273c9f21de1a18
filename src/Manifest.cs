/*
 * A build's file list as the update server publishes it, plain JSON:
 *   {"version":"5","exe":"bin/Game.exe","files":[{"path":"bin/Game.exe","sha256":"…","size":123}]}
 * Paths use forward slashes and are relative to the build folder; Updater checks that they stay
 * inside it. Also the installed build that Updater reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Deckwreck
{
    internal sealed class FileEntry
    {
        public string Path;     // forward slashes, relative to the build folder
        public string Sha;      // lowercase hex sha256
        public long Size;
    }

    internal sealed class InstallInfo
    {
        public string Version, BuildDir, ExePath;
    }

    internal sealed class Manifest
    {
        public static readonly Regex ShaRx = new Regex("^[0-9a-f]{64}\\z");
        // A version names a folder and a file under builds/, so it starts with a letter or digit
        // (no "." or "..") and holds no separators.
        static readonly Regex VersionRx = new Regex("^[0-9A-Za-z][0-9A-Za-z._-]{0,63}\\z");

        public string Version, Exe, Text;
        public List<FileEntry> Files = new List<FileEntry>();

        public static bool ValidVersion(string v)
        {
            return v != null && VersionRx.IsMatch(v);
        }

        // The saved manifest at path, or null when it is missing or not valid.
        public static Manifest TryLoad(string path)
        {
            try { return File.Exists(path) ? Parse(File.ReadAllText(path)) : null; }
            catch (Exception) { return null; }
        }

        public static Manifest Parse(string text)
        {
            var d = Json.Object(text, "manifest");
            var m = new Manifest { Text = text, Version = Json.Str(d, "version"), Exe = Json.Str(d, "exe") };
            if (!ValidVersion(m.Version)) throw new UpdateException(ExitCode.BadData, "bad version in the manifest");
            if (m.Exe.Length == 0) throw new UpdateException(ExitCode.BadData, "the manifest names no exe");
            object files;
            var list = d.TryGetValue("files", out files) ? files as object[] : null;
            if (list == null) throw new UpdateException(ExitCode.BadData, "the manifest has no file list");
            foreach (object o in list)
            {
                var f = o as Dictionary<string, object>;
                if (f == null) throw new UpdateException(ExitCode.BadData, "bad file entry in the manifest");
                var e = new FileEntry { Path = Json.Str(f, "path"), Sha = Json.Str(f, "sha256"), Size = Json.Long(f, "size") };
                if (e.Path.Length == 0 || !ShaRx.IsMatch(e.Sha) || e.Size < 0)
                    throw new UpdateException(ExitCode.BadData, "bad file entry in the manifest: " + e.Path);
                m.Files.Add(e);
            }
            return m;
        }
    }
}

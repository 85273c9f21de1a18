/*
 * The update server's HTTP side: the current entry and manifest as text, and file downloads that
 * are checked against their manifest entry before they take their place. Failures become
 * UpdateException codes: 3 network, 5 a download that fails its check, 6 local files,
 * 8 cancelled.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace Deckwreck
{
    internal static class Http
    {
        static readonly HttpClient Client = new HttpClient();

        public static string GetString(Uri url, CancellationToken ct)
        {
            try
            {
                using (var r = Get(url, ct))
                    return r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            }
            catch (Exception e) { throw Failure(e, url, ct); }
        }

        // Streams the file into path + ".part", reporting each chunk's size, and moves it into
        // place only when its size and sha256 match the entry; the .part file goes on failure.
        public static void DownloadVerified(Uri url, string path, FileEntry f, Action<long> progress, CancellationToken ct)
        {
            string part = path + ".part";
            try
            {
                using (var r = Get(url, ct))
                using (ct.Register(r.Dispose))
                using (var body = r.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                using (var sha = SHA256.Create())
                using (var file = Local(() => { Directory.CreateDirectory(Path.GetDirectoryName(part)); return File.Create(part); }))
                {
                    var buf = new byte[65536];
                    long got = 0;
                    int n;
                    while ((n = body.Read(buf, 0, buf.Length)) > 0)
                    {
                        got += n;
                        if (got > f.Size) throw new UpdateException(ExitCode.Verify, f.Path + ": more bytes than the file list says");
                        sha.TransformBlock(buf, 0, n, null, 0);
                        Local(() => { file.Write(buf, 0, n); return 0; });
                        progress(n);
                    }
                    sha.TransformFinalBlock(buf, 0, 0);
                    if (got != f.Size || Files.Hex(sha.Hash) != f.Sha)
                        throw new UpdateException(ExitCode.Verify, f.Path + ": the download does not match the file list");
                }
                Local(() => { if (File.Exists(path)) File.Delete(path); File.Move(part, path); return 0; });
            }
            catch (Exception e)
            {
                Files.TryDelete(part);
                throw Failure(e, url, ct);
            }
        }

        static HttpResponseMessage Get(Uri url, CancellationToken ct)
        {
            var r = Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).GetAwaiter().GetResult();
            if (!r.IsSuccessStatusCode)
            {
                r.Dispose();
                throw new UpdateException(ExitCode.Network, "HTTP " + (int)r.StatusCode + " for " + url.AbsolutePath);
            }
            return r;
        }

        // A local file step; its errors are code 6.
        static T Local<T>(Func<T> step)
        {
            try { return step(); }
            catch (Exception e) { throw new UpdateException(ExitCode.Files, "can't write the game files: " + e.Message); }
        }

        static UpdateException Failure(Exception e, Uri url, CancellationToken ct)
        {
            if (ct.IsCancellationRequested) return new UpdateException(ExitCode.Cancelled, "cancelled");
            return e as UpdateException ?? new UpdateException(ExitCode.Network, "can't reach the server (" + url.AbsolutePath + "): " + e.Message);
        }
    }
}

/*
 * Brings the game install up to the release the update server names, and opens relay websocket
 * connections. Run reads installed.txt through ReadState and ReadInstalled, fetches the current
 * entry, and may hand off to CheckLauncher to replace the launcher. It then either accepts an
 * existing build through QuickCheck or fetches the manifest and calls Install, which reuses
 * matching files from other builds and passes the rest to Download. Only after that does Run save
 * the per-build manifest, then installed.txt, then prune old builds in Cleanup. Relay is separate:
 * it builds ws/wss URLs and bounds a socket connect with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Deckwreck
{
	// Downloads the published build described by the update server's
	// current version entry and its manifest. Files are fetched by their
	// sha256 (blobs/{sha}) from the same server only.
	//
	// An interrupted update can never confuse a later run: half-done
	// ".part" files are removed before installing, the per-build manifest
	// is only saved after every file in it has been installed, and
	// installed.txt is only written after the per-build manifest. The next
	// run repeats the same steps, finds the finished files by hash and
	// downloads nothing.
	internal sealed class Updater
	{
		// filled in by the caller, which has progress controls; the
		// defaults let Run() be called without them
		public Action<string> Status = delegate { };
		public Action<long, long> Progress = delegate { };
		/// <summary>
		/// Installed is called once at the start of Run with the build found before any update,
		/// which may be null.
		/// </summary>
		public Action<InstallInfo> Installed = delegate { };

		// Progress is called from the file-downloading threads, so the
		// event handlers have to marshal to the UI thread themselves.
		readonly Uri server;
		readonly string root;
		readonly Log log;
		readonly bool allowSelfUpdate;
		readonly CancellationToken ct;
		readonly object progressGate = new object();
		/// <summary>
		/// Environment.TickCount of the last report sent; read and written only under progressGate.
		/// </summary>
		int lastProgressTick;

		/// <summary>
		/// Set by CheckLauncher once a replacement launcher has been started; Run then returns
		/// null.
		/// </summary>
		public bool     SelfUpdated;
		public string   Label;		// release title, for the log
		/// <summary>
		/// Download threads increment Downloaded with Interlocked; Reused and Present change only
		/// on the calling thread, and QuickCheck sets Present to the whole file count.
		/// </summary>
		public int      Downloaded, Reused, Present;

		public Updater(Uri server, string root, Log log, bool allowSelfUpdate, CancellationToken ct)
		{
			this.server = server;
			this.root = root;
			this.log = log;
			this.allowSelfUpdate = allowSelfUpdate;
			this.ct = ct;
		}

		string BuildsDir { get { return Path.Combine(root, "builds"); } }

		// --------------------------------------------------------------

		// [0] the current version, [1] the one before it (for rollback)
		static string[] ReadState(string root)
		{
			// Only the first two lines matter, each trimmed; any that fails ValidVersion becomes
			// null, so a file holding "5" alone gives {"5", null}.
			try
			{
				string p = Path.Combine(root, "installed.txt");
				var lines = File.Exists(p) ? File.ReadAllLines(p) : new string[0];
				string cur = lines.Length > 0 ? lines[0].Trim() : null;
				string prev = lines.Length > 1 ? lines[1].Trim() : null;
				return new[] { Manifest.ValidVersion(cur) ? cur : null,
					Manifest.ValidVersion(prev) ? prev : null };
			}
			catch { return new string[2]; }	// unreadable state: install fresh
		}

		// The build currently named by installed.txt, or null. A build
		// whose manifest names an exe that is missing is reported as null.
		public static InstallInfo ReadInstalled(string root)
		{
			try
			{
				string    v = ReadState(root)[0];
				if (v == null) return null;
				string    builds = Path.Combine(root, "builds");
				Manifest  m = Manifest.TryLoad(Path.Combine(builds, v + ".json"));
				if (m == null) return null;
				var info = new InstallInfo();
				info.Version  = v;
				info.BuildDir = Path.Combine(builds, v);
				// Manifest exe paths use forward slashes and are turned into the system's
				// separators here.
				info.ExePath  = Path.Combine(info.BuildDir, m.Exe.Replace('/', Path.DirectorySeparatorChar));
				return File.Exists(info.ExePath) ? info : null;
			}
			catch { return null; }
		}

		// --------------------------------------------------------------
		// Server-chosen URLs may only point back at the server, so a bad
		// current.json can't make the launcher fetch anywhere else.

		Uri SameOrigin(string url)
		{
			Uri u;
			// Relative URLs such as "blobs/…" resolve against the server; an absolute one passes
			// only if both scheme and host:port match.
			if (!Uri.TryCreate(server, url, out u) ||
				u.Scheme != server.Scheme || u.Authority != server.Authority)
				throw new UpdateException(ExitCode.BadData, "URL from server points elsewhere: " + url);
			return u;
		}

		// files download in parallel, so the callback can be called from
		// several threads at once, and a fast one would update the progress
		// bar very many times a second. Cheap way to fix it: only send an
		// update when enough time has passed.
		void ReportProgress(long done, long total, bool force)
		{
			int now;
			lock (progressGate)
			{
				// The subtraction still gives the elapsed time when TickCount wraps negative,
				// since int arithmetic is unchecked by default; unless forced, at most one report
				// goes out per 100 ms.
				now = Environment.TickCount;
				if (!force && now - lastProgressTick < 100) return;
				lastProgressTick = now;
			}
			// Progress is called outside the lock, so a slow handler doesn't hold up other threads
			// waiting on progressGate.
			Progress(done, total);
		}

		// --------------------------------------------------------------

		public InstallInfo Run()
		{
			var game = ReadInstalled(root);
			Installed(game);

			Status("Checking for updates");
			var    cur = Json.Object(Http.GetString(new Uri(server, "api/current"), ct), "current.json");
			string version = Json.Str(cur, "version");
			if (!Manifest.ValidVersion(version))
				throw new UpdateException(ExitCode.BadData, "bad version in current.json");
			Label = Json.OptStr(cur, "label");

			object le;
			// The launcher entry is optional; a missing key or a value that isn't a JSON object
			// skips the self-update.
			var lent = cur.TryGetValue("launcher", out le) ? le as Dictionary<string, object> : null;
			if (lent != null) CheckLauncher(lent);
			if (SelfUpdated) return null;	// a new launcher is relaunching; it does the rest

			Directory.CreateDirectory(BuildsDir);
			string    mpath = Path.Combine(BuildsDir, version + ".json");
			Manifest  manifest = Manifest.TryLoad(mpath);
			// QuickCheck compares existence and size only; hashes are checked only on the Install
			// path below.
			if (manifest != null && manifest.Version == version && QuickCheck(manifest))
			{
				log.Write("build " + version + " already installed");
			}
			else
			{
				Status("Getting the file list");
				// The manifest URL comes from current.json, so it goes through SameOrigin before
				// fetching.
				manifest = Manifest.Parse(Http.GetString(SameOrigin(Json.Str(cur, "manifest")), ct));
				if (manifest.Version != version)
					throw new UpdateException(ExitCode.BadData,
						"manifest version " + manifest.Version + " does not match " + version);

				Install(manifest);
				try { Files.WriteAtomic(mpath, manifest.Text); }
				catch (Exception e) { throw new UpdateException(ExitCode.Files, "can't save the file list: " + e.Message); }
			}

			string[] state = ReadState(root);
			// The old current becomes the rollback build unless it equals the new version: with
			// installed.txt "5" then "4", installing 6 keeps 5, reinstalling 5 keeps 4.
			string    prev = state[0] != null && state[0] != version ? state[0] : state[1];
			try { Files.WriteAtomic(Path.Combine(root, "installed.txt"), version + "\r\n" + (prev ?? "") + "\r\n"); }
			catch (Exception e) { throw new UpdateException(ExitCode.Files, "can't save install state: " + e.Message); }
			// Runs after installed.txt is written, so the builds kept match the ones the file now
			// names.
			Cleanup(version, prev);

			// Re-reading confirms the manifest loads and its exe exists before reporting success.
			var installed = ReadInstalled(root);
			if (installed == null)
				throw new UpdateException(ExitCode.Files, "the installed build is incomplete");
			log.Write("update done: version=" + version + " downloaded=" + Downloaded

				+ " reused=" + Reused + " present=" + Present);
			return installed;
		}

		// --------------------------------------------------------------
		// Replaces Deckwreck.exe with the newer version, keeping the old
		// one beside it as Deckwreck.old.exe.
		// Windows lets a running exe be renamed, so no copy tricks are
		// needed: the running version moves itself aside and the new one
		// takes its place.

		void CheckLauncher(Dictionary<string, object> l)
		{
			long v;
			try { v = Json.Long(l, "version"); }
			catch (UpdateException e)	{ log.Write("ignoring launcher entry: " + e.Message); return; }
			// 2 is the launcher version this code reports as running; entries at or below it are
			// ignored.
			if (v <= 2) return;
			if (!allowSelfUpdate)
			{
				// replacing the launcher is not allowed in this mode; only
				// say that a newer one exists and leave Deckwreck.exe in place
				log.Write("launcher version " + v + " is available (running " + 2 + "); not swapping in this mode");
				return;
			}
			try
			{
				// Filling a FileEntry lets the launcher go through the same hash and size checked
				// download as game files.
				var  e = new FileEntry();	// reuse the file entry so the download is verified
				e.Path = "Deckwreck.exe"; e.Sha = Json.Str(l, "sha256"); e.Size = Json.Long(l, "size");
				if (!Manifest.ShaRx.IsMatch(e.Sha) || e.Size <= 0)
					throw new UpdateException(ExitCode.BadData, "bad launcher entry");

				string cur = Program.ExePath;
				// A hash match means the running exe already is the published one.
				if (Files.Sha256(cur) == e.Sha) { log.Write("launcher already matches the published one"); return; }

				Status("Updating the launcher");
				string dir = Path.GetDirectoryName(cur);
				string neu = Path.Combine(dir, "Deckwreck.new.exe");
				string old = Path.Combine(dir, "Deckwreck.old.exe");
				Http.DownloadVerified(SameOrigin(Json.Str(l, "url")), neu, e, delegate { }, ct);
				// Clearing the old copy first keeps the Move below from failing on an existing
				// file.
				Files.TryDelete(old);
				File.Move(cur, old);
				// If the new exe can't take the original name, the old one is moved back and the
				// error goes to the catch below.
				try { File.Move(neu, cur); }
				catch { File.Move(old, cur); throw; }	// put the old one back if this fails

				// The new launcher is started with the same arguments and directory; this process
				// only returns after setting SelfUpdated.
				Process.Start(new ProcessStartInfo(cur, Program.QuoteArgs(Program.Args)) { UseShellExecute = false, WorkingDirectory = dir });
				log.Write("launcher updated to version " + v + "; restarting");
				SelfUpdated = true;
			}
			catch (Exception ex)
			{
				// cancellation is reported as such; any other failure falls
				// through to the game update with the old launcher
				if (ct.IsCancellationRequested)	throw new UpdateException(ExitCode.Cancelled, "cancelled");
				log.Write("launcher self-update failed: " + ex.Message);
			}
		}

		// Target of a manifest file inside a build dir, with the path
		// checked not to escape it (the manifest is untrusted).
		string Target(string dir, FileEntry f)
		{
			// Example: dir C:\g\builds\5 and path "../6/a.dll" resolve to C:\g\builds\6\a.dll,
			// which fails the check; the trailing separator also stops C:\g\builds\50 from
			// matching.
			string p = Path.GetFullPath(Path.Combine(dir, f.Path.Replace('/', Path.DirectorySeparatorChar)));
			if (!p.StartsWith(dir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
				throw new UpdateException(ExitCode.BadData, "unsafe manifest path " + f.Path);
			return p;
		}

		bool QuickCheck(Manifest m)
		{
			string dir = Path.Combine(BuildsDir, m.Version);
			foreach (var f in m.Files)
			{
				var fi = new FileInfo(Target(dir, f));
				if (!fi.Exists || fi.Length != f.Size) return false;
			}
			Present = m.Files.Count;
			return true;
		}

		// --------------------------------------------------------------

		void Install(Manifest m)
		{
			string builds = BuildsDir;
			// A full path, so Target's prefix test compares like with like.
			string target = Path.GetFullPath(Path.Combine(builds, m.Version));
			try
			{
				Directory.CreateDirectory(target);
				foreach (var p in Directory.GetFiles(target, "*.part", SearchOption.AllDirectories))
					Files.TryDelete(p);	// half-done files from an interrupted run
			}
			catch (Exception e) { throw new UpdateException(ExitCode.Files, "can't create " + target + ": " + e.Message); }

			// sha -> places where that content already is in other builds
			var locations = new Dictionary<string, List<string>>();
			// Every other build's manifest adds its files to the map, so one hash can list several
			// copies.
			foreach (var f in Directory.GetFiles(builds, "*.json"))
			{
				Manifest old = Manifest.TryLoad(f);
				if (old == null || old.Version == m.Version) continue;
				string dir = Path.Combine(builds, old.Version);
				foreach (var of in old.Files)
				{
					List<string> l;
					if (!locations.TryGetValue(of.Sha, out l)) locations[of.Sha] = l = new List<string>();
					l.Add(Target(dir, of));
				}
			}

			Status("Checking files");
			var missing = new List<FileEntry>();
			foreach (var f in m.Files)
			{
				ct.ThrowIfCancellationRequested();
				string dst = Target(target, f);
				// A file already in place must match both size and hash to count as present.
				if (File.Exists(dst) && new FileInfo(dst).Length == f.Size && Files.Sha256(dst) == f.Sha)
				{
					++Present;
					continue;
				}
				bool done = false;
				List<string> src;
				if (locations.TryGetValue(f.Sha, out src))
					foreach (var from in src)
						if (Files.CopyVerified(from, dst, f)) { done = true; break; }
				if (done) { ++Reused; continue; }
				missing.Add(f);
			}

			log.Write("build " + m.Version + ": " + m.Files.Count + " files, present=" + Present
				+ " reused=" + Reused + " to download=" + missing.Count);
			if (missing.Count > 0) Download(target, missing);
		}

		// --------------------------------------------------------------
		// Parallel downloads; progress over the combined size.

		void Download(string dir, List<FileEntry> missing)
		{
			long total = 0;
			// Total is the combined size of missing files only, so present and reused ones don't
			// count toward progress.
			foreach (var f in missing) total += f.Size;
			long done = 0;
			var queue = new ConcurrentQueue<FileEntry>(missing);
			Exception failure = null;
			// Cancelled either by the caller's token or by the first worker failure below.
			var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

			Status("Downloading");
			ReportProgress(0, total, true);

			Action worker = delegate
			{
				FileEntry f;
				// Workers share one queue, so each file is taken by exactly one thread.
				while (!stop.IsCancellationRequested && queue.TryDequeue(out f))
				{
					try
					{
						var url = SameOrigin("blobs/" + f.Sha);
						Http.DownloadVerified(url, Target(dir, f), f,
							delegate(long n) { ReportProgress(Interlocked.Add(ref done, n), total, false); },
							stop.Token);
						Interlocked.Increment(ref Downloaded);
						log.Write("downloaded " + f.Path + " (" + f.Size + " bytes)");
					}
					catch (Exception e)
					{
						// Only the first exception is kept; later ones, often caused by the cancel
						// itself, are dropped.
						if (Interlocked.CompareExchange(ref failure, e, null) == null)
							stop.Cancel();	// others stop instead of churning
					}
				}
			};

			// Up to four threads; Install calls this only with files to fetch, so there is at
			// least one.
			var threads = new Thread[Math.Min(4, missing.Count)];
			for (int i = 0; i < threads.Length; i++) { threads[i] = new Thread(new ThreadStart(worker)); threads[i].IsBackground = true; threads[i].Start(); }
			foreach (var t in threads) t.Join();
			stop.Dispose();	// all workers are done with it; drops its registration on ct

			if (failure != null)
			{
				var ue = failure as UpdateException;
				// A failure carrying ExitCode.Cancelled is reported as a plain download failure
				// (ExitCode.Unexpected) unless the caller actually cancelled.
				if (ue != null && ue.Code == ExitCode.Cancelled && !ct.IsCancellationRequested) ue = null;
				if (ue != null) throw ue;
				throw new UpdateException(ExitCode.Unexpected, failure.Message);
			}
			// When the caller cancelled without any recorded failure, workers just stop dequeuing,
			// so the cancellation surfaces here.
			ct.ThrowIfCancellationRequested();
			ReportProgress(total, total, true);
		}

		// --------------------------------------------------------------

		void Cleanup(string current, string previous)
		{
			// keep the current build, its predecessor (for rollback), and
			// anything whose game process is still using its files
			var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { current };
			if (previous != null) keep.Add(previous);

			foreach (var dir in Directory.GetDirectories(BuildsDir))
			{
				string v = Path.GetFileName(dir);
				if (keep.Contains(v)) continue;
				Manifest m = Manifest.TryLoad(Path.Combine(BuildsDir, v + ".json"));
				// A build whose manifest is missing can't be checked for a running exe and is
				// deleted.
				if (m != null && Files.InUse(Path.Combine(dir, m.Exe.Replace('/', Path.DirectorySeparatorChar))))
				{ log.Write("keeping build " + v + ": its game is running"); continue; }
				// A failed delete is only logged; that build is tried again on the next run.
				try { Files.TryDelete(Path.Combine(BuildsDir, v + ".json")); Directory.Delete(dir, true); log.Write("removed old build " + v); }
				catch (Exception e)	{ log.Write("could not remove " + v + ": " + e.Message); }
			}
			foreach (var f in Directory.GetFiles(BuildsDir, "*.json"))
			{
				string v = Path.GetFileNameWithoutExtension(f);	// orphan manifests left by an interrupted removal
				// Removes manifests whose build folder is gone, unless they name a kept version.
				if (!keep.Contains(v) && !Directory.Exists(Path.Combine(BuildsDir, v))) Files.TryDelete(f);
			}
		}
	}

	// A failed relay connection: the HTTP status (0 if there is none)
	// and a message.
	internal sealed class RelayException : Exception
	{
		public readonly int Status;
		public RelayException(int status, string message) : base(message) { Status = status; }
	}

	internal static class Relay
	{
		public const int ConnectTimeoutMs = 10000;

		static readonly System.Text.RegularExpressions.Regex StatusRx =
			new System.Text.RegularExpressions.Regex(@"status code '?(\d{3})");

		public static Uri Url(Uri server, string pathAndQuery)
		{ return new Uri((server.Scheme == "https" ? "wss://" : "ws://") + server.Authority + pathAndQuery); }

		// Aborts and disposes a socket, ignoring any errors.
		public static void Abort(System.Net.WebSockets.ClientWebSocket ws)
		{
			if (ws == null) return;
			try { ws.Abort(); }      catch { }
			try { ws.Dispose(); }    catch { }
		}
		public static void Observe(System.Threading.Tasks.Task t)
		{
			// Reading Exception marks a faulted task as observed, so an abandoned connect doesn't
			// leave an unobserved exception behind.
			t.ContinueWith(delegate(System.Threading.Tasks.Task x) { var _ = x.Exception; },
				System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
		}

		// 0 if there is no HTTP status in the exception chain
		public static int StatusOf(Exception e)
		{
			// Walks the inner-exception chain, taking the first HTTP response status or a
			// three-digit "status code" in a message, such as "status code '404".
			for (Exception c = e; c != null; c = c.InnerException)
			{
				var w = c as System.Net.WebException;
				if (w != null)
				{
					var r = w.Response as System.Net.HttpWebResponse;
					if (r != null) return (int)r.StatusCode;
				}
				var m = StatusRx.Match(c.Message ?? "");
				if (m.Success) return int.Parse(m.Groups[1].Value);
			}
			return 0;
		}

		// Connect and ws:// upgrade, bounded by ConnectTimeoutMs. Throws
		// RelayException on failure, with the HTTP status when there is one.
		public static async System.Threading.Tasks.Task<System.Net.WebSockets.ClientWebSocket> Connect(Uri url, CancellationToken ct)
		{
			var ws = new System.Net.WebSockets.ClientWebSocket();
			System.Threading.Tasks.Task open;
			// ConnectAsync gets no token, so the caller's token limits only the wait, and a
			// synchronous throw still disposes the socket.
			try { open = ws.ConnectAsync(url, CancellationToken.None); }
			catch (Exception e) { Abort(ws); throw new RelayException(StatusOf(e), e.Message); }
			// The delay finishes early, as cancelled, when ct is cancelled, so this wakes on
			// success, failure, timeout or cancellation.
			var first = await System.Threading.Tasks.Task.WhenAny(open, System.Threading.Tasks.Task.Delay(ConnectTimeoutMs, ct)).ConfigureAwait(false);
			if (first != open)
			{
				// After aborting, cancellation surfaces as OperationCanceledException, and only a
				// real timeout becomes a RelayException with status 0.
				Abort(ws); Observe(open); ct.ThrowIfCancellationRequested();
				throw new RelayException(0, "timed out connecting to " + url.AbsolutePath);
			}
			Exception bad = null;
			try { await open.ConfigureAwait(false); }
			catch (Exception e)      { bad = e; }
			if (bad != null)
			{
				Abort(ws);
				int code = StatusOf(bad);
				// The inner exception's message is preferred because it usually holds the socket
				// or HTTP cause.
				string detail = bad.InnerException != null ? bad.InnerException.Message : bad.Message;
				throw new RelayException(code, (code > 0 ? "HTTP " + code : "can't connect") + " for " + url.AbsolutePath + ": " + detail);
			}
			return ws;
		}
	}
}

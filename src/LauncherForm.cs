/*
 * Runs an update as soon as the window shows, then lets the player start the game or attach to a
 * copy already running from the builds folder. Background work, such as the updater, the process
 * start and the bridge callbacks, posts back through Ui, which drops calls once the form is
 * closing. While a game is attached, a 500 ms timer polls the clipboard. A copied address-and-code
 * invite is cut down to its bare code and starts hosting that code, and the same tick also notices
 * when the game exits. Joining stops any host, opens a guest bridge and puts a local reply on the
 * clipboard. Game exit or window close stops both bridges, but closing leaves the game running.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Deckwreck
{
    internal sealed class LauncherForm : Form
    {
        static readonly Color Bg = Color.FromArgb(22, 24, 29);
        static readonly Color Fg = Color.FromArgb(234, 236, 241);
        static readonly Color Dim = Color.FromArgb(150, 156, 168);
        static readonly Color Field = Color.FromArgb(38, 41, 49);
        static readonly Color Accent = Color.FromArgb(46, 160, 67);
        static readonly Color Neutral = Color.FromArgb(58, 63, 74);
        static readonly Regex InviteRx = new Regex(@"^\s*[0-9]{1,3}(\.[0-9]{1,3}){3}\s*/\s*([0-9]{6})\s*$");

        // Where a guest goes, so they know what to do with the code.
        const string GuestHelp = "In the game: Play a friend, Join a match, Paste invite, Join";

        readonly Options opts; readonly string root; readonly Log log;
        readonly Uri server;
        readonly Label status, lobby;
        readonly ProgressBar bar;
        readonly Button play, retry, join;
        readonly TextBox codeBox;
        readonly Timer clipTimer;
        /// <summary>
        /// Cancelled on close; the updater gets its token and Ui checks it, so no callback touches
        /// the form afterwards.
        /// </summary>
        readonly System.Threading.CancellationTokenSource life = new System.Threading.CancellationTokenSource();

        /// <summary>
        /// Set by the updater's early callback or its result; Play stays disabled while it is null.
        /// </summary>
        InstallInfo installed;
        bool updating, starting;
        System.Diagnostics.Process game;
        HostBridge host;
        GuestBridge guest;
        /// <summary>
        /// lastClipText is the last clipboard text seen or written, so each change is handled once;
        /// pendingClip is text still waiting to be written because the clipboard was busy.
        /// </summary>
        string lastClipText, pendingClip;
        /// <summary>
        /// Shown by ShowLobby when neither bridge exists; cleared at the start of each join
        /// attempt.
        /// </summary>
        string guestError;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, string lParam);

        public LauncherForm(Options opts, string root, Log log)
        {
            this.opts = opts; this.root = root; this.log = log;
            server = opts.ServerUri;

            Text = "Deckwreck";
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 232);
            BackColor = Bg; ForeColor = Fg;
            Font = new Font("Segoe UI", 9f);

            status = new Label { Location = new Point(14, 14), Size = new Size(252, 20), ForeColor = Dim, AutoEllipsis = true, Text = "Checking for updates" };
            retry = MakeButton("Retry", Neutral, new Font("Segoe UI", 9f));
            retry.Location = new Point(272, 8);
            retry.Size = new Size(74, 30);
            retry.Visible = false;
            retry.Click += delegate { StartUpdate(); };

            // Maximum 1000 matches the per-mille value computed in StartUpdate's progress
            // callback.
            bar = new ProgressBar { Location = new Point(14, 40), Size = new Size(332, 6), Maximum = 1000, Visible = false };

            play = MakeButton("Play", Accent, new Font("Segoe UI", 18f, FontStyle.Bold));
            play.Location = new Point(14, 54);
            play.Size = new Size(332, 64);
            play.Enabled = false;
            play.Click += delegate { OnPlay(); };

            codeBox = new TextBox { Location = new Point(14, 134), Size = new Size(204, 36), Font = new Font("Segoe UI", 14f), MaxLength = 40, BackColor = Field, ForeColor = Fg, BorderStyle = BorderStyle.FixedSingle, AccessibleName = "Join code" };
            // Enter joins like the button; suppressing the key press keeps it from reaching the
            // text box.
            codeBox.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; OnJoin(); } };

            join = MakeButton("Join", Neutral, new Font("Segoe UI", 11f, FontStyle.Bold));
            join.Location = new Point(226, 133);
            join.Size = new Size(120, 34);
            join.Click += delegate { OnJoin(); };

            lobby = new Label { Location = new Point(14, 180), Size = new Size(332, 44), ForeColor = Dim, Text = "No lobby" };

            Controls.AddRange(new Control[] { status, retry, bar, play, codeBox, join, lobby });

            clipTimer = new Timer { Interval = 500 };
            clipTimer.Tick += delegate { WatchClipboard(); };
        }

        private static Button MakeButton(string text, Color back, Font font)
        {
            return new Button
            {
                Text = text, Font = font,
                FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 },
                BackColor = back, ForeColor = Color.White,
                Cursor = Cursors.Hand, UseVisualStyleBackColor = false
            };
        }

        /// <summary>
        /// Runs whenever the handle is created, so the message carrying the "Join code" text is
        /// sent again if the handle is ever recreated.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            SendMessage(codeBox.Handle, 0x1501, new IntPtr(1), "Join code");
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            StartUpdate();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Cancelling first stops the updater and makes Ui drop any callbacks still queued by
            // background work.
            life.Cancel();
            clipTimer.Stop();
            StopHost();
            StopGuest();
            // Only the bridges are stopped; the game process is left alone.
            log.Write("window closed" + (GameRunning ? "; the game keeps running" : ""));
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Posts the action to the UI thread without waiting; the InvalidOperationException
        /// BeginInvoke throws when no handle exists is ignored.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed || life.IsCancellationRequested) return;
            try { BeginInvoke(a); } catch (InvalidOperationException) { }
        }

        private bool GameRunning
        {
            // HasExited can throw for a process that can't be queried; that counts as not running.
            get { try { return game != null && !game.HasExited; } catch { return false; } }
        }

        private void RefreshPlay()
        {
            if (GameRunning) { play.Text = "Running"; play.Enabled = false; return; }
            if (starting) { play.Text = "Starting"; play.Enabled = false; return; }
            play.Text = "Play";
            play.Enabled = installed != null;
        }

        /// <summary>
        /// Below 10 MiB one decimal is shown, above it none: 5,242,880 bytes gives "5.0",
        /// 52,428,800 gives "50".
        /// </summary>
        private static string Mb(long bytes)
        {
            double mb = bytes / 1048576.0;
            return mb.ToString(bytes < 10485760L ? "0.0" : "0");
        }

        private async void StartUpdate()
        {
            // Guards against overlapping runs from Retry; the finally below resets it whatever the
            // outcome.
            if (updating) return;
            updating = true;
            retry.Visible = false;
            status.Text = "Checking for updates";

            var u = new Updater(server, root, log, true, life.Token);
            u.Status = s => Ui(delegate { status.Text = s; });
            // Takes the first install the updater reports only if none is known yet, so Play can
            // be enabled before the update finishes.
            u.Installed = i => Ui(delegate { if (i != null && installed == null) { installed = i; RefreshPlay(); } });
            u.Progress = (done, total) => Ui(delegate
            {
                bar.Visible = true;
                // Per-mille of bytes done, capped at 1000: 250 of 1000 bytes gives 250; a total of
                // 0 shows a full bar.
                bar.Value = total > 0 ? (int)Math.Min(1000L, done * 1000L / total) : 1000;
                status.Text = "Downloading " + Mb(done) + " of " + Mb(total) + " MB";
            });

            InstallInfo result = null;
            Exception failure = null;
            try { result = await Task.Run(() => u.Run()); }
            catch (Exception e) { failure = e; }
            finally { updating = false; }
            // The form may have closed during the await; no control may be touched then.
            if (IsDisposed || life.IsCancellationRequested) return;
            bar.Visible = false;

            // The updater replaced the launcher itself, so this window closes.
            if (u.SelfUpdated) { Close(); return; }

            if (failure != null)
            {
                var ue = failure as UpdateException;
                log.Write("update failed: " + failure.Message);
                // With an existing install a network failure only reads Offline, and RefreshPlay
                // below keeps Play enabled.
                if (ue != null && ue.Code == ExitCode.Network) status.Text = installed != null ? "Offline" : "Can't reach the server";
                else if (ue != null && ue.Code == ExitCode.Verify) status.Text = "Download was damaged";
                else if (ue != null && ue.Code == ExitCode.Files) status.Text = "Can't write the game files";
                else status.Text = "Update failed";
                retry.Visible = true;
                RefreshPlay();
                return;
            }

            installed = result;
            status.Text = string.IsNullOrEmpty(u.Label) ? "Up to date" : "Up to date · " + u.Label;
            RefreshPlay();
        }

        private async void OnPlay()
        {
            if (GameRunning || starting || installed == null) return;
            starting = true;
            RefreshPlay();

            var inst = installed;
            System.Diagnostics.Process p = null;
            string error = null;
            await Task.Run(delegate
            {
                try
                {
                    // Launched outside the launcher: don't start a second copy.
                    p = FindRunningGame(inst);
                    if (p != null) return;
                    var psi = new System.Diagnostics.ProcessStartInfo(inst.ExePath);
                    psi.WorkingDirectory = inst.BuildDir;
                    psi.UseShellExecute = false;
                    p = System.Diagnostics.Process.Start(psi);
                }
                catch (Exception e) { error = e.Message; }
            });

            // p is null when no running copy was found and the start threw, with error holding the
            // message.
            starting = false;
            if (IsDisposed) return;
            if (p == null)
            {
                log.Write("could not start the game: " + error);
                status.Text = "Could not start the game";
                RefreshPlay();
                return;
            }
            log.Write("game started, pid " + p.Id);
            AttachGame(p);
        }

        // A running instance of this game out of our own builds folder, if there is one.
        private System.Diagnostics.Process FindRunningGame(InstallInfo inst)
        {
            // The trailing separator keeps a sibling folder whose name merely begins with builds
            // from matching.
            string wanted = Path.Combine(root, "builds") + Path.DirectorySeparatorChar;
            string name = Path.GetFileNameWithoutExtension(inst.ExePath);
            foreach (var p in System.Diagnostics.Process.GetProcessesByName(name))
            {
                try
                {
                    // MainModule throws for processes whose modules can't be read; the empty catch
                    // skips them.
                    if (!p.HasExited && p.MainModule.FileName.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)) return p;
                }
                catch { }
            }
            return null;
        }

        private void AttachGame(System.Diagnostics.Process p)
        {
            game = p;
            try
            {
                // Without exit events, the clipboard timer's tick notices the exit through
                // GameRunning instead.
                p.EnableRaisingEvents = true;
                p.Exited += delegate { Ui(delegate { OnGameExited(p); }); };
            }
            catch (Exception e)
            {
                log.Write("can't watch the game process (" + e.Message + "); polling instead");
            }
            // Cleared so clipboard text copied before this game started is checked on the first
            // tick.
            lastClipText = null;
            clipTimer.Start();
            RefreshPlay();
            // If the event fires as well, the ReferenceEquals check in OnGameExited makes the
            // second call do nothing.
            if (p.HasExited) OnGameExited(p); // exited between the two lines above
        }

        private void OnGameExited(System.Diagnostics.Process p)
        {
            // Ignores exits of a process that is no longer the attached game, and repeat calls for
            // the same one.
            if (!ReferenceEquals(game, p)) return;
            log.Write("game exited");
            game = null;
            clipTimer.Stop();
            StopHost();
            StopGuest();
            lobby.Text = "No lobby";
            RefreshPlay();
        }

        private void WatchClipboard()
        {
            // A pending write is retried first, even after the game has exited, so a join reply is
            // not lost.
            if (pendingClip != null && TrySetClipboard(pendingClip)) pendingClip = null;
            if (game != null && !GameRunning) OnGameExited(game);
            // Without a game the timer keeps ticking only while a write is still pending.
            if (!GameRunning) { if (pendingClip == null) clipTimer.Stop(); return; }

            string txt;
            try
            {
                // Clipboard access throws while another program holds it; that tick is skipped and
                // the next one retries.
                if (!Clipboard.ContainsText()) return;
                txt = Clipboard.GetText();
            }
            catch { return; }
            // Unchanged text, including text this launcher wrote itself, is handled only once.
            if (txt == lastClipText) return;
            lastClipText = txt;

            if (guest != null) return; // pasting there isn't an invite for this person
            var m = InviteRx.Match(txt);
            if (!m.Success) return;
            string ours = m.Groups[2].Value;
            // The invite is replaced on the clipboard by its bare code; pendingClip keeps it if
            // the clipboard is busy.
            pendingClip = ours;
            if (TrySetClipboard(ours)) pendingClip = null;

            // Copying the same invite again keeps the current host; a different code restarts it.
            if (host == null || host.Code != ours) StartHost(ours);
        }

        private bool TrySetClipboard(string text)
        {
            // Recording the written text stops the next tick treating it as a new copy.
            try { Clipboard.SetText(text); lastClipText = text; return true; }
            catch { return false; }
        }

        private void StartHost(string code)
        {
            StopHost();
            log.Write("hosting code " + code);
            host = new HostBridge(server, code, opts.GamePort, log);
            // Bridge changes go through Ui before ShowLobby touches the label.
            host.Changed = delegate { Ui(ShowLobby); };
            host.Start();
            ShowLobby();
        }

        private void StopHost()
        {
            if (host == null) return;
            host.Stop();
            host = null;
        }

        private void StopGuest()
        {
            if (guest == null) return;
            guest.Stop();
            guest = null;
            join.Text = "Join";
        }

        private void ShowLobby()
        {
            if (host != null)
            {
                int n = host.Guests;
                string st = host.State;
                // Shows the guest count once the state is open or anyone has joined, else the raw
                // state: state open with 1 guest gives "Code 123456 · 1 friend".
                lobby.Text = "Code " + host.Code + " · " + (st == "open" || n > 0 ? n + (n == 1 ? " friend" : " friends") : st);
                return;
            }
            // Falls back to GuestHelp until the guest bridge sets a message.
            if (guest != null) { lobby.Text = guest.Message ?? GuestHelp; return; }
            lobby.Text = guestError ?? "No lobby";
        }

        private void OnJoin()
        {
            guestError = null;
            if (guest != null)
            {
                log.Write("left " + guest.Code);
                StopGuest();
                ShowLobby();
                return;
            }

            join.Enabled = false;
            string raw = codeBox.Text ?? "";
            var m = InviteRx.Match(raw);
            // Accepts a full invite or a code typed with spaces or dashes: "123-456" becomes
            // "123456".
            string c = m.Success ? m.Groups[2].Value : Regex.Replace(raw, @"[\s\-]", "");
            // Anything but exactly six digits, such as "12345" or "1234567", is rejected.
            if (!Regex.IsMatch(c, @"^[0-9]{6}\z"))
            {
                lobby.Text = "Enter the 6-digit code";
                join.Enabled = true;
                codeBox.Focus();
                return;
            }
            codeBox.Text = c;

            StopHost();                 // no game connects to a local listener while hosting
            var g = new GuestBridge(server, c, opts.ListenPort, log);
            string startError;
            // On failure the bridge is never assigned, and the error stays visible through
            // guestError.
            if (!g.Start(out startError))
            {
                // The "in use" answer is shown as a local hosting conflict; any other text is
                // reported as it is.
                guestError = startError == "in use" ? "The game is already hosting on this PC" : "Can't open a local port: " + startError;
                join.Enabled = true;
                ShowLobby();
                return;
            }
            g.Changed = delegate { Ui(ShowLobby); };
            guest = g;
            // Written to the clipboard in invite format, pointing at this PC, for pasting in the
            // game as GuestHelp describes.
            string reply = "127.0.0.1 / " + c;
            log.Write("joining " + c);

            // If the clipboard is busy, the timer retries the write even when no game is attached.
            if (!TrySetClipboard(reply)) { pendingClip = reply; clipTimer.Start(); }
            join.Text = "Leave";
            join.Enabled = true;
            ShowLobby();
        }
    }
}

/*
 * Runs the host end of a relay bridge on thread-pool tasks. Start launches a loop that keeps a
 * control WebSocket registered under the host code, retrying with doubling delays, until Stop
 * cancels the shared token. Each complete text message on the control socket is parsed as a small
 * JSON object. A "guest" message with a valid id starts a separate pipe task that opens its own
 * relay socket, connects to the game on loopback and hands both ends to Pump. State and the guest
 * count are written from these background tasks, and each change is announced through Changed.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Deckwreck
{
    // The host side of a bridge. The bridge keeps one control socket registered with the relay under the host's code and, for each guest, opens a pipe to the local game, passing its traffic byte for byte.
    internal sealed class HostBridge
    {
        private readonly Uri server;
        private readonly string code;
        private readonly int gamePort;
        private readonly Log log;
        /// <summary>
        /// One token source is shared by the loop and every pipe, so Stop ends the control socket
        /// and all guest pipes together; nothing here creates a new one, so a stopped bridge stays
        /// stopped.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private int guests;
        public volatile string State = "connecting";
        /// <summary>
        /// Starts as an empty delegate so callers never need a null check; it is invoked on
        /// thread-pool threads, not the thread that called Start.
        /// </summary>
        public Action Changed = () => { };
        private static readonly Regex IdRx = new Regex("^[0-9A-Fa-f]{16}\\z");

        public HostBridge(Uri server, string code, int gamePort, Log log)
        {
            this.server = server;
            this.code = code;
            this.gamePort = gamePort;
            this.log = log;
        }

        public string Code { get { return code; } }
        /// <summary>
        /// Paired with the Interlocked updates in Pipe so readers on other threads see the current
        /// count.
        /// </summary>
        public int Guests { get { return Thread.VolatileRead(ref guests); } }

        public void Start()
        {
            log.Write("host " + code + ": starting, game port " + gamePort + ", relay " + Relay.Url(server, "/"));
            Task.Run(Loop);
        }

        public void Stop()
        {
            cts.Cancel();
        }

        private void SetState(string s)
        {
            State = s;
            Changed();
        }

        // Opens the control socket and keeps it open, reopening it - with the same code - whenever the relay drops it.
        private async Task Loop()
        {
            var token = cts.Token;
            // Delays run 1000, 2000, 4000, 8000 ms, then 16000 is capped to 15000; a successful
            // connect resets it to 1000.
            var backoff = 1000;
            while (!token.IsCancellationRequested)
            {
                ClientWebSocket ws = null;
                try
                {
                    ws = await Relay.Connect(Relay.Url(server, "/relay/host?code=" + code), token).ConfigureAwait(false);
                    backoff = 1000;
                    // Control receives with CancellationToken.None, so Stop reaches a blocked
                    // receive only through this registration aborting the socket.
                    var cancel = token.Register(() => Relay.Abort(ws));
                    try { await Control(ws, token).ConfigureAwait(false); }
                    finally { cancel.Dispose(); }
                    if (!token.IsCancellationRequested)
                    {
                        log.Write("host " + code + ": control socket closed by the relay");
                    }
                }
                catch (RelayException ex)
                {
                    log.Write("host " + code + ": " + ex.Message);
                    // A 409 or 503 status sets a specific state that the check below leaves in
                    // place during the wait; any other status shows "reconnecting".
                    SetState(ex.Status == 409 ? "code in use" : ex.Status == 503 ? "relay busy" : "reconnecting");
                }
                catch (Exception ex)
                {
                    if (!token.IsCancellationRequested)
                    {
                        log.Write("host " + code + ": control socket lost: " + ex.Message);
                    }
                }
                // Runs after every attempt, whether Connect failed, Control threw or the relay
                // closed the socket.
                Relay.Abort(ws);
                if (token.IsCancellationRequested) { break; }
                // Only "open" and "connecting" are replaced, so "code in use" or "relay busy"
                // stays visible while the loop waits to retry.
                if (State == "open" || State == "connecting") { SetState("reconnecting"); }
                try { await Task.Delay(backoff, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
                backoff = Math.Min(backoff * 2, 15000);
            }
            log.Write("host " + code + ": stopped");
        }

        private async Task Control(ClientWebSocket ws, CancellationToken ct)
        {
            var buf = new byte[8192];
            var text = new MemoryStream();
            while (true)
            {
                // A Close frame ends Control normally, which sends the loop into its retry delay.
                var r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) { break; }
                // A byte cap keeps a misbehaving control peer from buffering an unbounded text message.
                if (text.Length + r.Count > 65536) { throw new IOException("control message too large"); }
                text.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) { continue; }
                // Binary messages are assembled and counted against the cap but then discarded;
                // only text is handled.
                if (r.MessageType == WebSocketMessageType.Text) { Handle(Encoding.UTF8.GetString(text.ToArray()), ct); }
                text.SetLength(0);
            }
        }

        private void Handle(string text, CancellationToken ct)
        {
            // Text that yields no object leaves t null, so the message matches no branch and is
            // ignored.
            var m = Json.TryObject(text);
            var t = m == null ? null : Json.OptStr(m, "t");
            if (t == "open")
            {
                log.Write("host " + code + ": lobby open");
                SetState("open");
                return;
            }
            if (t == "guest")
            {
                var id = Json.OptStr(m, "id");
                // The 16-hex-digit check with \z rejects a trailing newline that $ would allow,
                // before the id goes into a URL and the log.
                if (id == null || !IdRx.IsMatch(id))
                {
                    log.Write("host " + code + ": bad guest id");
                    return;
                }
                log.Write("host " + code + ": guest " + id + " arrived");
                // The pipe gets the loop token rather than one tied to this control socket, so
                // guests keep running if the control socket drops and stop only on their own or on
                // Stop.
                Task.Run(() => Pipe(id, ct));
                return;
            }
            if (t == "gone")
            {
                // Only logged; the guest count falls when that guest's Pipe finishes.
                log.Write("host " + code + ": guest " + Json.OptStr(m, "id") + " gone");
            }
        }

        // A guest: a throwaway pipe socket, then a loopback connection to the game. The game connection has a deadline, so one that never answers does not leak as a guest the game never sees.
        private async Task Pipe(string id, CancellationToken ct)
        {
            ClientWebSocket ws = null;
            TcpClient tcp = null;
            var counted = false;
            try
            {
                ws = await Relay.Connect(Relay.Url(server, "/relay/pipe?code=" + code + "&id=" + Uri.EscapeDataString(id)), ct).ConfigureAwait(false);
                tcp = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                var connect = tcp.ConnectAsync(System.Net.IPAddress.Loopback, gamePort);
                // If Stop cancels the delay, WhenAny returns the delay task, the timeout is
                // thrown, and the catch below stays silent because the token is cancelled.
                var done = await Task.WhenAny(connect, Task.Delay(10000, ct)).ConfigureAwait(false);
                if (done != connect)
                {
                    Relay.Observe(connect);
                    throw new TimeoutException("the game did not accept a connection on port " + gamePort);
                }
                await connect.ConfigureAwait(false);
                // A guest is counted only after the game accepts the connection; counted makes the
                // finally undo exactly this increment.
                Interlocked.Increment(ref guests);
                counted = true;
                Changed();
                log.Write("host " + code + ": guest " + id + " connected to the game");
                await Pump.Run(tcp, ws, ct, log, "host " + code + " pipe " + id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                if (!ct.IsCancellationRequested)
                {
                    log.Write("host " + code + ": pipe " + id + " failed: " + ex.Message);
                }
            }
            finally
            {
                Relay.Abort(ws);
                if (tcp != null) { tcp.Close(); }
                if (counted)
                {
                    Interlocked.Decrement(ref guests);
                    Changed();
                }
            }
        }
    }
}

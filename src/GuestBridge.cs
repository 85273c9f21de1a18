/*
 * Accepts the game's TCP connections on a loopback port and carries each one to a lobby host
 * through the relay, with one WebSocket per connection. Start checks the port, binds the listener
 * and launches AcceptLoop, which hands each accepted socket to Handle on the thread pool. Handle
 * joins the lobby by code, waits for the relay's ready message, then passes the socket pair to
 * Pump.Run. The handlers share the active count and the status text, which SetMessage publishes
 * through Changed. Stop cancels the shared token and stops the listener, which ends the accept
 * loop.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Deckwreck
{
    // Guest side: points the game's LAN finder at this machine.
    internal sealed class GuestBridge
    {
        private readonly Uri server;
        private readonly string code;
        private readonly int port;
        private readonly Log log;
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        private TcpListener listener;
        /// <summary>
        /// Number of connections that got past the ready handshake. It is changed only with
        /// Interlocked and read through Active.
        /// </summary>
        private int active;
        private int nextId;

        public volatile string Message;
        /// <summary>
        /// Starts as a no-op so SetMessage can call it without a null check. It runs on whichever
        /// pool thread set the message.
        /// </summary>
        public Action Changed = () => { };

        public GuestBridge(Uri server, string code, int port, Log log)
        {
            this.server = server;
            this.code = code;
            this.port = port;
            this.log = log;
        }

        public string Code { get { return code; } }
        public int Active { get { return Thread.VolatileRead(ref active); } }

        public bool Start(out string error)
        {
            error = null;
            try
            {
                // Refuses the port if something already listens on it on all addresses or on
                // loopback. A listener bound only to another address does not block it. If the
                // listeners can't be listed, that is only logged and binding is still tried.
                foreach (var ep in System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners())
                {
                    if (ep.Port != port) continue;
                    if (ep.Address.Equals(System.Net.IPAddress.Any) || ep.Address.Equals(System.Net.IPAddress.IPv6Any) ||
                        System.Net.IPAddress.IsLoopback(ep.Address))
                    {
                        error = "in use";
                        log.Write("guest " + code + ": something already listens on port " + port + " (" + ep + ")");
                        return false;
                    }
                }
            }
            catch (Exception e) { log.Write("guest " + code + ": could not list listeners: " + e.Message); }
            try
            {
                listener = new TcpListener(System.Net.IPAddress.Loopback, port);
                // Exclusive use makes the bind fail rather than share the port with another
                // socket.
                listener.ExclusiveAddressUse = true;
                listener.Start();
            }
            catch (SocketException e)
            {
                // A busy or forbidden port becomes the exact string "in use", which Headless.Guest
                // compares against to print its port message.
                error = e.SocketErrorCode == SocketError.AddressAlreadyInUse || e.SocketErrorCode == SocketError.AccessDenied ? "in use" : e.Message;
                log.Write("guest " + code + ": can't listen on 127.0.0.1:" + port + ": " + e.Message);
                return false;
            }
            log.Write("guest " + code + ": listening on 127.0.0.1:" + port + ", relay " + Relay.Url(server, "/"));
            Task.Run(AcceptLoop);
            return true;
        }

        public void Stop()
        {
            cts.Cancel();
            try { if (listener != null) listener.Stop(); } catch { }
        }

        private void SetMessage(string s)
        {
            Message = s;
            Changed();
        }

        private async Task AcceptLoop()
        {
            while (!cts.IsCancellationRequested)
            {
                TcpClient c;
                try { c = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception e)
                {
                    // Stop makes the pending accept throw. With the token cancelled, that is
                    // expected and is not logged, and either way the loop ends.
                    if (!cts.IsCancellationRequested) log.Write("guest " + code + ": accept failed: " + e.Message);
                    break;
                }
                int n = Interlocked.Increment(ref nextId);
                Task t = Task.Run(() => Handle(c, n));
                Relay.Observe(t);
            }
        }

        // Each game connection gets its own relay channel.
        private async Task Handle(TcpClient c, int n)
        {
            var ct = cts.Token;
            ClientWebSocket ws = null;
            bool connected = false;
            string tag = "guest " + code + " conn " + n;
            try
            {
                c.NoDelay = true;
                log.Write(tag + ": game connected, joining");
                // Only a connection that finds no active ones shows Connecting, so a later one
                // does not hide an existing Connected status.
                if (Active == 0) SetMessage("Connecting to " + code);
                try { ws = await Relay.Connect(Relay.Url(server, "/relay/join?code=" + code), ct).ConfigureAwait(false); }
                catch (RelayException e)
                {
                    log.Write(tag + ": " + e.Message);
                    // The relay's HTTP status picks the text: 404 means no lobby, 409 a full
                    // lobby, 429 too many tries, and anything else an unreachable relay.
                    SetMessage(e.Status == 404 ? "No lobby with that code" :
                               e.Status == 409 ? "Lobby is full" :
                               e.Status == 429 ? "Too many tries, wait a minute" :
                               "Can't reach the relay");
                    return;
                }
                if (!await WaitReady(ws, ct).ConfigureAwait(false))
                {
                    log.Write(tag + ": host did not answer");
                    SetMessage("The host did not answer");
                    return;
                }
                // A connection is counted only after ready. The connected flag records this, so
                // finally decrements only connections that were counted.
                Interlocked.Increment(ref active);
                connected = true;
                log.Write(tag + ": ready");
                SetMessage("Connected to " + code);
                await Pump.Run(c, ws, ct, log, tag).ConfigureAwait(false);
            }
            catch (Exception e) { if (!ct.IsCancellationRequested) log.Write(tag + ": " + e.Message); }
            finally
            {
                Relay.Abort(ws);
                try { c.Close(); } catch { }
                // Disconnected shows only when the last counted connection ends, never after Stop.
                // For example, going from two active connections to one shows nothing.
                if (connected && Interlocked.Decrement(ref active) == 0 && !ct.IsCancellationRequested)
                    SetMessage("Disconnected from " + code);
            }
        }

        // Waits up to 10 seconds for the relay's {"t":"ready"} text message.
        private static async Task<bool> WaitReady(ClientWebSocket ws, CancellationToken ct)
        {
            // ReadUntilReady takes no token, so the timeout and cancellation are enforced here by
            // racing it against the delay.
            Task<bool> read = ReadUntilReady(ws);
            // Cancelling ct completes the delay task too, so Stop also makes this return false.
            Task done = await Task.WhenAny(read, Task.Delay(10000, ct)).ConfigureAwait(false);
            if (!ReferenceEquals(done, read)) { Relay.Abort(ws); Relay.Observe(read); return false; }
            return await read.ConfigureAwait(false);
        }

        /// <summary>
        /// Collects text frames into whole messages and returns true at the first JSON object whose
        /// t field is ready. Other messages are dropped and binary frames are skipped. A close, or
        /// a message over 64 KiB, returns false.
        /// </summary>
        private static async Task<bool> ReadUntilReady(ClientWebSocket ws)
        {
            var buf = new byte[4096];
            var msg = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) return false;
                if (r.MessageType != WebSocketMessageType.Text) continue;
                // The check runs before writing, so 16 full 4096-byte frames (65,536 bytes) pass,
                // but any further byte fails.
                if (msg.Length + r.Count > 65536) return false;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var j = Json.TryObject(Encoding.UTF8.GetString(msg.ToArray()));
                msg.SetLength(0);
                if (j != null && Json.OptStr(j, "t") == "ready") return true;
            }
        }
    }
}

/*
 * Copies bytes between a TCP stream and a web socket in both directions until one side finishes,
 * then shuts down the other side and logs why it ended and how much moved. Run starts two copy
 * loops that share a byte-count array and a one-slot send lock, and whichever loop ends first
 * decides the reason string. CloseOutput takes that same lock, so a close frame is never sent
 * while a data send is in flight. The finally block repeats the teardown, so it also happens when
 * an await throws.
 */
using System;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Deckwreck {
    internal static class Pump {
        // One connection end to end: TCP up / WebSocket down, then back. Ends when either side
        // does; sockets are aborted rather than closed because ClientWebSocket refuses dispose
        // while the close handshake is still pending, and nobody is left to answer it.
        public static async Task Run(TcpClient tcp, ClientWebSocket ws, CancellationToken stop, Log log, string tag) {
            NetworkStream stream = tcp.GetStream();
            // ClientWebSocket allows only one send at a time, and both TcpToWs and CloseOutput
            // send, so they take turns through this lock.
            SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
            // counts[0] holds bytes sent from the game to the relay and counts[1] holds bytes sent
            // back; the loops may run on different threads, so updates and reads go through
            // Interlocked.
            long[] counts = new long[2];
            // Cancelling stop closes the TCP client while reads are pending, which makes them fail
            // and ends the loops.
            CancellationTokenRegistration reg = stop.Register(delegate() { Relay.Abort(ws); CloseTcp(tcp); });
            // The value stays "?" only if an await throws before either loop is seen to finish.
            string why = "?";
            try {
                Task t1 = TcpToWs(stream, ws, sendLock, counts);
                Task t2 = WsToTcp(ws, stream, counts);
                Task done = await Task.WhenAny(t1, t2).ConfigureAwait(false);
                if (done == t1) {
                    why = t1.IsFaulted ? "game side error" : "game side closed";
                    await CloseOutput(ws, sendLock).ConfigureAwait(false);
                    // After the game closes, the relay gets up to two seconds to deliver its
                    // remaining data and close before both sides are forced down.
                    await Task.WhenAny(t2, Task.Delay(2000)).ConfigureAwait(false);
                } else {
                    why = t2.IsFaulted ? "relay error" : "relay closed";
                    await CloseOutput(ws, sendLock).ConfigureAwait(false);
                    // Half-closing the send side lets the game read any buffered data and then see
                    // end of stream; errors are ignored because the socket may already be gone.
                    try { tcp.Client.Shutdown(SocketShutdown.Send); } catch { }
                }
                Relay.Abort(ws);
                CloseTcp(tcp);
                // Waiting for both loops means neither still runs when the counts are logged;
                // their faults after teardown are expected and swallowed.
                try { await Task.WhenAll(t1, t2).ConfigureAwait(false); } catch { }
            } finally {
                reg.Dispose();
                Relay.Abort(ws);
                CloseTcp(tcp);
                log.Write(tag + ": closed (" + why + "), sent " + Interlocked.Read(ref counts[0]) + " bytes, received " + Interlocked.Read(ref counts[1]) + " bytes");
            }
        }

        private static void CloseTcp(TcpClient tcp) {
            try { tcp.Close(); } catch { }
        }

        private static async Task TcpToWs(NetworkStream stream, ClientWebSocket ws, SemaphoreSlim sendLock, long[] counts) {
            byte[] buf = new byte[16384];
            while (true) {
                int n = await stream.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false);
                // A zero-byte read means the game closed its side, so the loop ends and Run
                // reports "game side closed".
                if (n <= 0) return;
                await sendLock.WaitAsync().ConfigureAwait(false);
                try {
                    await ws.SendAsync(new ArraySegment<byte>(buf, 0, n), WebSocketMessageType.Binary, true, CancellationToken.None).ConfigureAwait(false);
                } finally {
                    sendLock.Release();
                }
                // Bytes are counted only after the send returns, so a failed send is not counted.
                Interlocked.Add(ref counts[0], n);
            }
        }

        private static async Task WsToTcp(ClientWebSocket ws, NetworkStream stream, long[] counts) {
            byte[] buf = new byte[65536];
            while (true) {
                WebSocketReceiveResult r = await ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) return;
                // Text and empty frames are dropped, and fragments are written as they arrive, so
                // a 100000-byte message is written as 65536 bytes and then 34464 bytes.
                if (r.MessageType != WebSocketMessageType.Binary || r.Count <= 0) continue;
                await stream.WriteAsync(buf, 0, r.Count).ConfigureAwait(false);
                Interlocked.Add(ref counts[1], r.Count);
            }
        }

        private static async Task CloseOutput(ClientWebSocket ws, SemaphoreSlim sendLock) {
            bool locked = false;
            try {
                // Bounded so a Send that never returned cannot hang the close.
                locked = await sendLock.WaitAsync(2000).ConfigureAwait(false);
                if (!locked) return;
                WebSocketState s = ws.State;
                // A close frame can be sent only from these two states, so in any other state the
                // method returns without sending one.
                if (s != WebSocketState.Open && s != WebSocketState.CloseReceived) return;
                // Not awaited past two seconds if the peer never answers.
                Task close = ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                Relay.Observe(close);
                await Task.WhenAny(close, Task.Delay(2000)).ConfigureAwait(false);
            } catch {
            } finally {
                if (locked) sendLock.Release();
            }
        }
    }
}

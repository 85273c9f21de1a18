/*
 * The command line's settings, filled in by Program and read by every mode.
 */
using System;

namespace Deckwreck
{
    internal sealed class Options
    {
        // The update server, which is also the relay; ends with '/' so relative paths resolve
        // under it.
        public Uri ServerUri = new Uri("http://localhost:8787/");
        // The code a --host or --guest run bridges; null in the other modes.
        public string BridgeHost, BridgeGuest;
        // The game's own port on this PC (host side) and the port a guest's game connects to.
        public int GamePort = 7777, ListenPort = 7777;
    }
}

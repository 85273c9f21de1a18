/*
 * Numeric outcome codes; the launcher form reads Network, Verify and Files from a failed update's
 * Code to choose its status message.
 */
namespace Deckwreck
{
    internal static class ExitCode
    {
        public const int Ok = 0;
        public const int Unexpected = 1;
        public const int Usage = 2;
        public const int Network = 3;
        public const int BadData = 4;
        public const int Verify = 5;       // download failed its own check
        public const int Files = 6;        // local files couldn't be written
        public const int PortInUse = 7;
        public const int Cancelled = 8;
    }
}

/*
 * A failed update with the exit code that tells why (src/ExitCode.cs): the window picks its status
 * text by Code and Headless.Update exits with it.
 */
using System;

namespace Deckwreck
{
    internal sealed class UpdateException : Exception
    {
        public readonly int Code;
        public UpdateException(int code, string message) : base(message) { Code = code; }
    }
}

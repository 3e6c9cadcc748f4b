/*
 * Declares two exception types: an IDS error with a message, and a bare cancellation signal.
 */
using System;

namespace IxtaTix
{
    public class IdsError : Exception
    {
        public IdsError(string m) : base(m) { }
    }

    public class CancelledException : Exception
    {
        public CancelledException() { }
    }
}

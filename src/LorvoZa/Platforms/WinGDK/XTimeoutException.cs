/*
 * Timeout exception that can carry a stack trace captured elsewhere. When one was given,
 * StackTrace returns it in place of the throw site's trace; otherwise it falls back to the base
 * trace.
 */
using System;

#nullable enable
namespace LorvoZa.Platforms.WinGDK
{
    public class XTimeoutException : System.TimeoutException
    {
        private readonly string? _capturedStackTrace;
        public override string? StackTrace => this._capturedStackTrace ?? base.StackTrace;

        public XTimeoutException(string message, string? capturedStackTrace) : base(message)
        {
            _capturedStackTrace = capturedStackTrace;
        }

        public XTimeoutException(string message) : base(message)
        {
        }

        public XTimeoutException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}

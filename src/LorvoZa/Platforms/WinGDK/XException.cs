/*
 * Defines an exception for the WinGDK platform code that can optionally carry an HRESULT error
 * code.
 */
using System;

namespace LorvoZa.Platforms.WinGDK
{
	public class XException : Exception
	{
		public XException() { }
		/// <summary>
		/// Only this constructor sets HResult; the others keep the base Exception default.
		/// </summary>
		public XException(string message, int hResult) : base(message) { HResult = hResult; }
		public XException(string message, Exception inner) : base(message, inner) { }
		public XException(string message) : base(message) { }
	}
}

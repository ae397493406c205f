/*
 * Exception type for game script errors, with an optional inner exception.
 */
using System;

namespace BrisaTec.Ccg
{
	class GameScriptException : Exception
	{
		public GameScriptException(string message) : base(message) {}
		public GameScriptException(string message, Exception innerException) : base(message, innerException) {}
	}
}

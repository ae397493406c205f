/*
 * Sends the project's log and assertion calls to Unity's Debug console. Every public entry point
 * ends in Report, which drops IGNORE-guarded calls and otherwise picks Debug.LogError, LogWarning
 * or Log by level. Format-style overloads accept a ParamGuard inside their params array. Guard
 * pulls the first one out to steer reporting, and SafeFormatArgs cuts it, plus anything after it,
 * from the text. Verify methods return their condition, so they can sit inside an if and log only
 * when it is false.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BrisaTec.Util
{
	public enum LogLevel
	{
		Verbose,
		Info,
		Event,
		Warning,
		Error,
		Fatal,
		/// <summary>
		/// INFO and WARNING share values with Info and Warning, so they compare and report exactly
		/// as those members do.
		/// </summary>
		INFO = Info,
		WARNING = Warning
	}

	public interface ILog
	{
		void Log(string format, params object[] args);
		void Log(LogLevel level, string format, params object[] args);
		void LogWarning(string format, params object[] args);
		void LogWarning<T1, T2>(string format, T1 first, T2 second);
		void LogError(string format, params object[] args);
		bool Verify(bool condition);
	}

	/// <summary>How a failed check is reported: IGNORE logs nothing, WarnAssert logs a warning, the rest an error.</summary>
	public struct ParamGuard
	{
		/// <summary>
		/// 0 for Default, None and Fail, 1 for WarnAssert, 2 for IGNORE; Verify and Report read
		/// only these three values.
		/// </summary>
		internal int Kind;

		/// <summary>
		/// All three are Kind 0, so a check under any of them reports at the call's own level.
		/// </summary>
		public static readonly ParamGuard Default = default, None = default, Fail = default;

		public static readonly ParamGuard WarnAssert = new ParamGuard { Kind = 1 };

		public static readonly ParamGuard IGNORE = new ParamGuard { Kind = 2 };
	}

	/// <summary>Project logging and assertions; a failed Verify is logged and its condition returned.</summary>
	public static class XDebug
	{
		/// <summary>
		/// All Kind 0, interchangeable with ParamGuard.Default.
		/// </summary>
		public static readonly ParamGuard Params = default, ParamArgs = default, P = default;

		public static readonly ILog LogInstance = new Logger();

		/// <summary>The compiler fills in the caller's file and line where the caller gives none.</summary>
		public static bool Verify(bool condition, ParamGuard guard = default, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0)
		{
			if (!condition)
			{
				// Kind 1 lowers a failure to a warning; Kind 2 still reaches Report, which then
				// writes nothing.
				Report(guard.Kind == 1 ? LogLevel.Warning : LogLevel.Error, guard, "Verify failed" + Where(file, line));
			}

			return condition;
		}

		public static bool Verify(bool condition, string format, params object[] args)
		{
			if (!condition)
			{
				// The level here is Error whatever guard sits in args; the guard can only silence
				// the output through Kind 2.
				Report(LogLevel.Error, Guard(args), "Verify failed: " + SafeFormatArgs(format, args));
			}

			return condition;
		}

		public static bool VerifyWarn(bool condition, ParamGuard guard = default, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0)
		{
			if (!condition)
			{
				Report(LogLevel.Warning, guard, "Verify failed" + Where(file, line));
			}

			return condition;
		}

		public static bool VerifyWarn(bool condition, string format, params object[] args)
		{
			if (!condition)
			{
				Report(LogLevel.Warning, Guard(args), "Verify failed: " + SafeFormatArgs(format, args));
			}

			return condition;
		}

		public static void Log(string message) => Report(LogLevel.Info, default, message);

		public static void Log(string message, ParamGuard guard, string file, int line) => Report(LogLevel.Info, guard, message + Where(file, line));

		public static void Log(string format, params object[] args) => Report(LogLevel.Info, Guard(args), SafeFormatArgs(format, args));

		public static void LogWarning(string message) => Report(LogLevel.Warning, default, message);

		public static void LogWarning(string message, ParamGuard guard) => Report(LogLevel.Warning, guard, message);

		public static void LogWarning(string message, ParamGuard guard, string file, int line) => Report(LogLevel.Warning, guard, message + Where(file, line));

		public static void LogWarning(string format, params object[] args) => Report(LogLevel.Warning, Guard(args), SafeFormatArgs(format, args));

		public static void LogError(string message) => Report(LogLevel.Error, default, message);

		public static void LogError(string message, ParamGuard guard) => Report(LogLevel.Error, guard, message);

		public static void LogError(string message, ParamGuard guard, string file, int line) => Report(LogLevel.Error, guard, message + Where(file, line));

		public static void LogError(string format, params object[] args) => Report(LogLevel.Error, Guard(args), SafeFormatArgs(format, args));

		public static bool Verify<T>(bool condition, string format, T argument) => Verify(condition, format, new object[] { argument });

		/// <summary>
		/// The guard travels as the last array element, where Guard finds it and SafeFormatArgs
		/// strips it from the text.
		/// </summary>
		public static bool Verify<T>(bool condition, string format, T argument, ParamGuard guard, string file, int line) => Verify(condition, format, new object[] { argument, guard });

		public static void Log<T>(string format, T argument) => Log(format, new object[] { argument });

		public static void LogWarning<T>(string format, T argument) => LogWarning(format, new object[] { argument });

		public static void LogWarning<T>(string format, T argument, ParamGuard guard, string file, int line) => LogWarning(format, new object[] { argument, guard });

		public static void LogWarning<T1, T2>(string format, T1 first, T2 second) => LogWarning(format, new object[] { first, second });

		public static void LogError<T>(string format, T argument) => LogError(format, new object[] { argument });

		/// <summary>Formats, dropping a trailing ParamGuard (and the file and line after it); a bad format gives the raw text.</summary>
		public static string SafeFormatArgs(string format, params object[] args)
		{
			if (format == null)
			{
				return "";
			}

			// Example: args {5, WarnAssert, "a.cs", 12} gives index 1, so only {5} is formatted.
			int index = args == null ? -1 : Array.FindIndex(args, argument => argument is ParamGuard);
			if (index >= 0)
			{
				args = args.Take(index).ToArray();
			}

			// With nothing to insert, the format is returned verbatim, so "{0}" or "{{" stays as
			// written.
			if (args == null || args.Length == 0)
			{
				return format;
			}

			try
			{
				return string.Format(format, args);
			}
			catch (FormatException)
			{
				// E.g. format "{1}" with args {7} yields "{1} [7]" instead of throwing.
				return format + " [" + string.Join(", ", args) + "]";
			}
		}

		/// <summary>
		/// The null-conditional makes the result nullable, so ?? default covers a null array;
		/// otherwise FirstOrDefault already yields Kind 0 when no guard is present.
		/// </summary>
		static ParamGuard Guard(object[] args) => args?.OfType<ParamGuard>().FirstOrDefault() ?? default;

		static string Where(string file, int line) => file == null ? "" : " (" + file + ":" + line + ")";

		static void Report(LogLevel level, ParamGuard guard, string message)
		{
			if (guard.Kind == 2)
			{
				return;
			}

			// Error and Fatal both reach LogError; Verbose, Info and Event all go to Log.
			if (level >= LogLevel.Error)
			{
				UnityEngine.Debug.LogError(message);
			}
			else if (level == LogLevel.Warning)
			{
				UnityEngine.Debug.LogWarning(message);
			}
			else
			{
				UnityEngine.Debug.Log(message);
			}
		}

		sealed class Logger : ILog
		{
			public void Log(string format, params object[] args) => XDebug.Log(format, args);

			/// <summary>
			/// Passes the level straight through with the default guard, so a guard in args is
			/// removed from the text but does not change the outcome.
			/// </summary>
			public void Log(LogLevel level, string format, params object[] args) => Report(level, default, SafeFormatArgs(format, args));

			public void LogWarning(string format, params object[] args) => XDebug.LogWarning(format, args);

			public void LogWarning<T1, T2>(string format, T1 first, T2 second) => XDebug.LogWarning(format, first, second);

			public void LogError(string format, params object[] args) => XDebug.LogError(format, args);

			/// <summary>
			/// The caller-info parameters are filled in at this call, so a failure reports this
			/// line rather than the ILog caller's.
			/// </summary>
			public bool Verify(bool condition) => XDebug.Verify(condition, default(ParamGuard));
		}
	}

	public static class XDebugExt
	{
		/// <summary>
		/// Caller info is captured at the extension call site and handed on explicitly, so the
		/// reported location is the user's code.
		/// </summary>
		public static bool Verify(this bool condition, ParamGuard guard = default, [CallerFilePath] string file = null, [CallerLineNumber] int line = 0) => XDebug.Verify(condition, guard, file, line);

		public static bool Verify(this bool condition, string format, params object[] args) => XDebug.Verify(condition, format, args);
	}
}

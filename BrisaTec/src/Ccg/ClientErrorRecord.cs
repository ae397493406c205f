/*
 * Holds one client log or error report as a plain record: the client timestamp, build and
 * environment details, the user, the message, three separate stack trace strings and the log type.
 * It can be filled property by property after the parameterless constructor, or all at once
 * through the full constructor.
 */
using System;


namespace BrisaTec.Ccg
{
	public class ClientErrorRecord
	{
		public DateTime ClientTimestamp { get; set; }

		public String Version { get; set; }

		public String Branch { get; set; }

		public int Revision { get; set; }

		public String Environment { get; set; }

		public String Username { get; set; }

		public String Message { get; set; }

		public String StackTraceArg { get; set; }

		public String StackTraceSys { get; set; }

		public String StackTraceUnity { get; set; }

		public String LogType { get; set; }


		public ClientErrorRecord() { }

		/// <summary>
		/// Copies each argument into the property of the same name, except that timestamp goes to
		/// ClientTimestamp.
		/// </summary>
		public ClientErrorRecord(
			DateTime timestamp,
			String version,
			String branch,
			int revision,
			String environment,
			String username,
			String message,
			String stackTraceArg,
			String stackTraceSys,
			String stackTraceUnity,
			String logType)
		{
			ClientTimestamp = timestamp;
			Version = version;
			Branch = branch;
			Revision = revision;
			Environment = environment;
			Username = username;
			Message = message;
			StackTraceArg = stackTraceArg;
			StackTraceSys = stackTraceSys;
			StackTraceUnity = stackTraceUnity;
			LogType = logType;
		}
	}
}

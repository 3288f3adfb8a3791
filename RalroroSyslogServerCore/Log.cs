using System;
using System.Globalization;
using System.IO;

namespace Ralroro.SyslogServer.Core
{
	/// <summary>
	/// The program's own log: each line carries the time and the level, and goes to the console and,
	/// once EnableFile was called, to that file.
	/// </summary>
	public static class Log
	{
		private static readonly object writeLock = new object();
		private static string logFile;

		/// <summary>
		/// A line is written when its level's number is at most this one's.
		/// </summary>
		public static LogLevel Level { get; set; } = LogLevel.Notice;

		public static void EnableFile(string path)
		{
			lock (writeLock)
				logFile = path;
		}

		public static void Fatal(string format, params object[] args) { Write(LogLevel.Fatal, format, args); }
		public static void Error(string format, params object[] args) { Write(LogLevel.Error, format, args); }
		public static void Warning(string format, params object[] args) { Write(LogLevel.Warning, format, args); }
		public static void Notice(string format, params object[] args) { Write(LogLevel.Notice, format, args); }
		public static void Debug(string format, params object[] args) { Write(LogLevel.Debug, format, args); }
		public static void Verbose(string format, params object[] args) { Write(LogLevel.Verbose, format, args); }
		public static void Loquacious(string format, params object[] args) { Write(LogLevel.Loquacious, format, args); }

		private static void Write(LogLevel level, string format, object[] args)
		{
			if (level > Level)
				return;

			var line = string.Format("{0} [{1}] {2}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), level, args.Length == 0 ? format : string.Format(format, args));
			lock (writeLock)
			{
				Console.WriteLine(line);
				if (logFile != null)
				{
					try
					{
						File.AppendAllText(logFile, line + Environment.NewLine);
					}
					catch (Exception e)
					{
						Console.WriteLine("Could not write to log file {0}: {1}", logFile, e.Message);
					}
				}
			}
		}
	}
}

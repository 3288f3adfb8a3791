/*
 * Holds the syslog server's whole lifetime as static state. Init builds the settings, statistics,
 * log metadata and HTTP server, then restores saved state. Start then launches a background thread
 * and the HTTP server, and Stop tears both down and commits state. While running, the background
 * thread adds auto-discovered sources once a second and commits every five minutes. Web login
 * sessions live in memory as IP-and-token keys with a sliding fifteen-minute timeout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Ralroro.SyslogServer.Core
{
	public static class Core
	{
		public enum Transport
		{
			Both,
			UDP,
			TCP,
			TCPSSL,
		}

		public static SyslogHttpServer Server { get; private set; }
		public static Settings Settings { get; private set; }
		public static Statistics Statistics { get; private set; }
		public static LogMetadata LogMetadata { get; private set; }
		public static X509Certificate TCPSSLCertificate { get; set; }

		private static string appVersion = "";
		public static string AppVersion { get { return appVersion; } }

		/// <summary>
		/// UseUTC is set first so every later DateTime is serialized as a UTC epoch. The log file
		/// lives under Settings.PathData, so Settings must exist before EnableFile. The Notice is
		/// repeated after that so the line also reaches the file.
		/// </summary>
		public static void Init()
		{
			JsonSupport.UseUTC = true;
			appVersion = GetCoreVersion();
			Log.Notice("Core Init v{0}", appVersion);

			Settings = new Settings();
			Statistics = new Statistics();
			LogMetadata = new LogMetadata();
			Server = new SyslogHttpServer();

			Log.Level = LogLevel.Notice;
			Log.EnableFile(Path.Combine(Settings.PathData, "SyslogServer.log"));

			Log.Notice("Core Init v{0}", appVersion);
			Restore();
		}

		public static void Start()
		{
			Log.Debug("Core Start");
			Log.Debug("Start core thread");
			Log.Debug("Version: " + appVersion);
			StartCoreThread();
			Log.Debug("Start HTTP server");
			Server.Start();
			Log.Debug("Core Started");
		}

		/// <summary>
		/// The core thread stops first, so it can no longer add sources or commit while writers
		/// close. Commit runs last, saving the state left after the hooks and the HTTP server have
		/// finished.
		/// </summary>
		public static void Stop()
		{
			Log.Debug("Core Stop");

			Log.Debug("Stopping core thread");
			StopCoreThread();

			Log.Debug("Closing sources");
			foreach (var source in Settings.Sources)
				source.CloseWriter();

			Log.Debug("Call stop hooks");
			CallStopHooks();

			Log.Debug("Stop HTTP server");
			Server.Stop();

			Log.Debug("Committing settings");
			Commit();

			Log.Debug("Core Stopped");
		}

		/// <summary>
		/// Each store restores in its own try block, so one failure is logged and the others still
		/// load. Listeners open only after settings restore succeeds.
		/// </summary>
		public static void Restore()
		{
			Log.Debug("Restoring settings");
			try
			{
				Settings.Restore();
				UpdateListeners();
				Log.Debug("Restored settings successfully");
			}
			catch (Exception ex)
			{
				Log.Error("Error while restoring settings: {0}", ex);
			}

			Log.Debug("Restoring statistics");
			try
			{
				Statistics.Restore();
				Log.Debug("Restored statistics successfully");
			}
			catch (Exception ex)
			{
				Log.Error("Error while restoring statistics: {0}", ex);
			}

			Log.Debug("Restoring log metadata");
			try
			{
				LogMetadata.Restore();
				Log.Debug("Restored log metadata successfully");
			}
			catch (Exception ex)
			{
				Log.Error("Error while restoring log metadata: {0}", ex);
			}
		}

		public static void Commit()
		{
			Log.Debug("Committing settings");
			try
			{
				Settings.Commit();
			}
			catch (Exception ex)
			{
				Log.Error("Error while committing settings: {0}", ex);
			}

			Log.Debug("Committing statistics");
			try
			{
				Statistics.Commit();
			}
			catch (Exception ex)
			{
				Log.Error("Error while committing statistics: {0}", ex);
			}

			Log.Debug("Committing log metadata");
			try
			{
				LogMetadata.Commit();
			}
			catch (Exception ex)
			{
				Log.Error("Error while committing log metadata: {0}", ex);
			}
		}

		public static string GetCoreVersion()
		{
			return new Version(FileVersionInfo.GetVersionInfo(typeof(Core).Assembly.Location).FileVersion).ToString();
		}

		private static void UpdateListeners()
		{
			Log.Verbose("Updating syslog listeners");
			// One try wraps the whole loop, so an exception for one port skips the ports of the
			// remaining sources.
			try
			{
				foreach (var source in Settings.Sources)
					SyslogServerListenerCache.Open(source.Port);
				Log.Verbose("Updated syslog listeners");
			}
			catch (Exception exc)
			{
				Log.Error("Error while updating syslog listeners: {0}", exc);
			}
		}

		public static void HookStop(Func<bool> stopFunc)
		{
			lock (stopFuncs)
				stopFuncs.Add(stopFunc);
		}

		private static void CallStopHooks()
		{
			lock (stopFuncs)
				foreach (var stopFunc in stopFuncs)
				{
					// A hook returning false or throwing is logged as a warning, and the remaining
					// hooks still run.
					try
					{
						if (!stopFunc())
							Log.Warning("Failed to call StopFunc {0}.{1}", stopFunc.Method.DeclaringType.Name, stopFunc.Method.Name);
					}
					catch (Exception ex)
					{
						Log.Warning("Error while calling StopFunc {0}.{1}: {2}", stopFunc.Method.DeclaringType.Name, stopFunc.Method.Name, ex);
					}
				}
		}

		private static void StartCoreThread()
		{
			StopCoreThread();
			coreThread = new Thread(CoreThreadRun);
			coreThread.Start();
		}

		private static void StopCoreThread()
		{
			if (coreThread != null)
			{
				coreThread.Abort();
				coreThread = null;
			}
		}

		/// <summary>
		/// Runs until StopCoreThread aborts it. Discovery, Check and CheckFiles run while holding
		/// the lock on Settings.Sources, so they never interleave with other code locking that
		/// list.
		/// </summary>
		private static void CoreThreadRun()
		{
			while (true)
			{
				lock (Settings.Sources)
				{
					foreach (var port in Settings.ListenPorts)
						foreach (var ip in SyslogServerListenerCache.Open(port).GetKnownIPs())
							if (Settings.Sources.Find(ss => ss.SourceIP.Equals(ip) && ss.Port == port) == null && Settings.AutoDiscover && Settings.InitConfigured)
							{
								var source = new SyslogSource() { SourceIP = ip, Port = port };
								try
								{
									source.SourceHost = Dns.GetHostEntry(ip).HostName;
								}
								catch (Exception ex)
								{
									Log.Warning("Could not resolve hostname for IP {0}, using IP address as hostname. Error: {1}", ip, ex);
									source.SourceHost = ip.ToString();
								}

								// This second check also matches host names case-insensitively, so
								// a known host reporting from a new IP on the same port is not
								// added twice.
								if (Settings.Sources.Find(ss => (ss.SourceIP.Equals(ip) || string.Compare(ss.SourceHost, source.SourceHost, true) == 0) && ss.Port == port) == null)
								{
									source.Enabled = true;
									Log.Notice("Adding auto-detected syslog source {0}", source);
									Settings.Sources.Add(source);
								}
							}
					foreach (var source in Settings.Sources)
						source.Check();
					LogMetadata.CheckFiles();
				}
				// Because lastCommit starts at DateTime.MinValue, the first pass commits at once.
				// After that, commits follow every five minutes, give or take the one-second
				// sleep.
				if ((DateTime.Now - lastCommit) > commitFrequency)
				{
					Commit();
					lastCommit = DateTime.Now;
				}
				Thread.Sleep(1000);
			}
		}

		private static Thread coreThread = null;
		private static Dictionary<string, DateTime> loginSessions = new Dictionary<string, DateTime>();
		private static List<Func<bool>> stopFuncs = new List<Func<bool>>();

		private static readonly TimeSpan commitFrequency = new TimeSpan(0, 5, 0);
		private static DateTime lastCommit = DateTime.MinValue;

		/// <summary>
		/// Writes to filename.writing, deletes filename.old, renames the current file to .old, then
		/// moves the .writing file into place, so a failed write leaves the previous file
		/// untouched. Does nothing before initial configuration, and writes nothing if a leftover
		/// temp file cannot be deleted. If writing fails, the temp file becomes
		/// filename.error.&lt;timestamp&gt; and the exception text goes to that name plus .txt.
		/// </summary>
		public static void SafeCommit(string filename, JsonObject json)
		{
			if (!Settings.InitConfigured)
				return;

			var tempFile = filename + ".writing";
			var oldFile = filename + ".old";

			try
			{
				if (File.Exists(tempFile))
				{
					File.SetAttributes(tempFile, FileAttributes.Normal);
					File.Delete(tempFile);
				}
			}
			catch (Exception exc)
			{
				Log.Fatal("Fatal error while deleting existing writefile for {0}: {1}", filename, exc);
				return;
			}

			try
			{
				using (var writer = new StreamWriter(tempFile))
					writer.Write(JsonSupport.Format(json.Stringify()));

				// Each rename has its own try, so a failed step is logged and later steps still
				// run. If the current file could not be moved aside, the final move throws and the
				// new content stays in the .writing file.
				try
				{
					if (File.Exists(oldFile))
						File.Delete(oldFile);
				}
				catch (Exception exc)
				{
					Log.Error("Error while deleting old file for {0}: {1}", filename, exc);
				}

				try
				{
					if (File.Exists(filename))
						File.Move(filename, oldFile);
				}
				catch (Exception exc)
				{
					Log.Error("Error while creating old file for {0}: {1}", filename, exc);
				}

				try
				{
					if (File.Exists(tempFile))
						File.Move(tempFile, filename);
				}
				catch (Exception exc)
				{
					Log.Error("Error while commiting writefile for {0}: {1}", filename, exc);
				}
			}
			catch (Exception exc)
			{
				Log.Error("Error while writing {0}: {1}", filename, exc);
				try
				{
					var errFilename = filename + ".error." + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture);

					if (File.Exists(tempFile))
						File.Move(tempFile, errFilename);

					using (var writer = new StreamWriter(errFilename + ".txt"))
						writer.WriteLine(exc.ToString());
				}
				catch { }
			}
		}

		public static string HashPassword(string password)
		{
			// The machine name is part of the hashed text, so a stored hash matches only on the
			// machine that produced it.
			return Support.CalculateMD5Hash(string.Format("{0}:{1}:{2}", Environment.MachineName, password, "388e096be6053e423b13"));
		}

		/// <summary>
		/// Always true while authentication is off or setup is unfinished. A missing cookie becomes
		/// the token "invalid", which never matches a stored key, because PerformLogin stores only
		/// GUID tokens under keys that bind client IP and token.
		/// </summary>
		public static bool VerifyLogin(HttpListenerContext context, HttpListenerRequest request)
		{
			if (!Settings.AuthEnabled || !Settings.InitConfigured)
				return true;

			var ip = request.RemoteEndPoint.Address;
			var token = request.Cookies["t"] != null ? request.Cookies["t"].Value : "invalid";
			var sessionKey = string.Format("{0}__{1}", ip, token);

			if (!loginSessions.ContainsKey(sessionKey))
			{
				if (token != "invalid")
					Log.Debug("Auth session from {0} unrecognised", ip);
				return false;
			}

			// Sessions expire after fifteen idle minutes, and each successful check refreshes the
			// time. For example, a session last seen at 10:00 passes at 10:14 and then stays valid
			// until 10:29.
			if (loginSessions[sessionKey] < DateTime.Now.AddMinutes(-15))
			{
				if (token != "invalid")
					Log.Debug("Auth session from {0} expired, redirecting to login", ip);
				loginSessions.Remove(sessionKey);
				return false;
			}

			loginSessions[sessionKey] = DateTime.Now;
			return true;
		}

		/// <summary>
		/// AuthPassword holds a hash, so the typed password is hashed before the case-sensitive
		/// comparison. On success, cookie t gets a fresh 32-hex-digit token and the session is
		/// recorded. On failure, the method returns an empty string.
		/// </summary>
		public static string PerformLogin(HttpListenerContext context, HttpListenerRequest request, string username, string password)
		{
			if (string.Compare(Settings.AuthUsername, username) == 0 && string.Compare(Settings.AuthPassword, HashPassword(password)) == 0)
			{
				var ip = request.RemoteEndPoint.Address;
				var token = Guid.NewGuid().ToString("N");
				var sessionKey = string.Format("{0}__{1}", ip, token);

				context.Response.AppendCookie(new System.Net.Cookie("t", token));

				loginSessions[sessionKey] = DateTime.Now;
				Log.Notice("User '{0}' logged in from {1}", username, request.RemoteEndPoint);
				return token;
			}
			Log.Warning("Warning: Failed login attempt for username '{0}' from {1}", username, request.RemoteEndPoint);
			return "";
		}

		public static void PerformLogout(HttpListenerContext context, HttpListenerRequest request)
		{
			if (!Settings.AuthEnabled)
				return;

			var ip = request.RemoteEndPoint.Address;
			var token = request.Cookies["t"] != null ? request.Cookies["t"].Value : "invalid";
			var sessionKey = string.Format("{0}__{1}", ip, token);

			if (loginSessions.ContainsKey(sessionKey))
				loginSessions.Remove(sessionKey);
		}
	}
}

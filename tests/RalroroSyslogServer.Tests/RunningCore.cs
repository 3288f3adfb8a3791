using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Ralroro.SyslogServer.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralroro.SyslogServer.Tests
{
	/// <summary>
	/// Starts the Core as the service does, on a data folder of its own named by the registry's
	/// DataPath, and stops it on Dispose. The Core is static: one runs at a time.
	/// </summary>
	public sealed class RunningCore : IDisposable
	{
		public const string RegistryKey = @"Software\Ralroro\Syslog Server";
		public const string Api = "http://127.0.0.1:8514/api/";

		static RunningCore()
		{
			// Mono reads this once, at the first use of the registry.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "ralroro-tests-" + Process.GetCurrentProcess().Id, "registry"));
		}

		public string DataPath { get; private set; }

		/// <summary>
		/// settingsJson, when given, is the Settings.json that Core.Init restores; prepare gets the
		/// data folder before that.
		/// </summary>
		public RunningCore(string settingsJson = null, Action<string> prepare = null)
		{
			DataPath = NewDataPath();
			if (settingsJson != null)
				File.WriteAllText(Path.Combine(DataPath, "Settings.json"), settingsJson);
			if (prepare != null)
				prepare(DataPath);
			Core.Core.Init();
			Core.Core.Start();
			Thread.Sleep(500);
		}

		public void Dispose()
		{
			Core.Core.Stop();
		}

		/// <summary>
		/// Core.Init alone, on a fresh data folder: no threads, no listeners.
		/// </summary>
		public static void InitOnly()
		{
			NewDataPath();
			Core.Core.Init();
		}

		public static string NewDataPath()
		{
			var path = Path.Combine(Path.GetTempPath(), "ralroro-tests-" + Process.GetCurrentProcess().Id, Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(path);
			using (var key = Registry.LocalMachine.CreateSubKey(RegistryKey))
				key.SetValue("DataPath", path);
			return path;
		}

		/// <summary>
		/// Settings.json with InitConfigured on, listening on port, with the given sources.
		/// </summary>
		public static string Configured(int port, params string[] sources)
		{
			return "{\"InitConfigured\":true,\"Ports\":[" + port + "],\"Sources\":[" + string.Join(",", sources) + "]}";
		}

		public static string LocalSource(int port, string more = "")
		{
			return "{\"id\":\"local\",\"sourceHost\":\"127.0.0.1\",\"port\":" + port + more + "}";
		}

		/// <summary>
		/// "LEN SP MSG", the octet-counted framing.
		/// </summary>
		public static string Frame(string message)
		{
			return message.Length + " " + message;
		}

		public static TcpClient Connect(int port)
		{
			TcpClient client = null;
			WaitFor(() =>
			{
				try
				{
					client = new TcpClient("127.0.0.1", port);
					return true;
				}
				catch (SocketException)
				{
					return false;
				}
			});
			return client;
		}

		public static void SendUdp(int port, params string[] messages)
		{
			using (var client = new UdpClient())
				foreach (var message in messages)
					client.Send(Encoding.ASCII.GetBytes(message), message.Length, "127.0.0.1", port);
		}

		/// <summary>
		/// The text of the log that the source "local" writes now, once it holds expected.
		/// </summary>
		public static string WaitForLog(string expected, string sourceID = "local")
		{
			string text = null;
			WaitFor(() =>
			{
				var source = Core.Core.LogMetadata.GetSource(sourceID);
				var log = source == null ? null : source.Logs.Keys.FirstOrDefault();
				text = log == null ? null : ReadShared(log);
				return text != null && text.Contains(expected);
			});
			return text;
		}

		public static string ReadShared(string path)
		{
			using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
				return reader.ReadToEnd();
		}

		public static void WaitFor(Func<bool> condition, int seconds = 10)
		{
			var until = DateTime.Now.AddSeconds(seconds);
			while (!condition())
			{
				Assert.True(DateTime.Now < until, "timed out");
				Thread.Sleep(100);
			}
		}

		/// <summary>
		/// Calls the HTTP API; the status comes back in status, the body as text.
		/// </summary>
		public static string Call(string route, string body, out HttpStatusCode status, CookieContainer cookies = null)
		{
			var request = (HttpWebRequest)WebRequest.Create(route.StartsWith("http") ? route : Api + route);
			request.Method = body == null ? "GET" : "POST";
			request.CookieContainer = cookies;
			if (body != null)
				using (var writer = new StreamWriter(request.GetRequestStream()))
					writer.Write(body);
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException e) when (e.Response != null)
			{
				response = (HttpWebResponse)e.Response;
			}
			using (response)
			using (var reader = new StreamReader(response.GetResponseStream()))
			{
				status = response.StatusCode;
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// Calls the HTTP API and parses its JSON answer, which must come with 200.
		/// </summary>
		public static JsonObject Call(string route, string body = null, CookieContainer cookies = null)
		{
			HttpStatusCode status;
			var text = Call(route, body, out status, cookies);
			Assert.Equal(HttpStatusCode.OK, status);
			return JsonObject.Parse(text);
		}
	}
}

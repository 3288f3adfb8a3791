/*
 * Runs the built service under mono-service as a child process. It checks that the service answers
 * the API and stops on SIGTERM, and that it exits with an error when the Core cannot start. Each
 * finally kills a process that is still running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using Microsoft.Win32;
using Ralroro.SyslogServer.Core;
using Xunit;

namespace Ralroro.SyslogServer.Tests
{
	public class ServiceTests
	{
		private static Process StartService(string data)
		{
			var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RalroroSyslogServerService.exe");
			var info = new ProcessStartInfo("mono-service", "--debug -l:" + Path.Combine(data, "service.lock") + " \"" + exe + "\"")
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
			};
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			var service = Process.Start(info);
			// Output is drained asynchronously so that the child does not block on a full pipe.
			service.BeginOutputReadLine();
			return service;
		}

		[Fact]
		public void ServiceUnderMonoServiceAnswersVersionAndStopsOnSigterm()
		{
			var data = RunningCore.NewDataPath();
			using (var service = StartService(data))
			{
				try
				{
					string version = null;
					// Polls for up to 30 seconds; a WebException means the API is not listening
					// yet.
					RunningCore.WaitFor(() =>
					{
						try
						{
							version = (string)RunningCore.Call("AppInfo/Version");
							return true;
						}
						catch (WebException)
						{
							return false;
						}
					}, 30);
					Assert.Equal(typeof(JsonObject).Assembly.GetName().Version.ToString(), version);
					Assert.True(File.Exists(Path.Combine(data, "SyslogServer.log")));

					// kill sends SIGTERM, and the service must exit within 20 seconds.
					Process.Start("kill", "-TERM " + service.Id).WaitForExit();
					Assert.True(service.WaitForExit(20000));
				}
				finally
				{
					if (!service.HasExited)
						service.Kill();
				}
			}
		}

		[Fact]
		public void ServiceWhoseCoreCannotStartExitsWithAnError()
		{
			var data = RunningCore.NewDataPath();
			var file = Path.Combine(data, "a file");
			File.WriteAllText(file, "");
			// DataPath now lies beneath a regular file, where no folder can be created.
			using (var key = Registry.LocalMachine.CreateSubKey(RunningCore.RegistryKey))
				key.SetValue("DataPath", Path.Combine(file, "data"));

			using (var service = StartService(data))
			{
				try
				{
					Assert.True(service.WaitForExit(30000));
					Assert.NotEqual(0, service.ExitCode);
				}
				finally
				{
					if (!service.HasExited)
						service.Kill();
				}
			}
		}
	}
}

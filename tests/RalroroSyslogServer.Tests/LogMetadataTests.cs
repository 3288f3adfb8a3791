/*
 * Checks the log metadata that the Core keeps and serves over its HTTP API: file and source
 * statistics, what deleting a log does, and archiving of old logs in ZIP and GZ. Each test runs a
 * full Core and reads the answers with Call, which requires status 200.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using ICSharpCode.SharpZipLib.Zip;
using Ralroro.SyslogServer.Core;
using Xunit;
using static Ralroro.SyslogServer.Tests.RunningCore;

namespace Ralroro.SyslogServer.Tests
{
	public class LogMetadataTests
	{
		[Fact]
		public void StatsGlobalStatsAndFileListReportTheLoggedFile()
		{
			using (new RunningCore(Configured(15171, LocalSource(15171))))
			{
				SendUdp(15171, "<14>one", "<14>two");
				WaitForLog("two");
				var log = Core.Core.LogMetadata.GetSource("local").Logs.Keys.Single();
				// Counts update after the write, so the test waits until both messages show before
				// it reads the file's size.
				WaitFor(() => (long)Call("Sources/FileList", "{\"id\":\"local\"}")[0]["messageCount"] == 2);
				var size = new FileInfo(log).Length;

				var file = Call("Sources/FileList", "{\"id\":\"local\"}")[0];
				Assert.Equal(Path.GetFileName(log), (string)file["name"]);
				Assert.Equal(size, (long)file["size"]);
				var stats = Call("Sources/Stats", "{\"id\":\"local\"}");
				Assert.Equal(2, (long)stats["messages"]);
				Assert.Equal(size, (long)stats["size"]);
				Assert.Equal(DateTime.Today, (DateTime)stats["dates"][0]["date"]);
				var global = Call("Sources/GlobalStats");
				// With one source, the global totals equal its own.
				Assert.Equal(2, (long)global["totalMessages"]);
				Assert.Equal(size, (long)global["totalLogSize"]);
				Assert.Equal(size, (long)global["sources"][0]["size"]);
			}
		}

		[Fact]
		public void DeletingTheLogDropsItAndLowersTheSourcesMessages()
		{
			using (new RunningCore(Configured(15172, LocalSource(15172))))
			{
				SendUdp(15172, "<14>soon gone");
				WaitForLog("soon gone");
				var log = Core.Core.LogMetadata.GetSource("local").Logs.Keys.Single();
				// The writer is closed so that nothing writes to the file being deleted.
				Core.Core.Settings.Sources.Single().CloseWriter();

				File.Delete(log);

				// The Core notices the deletion by itself, so the test polls until the count
				// drops.
				WaitFor(() => (long)Call("Sources/Stats", "{\"id\":\"local\"}")["messages"] == 0);
				Assert.Equal("[]", Call("Sources/FileList", "{\"id\":\"local\"}").Stringify());
			}
		}

		[Theory]
		[InlineData("ZIP")]
		[InlineData("GZ")]
		public void OldLogsAreArchivedAndServed(string format)
		{
			string log = null;
			// Runs before Init and writes a log, its hash file and a Logs.json that names the log
			// with a date 40 days back, old enough to be archived.
			Action<string> oldLog = data =>
			{
				log = Path.Combine(data, "old.log");
				File.WriteAllText(log, "old line\n");
				File.WriteAllText(Path.Combine(data, "old.sha256"), "CAFE");
				var date = JsonSupport.ToJsonValue(DateTime.Today.AddDays(-40));
				// Convert and Stringify turn the path into an escaped JSON string.
				File.WriteAllText(Path.Combine(data, "Logs.json"), "[{\"sourceID\":\"local\",\"logs\":[{\"log\":" + JsonObject.Convert(log).Stringify()
					+ ",\"messageCount\":1,\"size\":9,\"dates\":[{\"date\":" + date + ",\"messages\":1,\"size\":9,\"archiveSize\":0}]}],\"archives\":[]}]");
			};
			using (new RunningCore(Configured(15173, LocalSource(15173, ",\"archiveFormat\":\"" + format + "\"")), oldLog))
			{
				WaitFor(() => !File.Exists(log));

				var archive = Call("Sources/ArchiveList", "{\"id\":\"local\"}")[0];
				var name = (string)archive["name"];
				// The archive is named by the log plus the lowercase format, such as old.log.gz.
				Assert.Equal("old.log." + format.ToLowerInvariant(), name);
				Assert.Equal("old.log.sha256", (string)archive["sha"]);
				// The hash file beside the log path keeps the content it was given.
				Assert.Equal("CAFE", File.ReadAllText(Path.ChangeExtension((string)archive["log"], ".sha256")));
				using (var web = new WebClient())
				using (var bytes = new MemoryStream(web.DownloadData(Api + "Sources/GetArchive?id=local&file=" + name)))
				{
					Stream content;
					// A ZIP's first entry is old.log, and a GZ decompresses straight to the text.
					if (format == "ZIP")
					{
						var zip = new ZipInputStream(bytes);
						Assert.Equal("old.log", zip.GetNextEntry().Name);
						content = zip;
					}
					else
						content = new GZipStream(bytes, CompressionMode.Decompress);
					Assert.Equal("old line\n", new StreamReader(content).ReadToEnd());
				}
			}
		}
	}
}

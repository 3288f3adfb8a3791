/*
 * Tests JSON handling: Parse and Stringify round trips, rejected text, a settings file that is not
 * valid JSON, and Commit then Restore bringing back settings, statistics and log metadata
 * unchanged.
 */
using System;
using System.Linq;
using Ralroro.SyslogServer.Core;
using Xunit;

namespace Ralroro.SyslogServer.Tests
{
	public class JsonObjectTests
	{
		[Fact]
		public void CommitThenRestoreGivesBackSettingsStatisticsAndLogMetadata()
		{
			// Stop in the finally block runs even when an assertion fails.
			RunningCore.InitOnly();
			try
			{
				var settings = Core.Core.Settings;
				settings.InitConfigured = true;
				settings.AutoDiscover = true;
				settings.CorsAllowOrigin = "*";
				settings.ListenPorts.Clear();
				settings.ListenPorts.AddRange(new[] { 15161, 15162 });
				// A display name with non-ASCII letters and escaped quotes checks that both
				// survive saving and loading.
				settings.Sources.Add(new SyslogSource(JsonObject.Parse(RunningCore.LocalSource(15161,
					",\"displayName\":\"Ünïcode \\\"quoted\\\"\",\"forwardEnabled\":true,\"forwardHost\":\"10.1.2.3\",\"forwardTransport\":\"TCP\",\"archiveFormat\":\"GZ\",\"archivePeriod\":7,\"enabled\":false"))));
				Core.Core.Statistics.Increment("local", 5);
				// Two counts two days apart give the log two dates, and the earlier one is checked
				// after Restore.
				Core.Core.LogMetadata.Increment(DateTime.Now.AddDays(-2), "local", "/nowhere/a.log", 3, 300);
				Core.Core.LogMetadata.Increment(DateTime.Now, "local", "/nowhere/a.log", 2, 500);
				Func<string> snapshot = () => string.Join("\n", settings.Sources.Single().ToJsonObject().Stringify(),
					Core.Core.Statistics.ToJsonObject().Stringify(), Core.Core.LogMetadata.GetSource("local").ToJsonObject().Stringify());
				var before = snapshot();

				Core.Core.Commit();
				settings.Sources.Clear();
				// Sources are cleared between Commit and Restore, so only the restored data can
				// match the snapshot.
				Core.Core.Restore();

				Assert.Equal(before, snapshot());
				Assert.Equal(new[] { 15161, 15162 }, settings.ListenPorts);
				Assert.True(settings.InitConfigured && settings.AutoDiscover);
				Assert.Equal("*", settings.CorsAllowOrigin);
				Assert.Equal(Core.Core.Transport.TCP, settings.Sources.Single().ForwardingTransportType);
				Assert.Equal(DateTime.Now.Date.AddDays(-2), Core.Core.LogMetadata.GetSource("local").Logs.Values.Single().Dates.Keys.First());
			}
			finally
			{
				Core.Core.Stop();
			}
		}

		[Fact]
		public void ParseReadsJsonAndStringifyWritesItBackInOrder()
		{
			var text = "{\"b\":[1,-2.5,true,false,null,\"x\\\"y\\\\z\\n\\u00e9\"],\"a\":{},\"c\":[]}";
			var json = JsonObject.Parse(" " + text.Replace(",", " ,\n ").Replace(":", " : ") + " ");

			Assert.Equal(text, json.Stringify());
			Assert.Equal(new[] { "b", "a", "c" }, json.GetMembers());
			Assert.Equal(6, (int)json["b"]["length"]);
			Assert.Equal("x\"y\\z\né", (string)json["b"][5]);
			Assert.Null(json["missing"]);
			Assert.Equal(7, (int)json.GetDefault("missing", 7));
		}

		[Fact]
		public void TextThatIsNotJsonThrowsAndLeavesSettingsOnTheirDefaults()
		{
			foreach (var bad in new[] { "", "{", "[1,]", "{\"a\" 1}", "{\"a\":tru}", "\"open", "{} x", "[1 2]" })
				Assert.Throws<FormatException>(() => JsonObject.Parse(bad));

			// The settings text is cut off, so it fails to parse and the defaults stay: not
			// configured, port 514 and user admin.
			using (var core = new RunningCore("{\"InitConfigured\":true,\"Ports\":[15163],"))
			{
				Assert.False(Core.Core.Settings.InitConfigured);
				Assert.Equal(new[] { 514 }, Core.Core.Settings.ListenPorts);
				Assert.Equal("admin", Core.Core.Settings.AuthUsername);
			}
		}
	}
}

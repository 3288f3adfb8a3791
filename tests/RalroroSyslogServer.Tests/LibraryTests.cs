/*
 * Calls library helpers directly, with no Core running. CacheManager is static, so its test
 * registers under names of its own, and the culture test restores the thread's culture in a
 * finally so that later tests on that thread keep theirs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using Ralroro.SyslogServer.Core;
using Xunit;

namespace Ralroro.SyslogServer.Tests
{
	/// <summary>
	/// The library's parts that the service itself does not call.
	/// </summary>
	public class LibraryTests
	{
		[Fact]
		public void SyslogMessageFormatsUdpAndTcpHeadersWithStructuredData()
		{
			var time = new DateTimeOffset(2026, 1, 2, 3, 4, 5, TimeSpan.FromHours(2));
			// The 40-character app name is cut to 32 in the UDP header; priority 14 is facility 1
			// times 8 plus severity 6.
			var udp = new SyslogMessage(time, Facility.UserLevelMessages, Severity.Informational, "host", new string('a', 40), "body");
			Assert.Equal("<14> " + time + " host " + new string('a', 32) + ": body", udp.UDPMessage(true));
			Assert.Equal("body", udp.UDPMessage());

			// The quote and the closing bracket in note must come out escaped with backslashes.
			var element = new StructuredDataElement("origin", new Dictionary<string, string> { { "ip", "10.0.0.1" }, { "note", "a\"b]" } });
			var tcp = new SyslogMessage(time, Facility.LocalUse0, Severity.Error, "my host", "app", "42", "ID1", "body", element);
			// 131 is local0 (16) times 8 plus error (3); the host name loses its space and the
			// element ID gains @32473.
			Assert.Equal("<131>1 2026-01-02T03:04:05.000000+02:00 myhost app 42 ID1 [origin@32473 ip=\"10.0.0.1\" note=\"a\\\"b\\]\"] body", tcp.TCPMessage(true));
			// No timestamp and no structured data: each field holds the nil value.
			Assert.Equal("<14>1 - host app 42 ID1 - body", new SyslogMessage(null, Facility.UserLevelMessages, Severity.Informational, "host", "app", "42", "ID1", "body").TCPMessage(true));
		}

		public class Sample
		{
			public string Name { get; set; } = "a\"b";
			[XmlIgnore]
			public string Secret { get; set; } = "hidden";
			public int[] Tags { get; set; }
			public DateTime When = new DateTime(1970, 1, 1, 0, 0, 1, DateTimeKind.Utc);
		}

		[Fact]
		public void JsonSupportWritesPublicMembersButIgnoredOnesAndFormats()
		{
			// Secret is skipped because of its XmlIgnore, and When, one second after the Unix
			// epoch, is written as 1000 milliseconds.
			Assert.Equal("{\"Name\": \"a\\\"b\",\"Tags\": null,\"When\": 1000}", new Sample().ToJson());
			// A top-level sequence is wrapped under Items, and its null elements are kept.
			Assert.Equal("{\"Items\": [1,null]}", new object[] { 1, null }.ToJson());
			Assert.Equal("{\"Items\": [null,2]}", new List<object> { null, 2 }.ToJson());
			// A comma inside a string does not start a new line.
			Assert.Equal("{\n\t\"a\":[\n\t\t1,\n\t\t\"x,y\"\n\t]\n}", JsonSupport.Format("{\"a\":[1,\"x,y\"]}"));
		}

		[Fact]
		public void JsonSupportWritesNumbersInvariantlyWhateverTheCulture()
		{
			var culture = Thread.CurrentThread.CurrentCulture;
			// de-DE writes 1.5 as 1,5, so these checks show that the output ignores the culture.
			Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
			try
			{
				Assert.Equal("1.5", JsonSupport.ToJsonValue(1.5));
				Assert.Equal("0", JsonSupport.ToJsonValue(double.NaN));
				Assert.Equal("2.25", JsonSupport.ToJsonValue(2.25m));
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = culture;
			}
		}

		[Fact]
		public void StatisticsCanBeEnumeratedWhileNewSourcesAreCounted()
		{
			var statistics = new Statistics();
			// Adds 5000 new sources while this thread enumerates; every snapshot must show only
			// sources that were counted once.
			var counting = new Thread(() =>
			{
				for (var i = 0; i < 5000; i++)
					statistics.Increment("source" + i, 1);
			});
			counting.Start();
			while (counting.IsAlive)
				Assert.All(statistics, s => Assert.Equal(1, s.TotalMessages));
			Assert.Equal(5000, statistics.Count());
		}

		[Fact]
		public void CacheManagerCountsAndCleansOnlyAutoCleanCaches()
		{
			var kept = new List<int> { 1, 2 };
			var cleaned = new Dictionary<string, int> { { "a", 1 } };
			// false keeps this list out of Clean.
			CacheManager.Register("test-kept", kept, false);
			CacheManager.Register("test-cleaned", cleaned);
			Assert.Equal(2, CacheManager.GetCaches().Single(c => c.Name == "test-kept").Count());

			CacheManager.Clean();

			Assert.Equal(2, kept.Count);
			Assert.Empty(cleaned);
		}

		[Fact]
		public void BufferStreamGivesItsBytesAndOutlivesClose()
		{
			var stream = new BufferStream();
			stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
			// Writes still work after Close.
			stream.Close();
			stream.WriteByte(4);
			Assert.Equal(new byte[] { 1, 2, 3, 4 }, stream.GetBuffer());
		}
	}
}

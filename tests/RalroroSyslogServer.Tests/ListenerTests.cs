/*
 * Checks the listeners end to end: the first three tests start the whole Core and read the log it
 * writes, and the last two run a Core.SyslogServer alone and pull its entries by sender address.
 * Delivery is asynchronous, so each check polls with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;
using static Ralroro.SyslogServer.Tests.RunningCore;

namespace Ralroro.SyslogServer.Tests
{
	public class ListenerTests
	{
		[Fact]
		public void UdpMessagesLandWithoutPriorityAndClosingWritesTheSha256()
		{
			using (new RunningCore(Configured(15141, LocalSource(15141))))
			{
				SendUdp(15141, "<14>first message", "<13>second message");

				// The log holds the bodies one per line, with the <PRI> prefix stripped.
				Assert.Equal("first message\nsecond message\n", WaitForLog("second message"));
				var log = Core.Core.LogMetadata.GetSource("local").Logs.Keys.Single();
				// Closing the writer writes the .sha256 file beside the log, which is matched as
				// uppercase hex without dashes.
				Core.Core.Settings.Sources.Single().CloseWriter();
				var hash = BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(log))).Replace("-", "");
				Assert.Equal(hash, File.ReadAllText(Path.ChangeExtension(log, ".sha256")));
			}
		}

		[Fact]
		public void TcpOctetCountedAndNewlineFramedMessagesLandOnAnOpenConnection()
		{
			using (new RunningCore(Configured(15142, LocalSource(15142))))
			using (var client = Connect(15142))
			{
				// Frame gives "17 <13>octet counted". The last message has no newline and is still
				// taken whole, because its length marks where it ends.
				var bytes = Encoding.ASCII.GetBytes("<14>newline framed\n" + Frame("<13>octet counted") + Frame("<13>last, complete"));
				client.GetStream().Write(bytes, 0, bytes.Length);

				Assert.Equal("newline framed\noctet counted\nlast, complete\n", WaitForLog("last, complete"));
			}
		}

		[Fact]
		public void AutoDiscoverAddsAnEnabledSourceThatLogsTheSender()
		{
			using (new RunningCore("{\"InitConfigured\":true,\"AutoDiscover\":true,\"Ports\":[15143],\"Sources\":[]}"))
			{
				SendUdp(15143, "<14>who am i");

				// The unknown sender gets a source added for it, enabled, with its address and the
				// port it reached.
				WaitFor(() => Core.Core.Settings.Sources.Count == 1);
				var source = Core.Core.Settings.Sources.Single();
				Assert.True(source.Enabled);
				Assert.Equal(IPAddress.Loopback, source.SourceIP);
				Assert.Equal(15143, source.Port);
				WaitForLog("who am i", source.ID);
			}
		}

		[Fact]
		public void ListenerHandsEachSourceOnlyItsOwnSendersMessages()
		{
			var server = new Core.SyslogServer(15144, Core.Core.Transport.UDP);
			server.Start();
			try
			{
				var entries = new List<string>();
				// Binds a second loopback address so that its datagrams arrive from another
				// sender.
				using (var other = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
					WaitFor(() =>
					{
						// Sends are repeated until the loopback entry is pulled, since UDP
						// delivery may lag.
						other.Send(new byte[] { (byte)'x' }, 1, "127.0.0.1", 15144);
						SendUdp(15144, "<14>mine");
						server.PullEntries(entries, IPAddress.Loopback);
						return entries.Count > 0;
					});
				// Entries are raw, with the priority included, and none from the other sender got
				// in; its x stays queued for the plain PullEntries.
				Assert.All(entries, e => Assert.Equal("<14>mine", e));
				Assert.Contains("x", server.PullEntries());
				Assert.NotEqual(DateTime.MinValue, server.LastMessageTimestampByIPs(new[] { IPAddress.Loopback }));
			}
			finally
			{
				server.Stop();
			}
		}

		[Fact]
		public void TlsListenerReceivesOctetCountedMessages()
		{
			Core.Core.TCPSSLCertificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "test.pfx"), "");
			var server = new Core.SyslogServer(15145, Core.Core.Transport.TCPSSL);
			server.Start();
			try
			{
				// A client that fails the handshake is dropped, and the listener goes on.
				using (var plain = Connect(15145))
				{
					// A Read of 0 means the server dropped the failed handshake; the timeout stops
					// a hang from blocking the test.
					plain.GetStream().Write(Encoding.ASCII.GetBytes("not tls\n"), 0, 8);
					plain.ReceiveTimeout = 10000;
					Assert.Equal(0, plain.GetStream().Read(new byte[1], 0, 1));
				}

				var entries = new List<string>();
				using (var client = Connect(15145))
				using (var tls = new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true))
				{
					tls.AuthenticateAsClient("localhost", null, SslProtocols.Tls, false);
					Action<string> write = text =>
					{
						var bytes = Encoding.ASCII.GetBytes(text);
						tls.Write(bytes, 0, bytes.Length);
						tls.Flush();
					};
					write(Frame("<14>over tls one") + Frame("<14>over tls one"));
					// One frame in two writes.
					write(Frame("<14>over tls two").Substring(0, 10));
					System.Threading.Thread.Sleep(300);
					write(Frame("<14>over tls two").Substring(10));

					WaitFor(() =>
					{
						server.PullEntries(entries, IPAddress.Loopback);
						return entries.Count == 3;
					});
					Assert.Equal(new[] { "<14>over tls one", "<14>over tls one", "<14>over tls two" }, entries);

					// Text that starts with a digit but no length is kept whole until the connection closes.
					write("2026-01-02 unframed");
				}
				// The using has closed the connection by now.
				entries.Clear();
				WaitFor(() =>
				{
					server.PullEntries(entries, IPAddress.Loopback);
					return entries.Count == 1;
				});
				Assert.Equal("2026-01-02 unframed", entries.Single());
			}
			finally
			{
				server.Stop();
			}
		}
	}
}

/*
 * Checks forwarding end to end. Each test starts the core with one source on a fixed local UDP
 * port that forwards to a target on a loopback port chosen by the system. It then sends datagrams
 * to the source and checks what the target receives and what was logged.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;
using static Ralroro.SyslogServer.Tests.RunningCore;

namespace Ralroro.SyslogServer.Tests
{
	public class ForwardingTests
	{
		/// <summary>
		/// Appends the forwarding fields for the given target port and transport to the local
		/// source's JSON.
		/// </summary>
		private static string Forwarding(int port, int forwardPort, string transport)
		{
			return Configured(port, LocalSource(port, ",\"forwardEnabled\":true,\"forwardHost\":\"127.0.0.1\",\"forwardIP\":\"127.0.0.1\",\"forwardPort\":"
				+ forwardPort + ",\"forwardTransport\":\"" + transport + "\""));
		}

		[Fact]
		public void UdpForwardKeepsThePriorityThatTheLogDrops()
		{
			using (var target = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			using (new RunningCore(Forwarding(15191, ((IPEndPoint)target.Client.LocalEndPoint).Port, "UDP")))
			{
				SendUdp(15191, "<14>pass it on");

				target.Client.ReceiveTimeout = 10000;
				var from = new IPEndPoint(IPAddress.Any, 0);
				// The forwarded datagram keeps the <14> priority, while the logged line holds only
				// the text and a newline.
				Assert.Equal("<14>pass it on", Encoding.UTF8.GetString(target.Receive(ref from)));
				Assert.Equal("pass it on\n", WaitForLog("pass it on"));
			}
		}

		[Fact]
		public void TcpForwardSendsOctetCountedMessagesOnOneConnection()
		{
			var target = new TcpListener(IPAddress.Loopback, 0);
			target.Start();
			try
			{
				using (new RunningCore(Forwarding(15192, ((IPEndPoint)target.LocalEndpoint).Port, "TCP")))
				{
					SendUdp(15192, "<14>one", "<14>two");

					// Waits until the forwarder has connected before accepting, so a single
					// accepted connection carries both messages.
					WaitFor(target.Pending);
					using (var client = target.AcceptTcpClient())
					{
						client.ReceiveTimeout = 10000;
						var expected = Frame("<14>one") + Frame("<14>two");
						var received = new byte[expected.Length];
						// A TCP read can return fewer bytes than asked for, so reads repeat until
						// both frames are in.
						for (var read = 0; read < received.Length; )
							read += client.GetStream().Read(received, read, received.Length - read);
						Assert.Equal(expected, Encoding.ASCII.GetString(received));
					}
				}
			}
			finally
			{
				target.Stop();
			}
		}

		[Fact]
		public void ForwardingGoesToTheForwardHostOnceItResolves()
		{
			using (var target = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
			using (new RunningCore(Configured(15194, LocalSource(15194, ",\"forwardEnabled\":true,\"forwardHost\":\"unresolved.invalid\",\"forwardPort\":"
				+ ((IPEndPoint)target.Client.LocalEndPoint).Port))))
			{
				SendUdp(15194, "<14>not yet");
				WaitForLog("not yet");
				// Changes the live source without a restart, between the two messages.
				Core.Core.Settings.Sources.Single().ForwardHost = "127.0.0.2";
				SendUdp(15194, "<14>now");

				target.Client.ReceiveTimeout = 10000;
				var from = new IPEndPoint(IPAddress.Any, 0);
				Assert.Equal("<14>now", Encoding.UTF8.GetString(target.Receive(ref from)));
			}
		}

		[Fact]
		public void SourceStillLogsWhenTheTcpForwardTargetIsDown()
		{
			// Starting and then stopping a listener gives a loopback port where nothing listens,
			// so every TCP forward fails.
			var closed = new TcpListener(IPAddress.Loopback, 0);
			closed.Start();
			var port = ((IPEndPoint)closed.LocalEndpoint).Port;
			closed.Stop();

			using (new RunningCore(Forwarding(15193, port, "TCP")))
			{
				SendUdp(15193, "<14>first", "<14>second");
				Assert.Equal("first\nsecond\n", WaitForLog("second"));
			}
		}
	}
}

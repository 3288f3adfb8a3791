using System;
using System.Net.Sockets;
using System.Text;

namespace Ralroro.SyslogServer.Core
{
    /// <summary>
    /// Sends syslog messages on to another server: over UDP one datagram a message, otherwise over
    /// one TCP connection kept open, each message octet-counted ("LEN SP MSG").
    /// </summary>
    public class SyslogClient
    {
        private readonly string host;
        private readonly int port;
        private readonly Core.Transport transport;

        private UdpClient udpClient;
        private TcpClient tcpClient;

        public SyslogClient(string host, int port, Core.Transport transport)
        {
            this.host = host;
            this.port = port;
            this.transport = transport;
        }

        /// <summary>
        /// A failed send is logged and the message dropped; the next send connects anew.
        /// </summary>
        public void SendRaw(string message)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(message);
                if (transport == Core.Transport.UDP)
                {
                    if (udpClient == null)
                        udpClient = new UdpClient();
                    udpClient.Send(bytes, bytes.Length, host, port);
                }
                else
                {
                    if (tcpClient == null)
                        tcpClient = new TcpClient(host, port);
                    byte[] frame = Encoding.ASCII.GetBytes(bytes.Length + " ");
                    NetworkStream stream = tcpClient.GetStream();
                    stream.Write(frame, 0, frame.Length);
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Syslog Client: could not forward to {0}:{1} over {2}: {3}", host, port, transport, ex.Message);
                Close();
            }
        }

        private void Close()
        {
            if (udpClient != null)
                udpClient.Close();
            if (tcpClient != null)
                tcpClient.Close();
            udpClient = null;
            tcpClient = null;
        }
    }
}

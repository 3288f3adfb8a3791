/*
 * Receives syslog messages over UDP, plain TCP or TLS-wrapped TCP on one port and buffers them per
 * sender address until a caller drains or purges them. Start calls Stop and then Run, which clears
 * all buffers and starts the UDP and/or TCP loop threads chosen by the transport type. The TCP
 * loop accepts connections and gives each one its own reader thread, which splits the byte stream
 * into messages. Every message, from any thread, goes through MessageWriter, which applies
 * IPFilter, updates timestamps and appends to the sender's SyslogServerMessageSourceState. The
 * sources dictionary is shared by the network threads and the public readers: it is locked for
 * lookups, and each state is locked separately around its entry list.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Ralroro.SyslogServer.Core
{
    public class SyslogServer
    {
        /// <summary>
        /// Each of these is non-null while its loop is meant to run, which is all that
        /// IsRunningUDP, IsRunningTCP and IsRunning check; the TCP loop clears its own field on
        /// exit, and the UDP loop clears its own only when it fails.
        /// </summary>
        private Thread UDPThread;
        private Thread TCPThread;
        /// <summary>
        /// Selects which loops Run starts and whether accepted TCP connections are read as plain
        /// text or through TLS.
        /// </summary>
        private Core.Transport transportClientType;

        /// <summary>
        /// Stop closes these sockets so that the blocking Receive and AcceptTcpClient calls throw
        /// and their threads leave their loops; TCPclient holds the most recently accepted
        /// connection.
        /// </summary>
        private UdpClient UDPclient;
        private TcpClient TCPclient;
        private TcpListener Listener;

        /// <summary>
        /// Port 514, with Transport.Both, which Run handles by starting both the UDP and the TCP
        /// loops.
        /// </summary>
        public SyslogServer() : this(514, Core.Transport.Both) { }
        /// <summary>
        /// A filter holding only IPAddress.Any takes AllowIP's accept-all shortcut, so every sender
        /// is kept.
        /// </summary>
        public SyslogServer(int port, Core.Transport transportType = Core.Transport.Both) : this(new IPAddress[] { IPAddress.Any }, port, transportType)
        {
        }

        /// <summary>
        /// Buffered messages from one sender address, in arrival order.
        /// </summary>
        private class SyslogServerMessageSourceState
        {
            public SyslogServerMessageSourceState(IPEndPoint endPoint)
            {
                Entries = new List<SyslogMessageEntry>();
                CacheManager.Register("SyslogSource-" + endPoint.ToString(), Entries, false);
            }
            public IPEndPoint EndPoint { get; private set; }
            public DateTime LastMessageTimestamp { get; set; }
            public List<SyslogMessageEntry> Entries { get; private set; }

            /// <summary>
            /// Relies on Entries being in ascending Timestamp order, which holds because
            /// MessageWriter stamps and appends each entry inside the same lock. Example: entries
            /// at 10:00, 10:05 and 10:20 with threshold 10:10 give pos 2, so the first two are
            /// removed. If no entry is new enough, pos becomes Count and everything goes; an empty
            /// list gives pos 0 and nothing is removed.
            /// </summary>
            public void PurgeOldEntries(DateTime threshold)
            {
                var pos = -1;
                for (var i = 0; i < Entries.Count; i++)
                {
                    if (Entries[i].Timestamp >= threshold)
                    {
                        pos = i;
                        break;
                    }
                }
                if (pos == -1) pos = Entries.Count;
                if (pos > 0)
                {
                    Entries.RemoveRange(0, pos);
                }
            }
        }
        public class SyslogMessageEntry
        {
            public SyslogMessageEntry(string raw)
            {
                Raw = raw;
                // This is the local time of receipt, not any time carried in the syslog text.
                Timestamp = DateTime.Now;
            }
            public string Raw { get; private set; }
            public DateTime Timestamp { get; private set; }
        }

        /// <summary>
        /// Keyed by address only, so connections from different ports of one host share a single
        /// state and buffer.
        /// </summary>
        Dictionary<IPAddress, SyslogServerMessageSourceState> sources = new Dictionary<IPAddress, SyslogServerMessageSourceState>();
        public SyslogServer(IPAddress[] ipFilter, int port, Core.Transport transportType = Core.Transport.Both)
        {
            transportClientType = transportType;
            IPFilter = ipFilter;
            Port = port;
            // Error null and a MinValue timestamp mean no failure and no message so far.
            Error = null;
            LastMessageTimestamp = DateTime.MinValue;
        }

        /// <summary>
        /// The latest exception from any loop or reader thread; a later failure overwrites an
        /// earlier one, and Start clears it.
        /// </summary>
        public Exception Error { get; private set; }
        /// <summary>
        /// Set for every message that passes the filter, including empty ones that are not stored.
        /// </summary>
        public DateTime LastMessageTimestamp { get; private set; }

        public override string ToString()
        {
            return string.Format("Port {0} Filter {1}", Port, Support.Format(IPFilter, (ip) => ip.ToString(), ", "));
        }

        public bool IsRunningUDP
        {
            get => UDPThread != null;
        }
        public bool IsRunningTCP
        {
            get => TCPThread != null;
        }
        public bool IsRunning
        {
            get => (UDPThread != null || TCPThread!=null);
        }

        public void Start()
        {
            // Stop runs first, so Start also restarts a running server; Run then clears sources,
            // which drops every message that has not yet been pulled.
            Stop();
            Log.Verbose("Syslog Listener '{0}': Starting listener thread", this);
            if (UDPThread != null)
            {
                throw new InvalidOperationException("Syslog UDP server already running");
            } 
            if (TCPThread != null)
            {
                throw new InvalidOperationException("Syslog TCP server already running");
            }
            // Cleared here so that Error reflects only failures from this run.
            Error = null;
            Run();
        }
        /// <summary>
        /// Sockets are closed before the joins so that the blocked threads can actually finish
        /// within the one-second waits. Each step has its own try so that one failure does not skip
        /// the rest. Per-connection reader threads are not joined here.
        /// </summary>
        public void Stop()
        {
            try
            {
                if (TCPclient != null)
                {
                    TCPclient.Close();
                    TCPclient = null;
                }
            }
            catch { }

            try
            {
                if (Listener != null)
                {
                    Listener.Stop();
                    Listener = null;
                }
            }
            catch { }

            try
            {
                if (TCPThread != null)
                {
                    // Closing the listener ends the thread; aborting it as well can crash Mono
                    // when the abort lands while the thread is already leaving.
                    TCPThread.Join(1000);
                    TCPThread = null;
                }
            }
            catch { }
            //==========
            try
            {
                if (UDPclient != null)
                {
                    UDPclient.Close();
                    UDPclient = null;
                }
            }
            catch { }

            try
            {
                if (UDPThread != null)
                {
                    // Closing UDPclient above makes the blocked Receive throw, which ends the UDP
                    // loop.
                    UDPThread.Join(1000);
                    UDPThread = null;
                }
            }
            catch { }
        }

        /// <summary>
        /// MessageWriter reads IPFilter on every message, so a change applies at once; Port is read
        /// only when the loops start, so a change takes effect on the next Start.
        /// </summary>
        public IPAddress[] IPFilter { get; set; }
        public int Port { get; set; }

        /// <summary>
        /// Drains every source: the raw texts are returned and the buffers are emptied.
        /// </summary>
        public List<string> PullEntries()
        {
            var target = new List<string>();
            PullEntries(target);
            return target;
        }
        public void PullEntries(List<string> target)
        {
            PullEntries(target, new[] { IPAddress.Any });
        }
        /// <summary>
        /// The sources lock is held for the whole walk and each source is locked as MessageWriter
        /// locks it, so an entry added at the same moment lands either in this pull or in the next,
        /// never between AddRange and Clear. Texts come out grouped by source and in arrival order
        /// within a source.
        /// </summary>
        public void PullEntries(List<string> target, params IPAddress[] ipFilter)
        {
            lock (sources)
            {
                var keys = new List<IPAddress>(sources.Keys);
                foreach (var key in keys)
                {
                    if (AllowIP(key, ipFilter))
                    {
                        var source = sources[key];
                        lock (source)
                        {
                            target.AddRange(source.Entries.Select(e => e.Raw));
                            source.Entries.Clear();
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Applies to every source regardless of any filter; the listener cache calls this every
        /// five minutes with a threshold fifteen minutes back.
        /// </summary>
        public void PurgeOldEntries(DateTime threshold)
        {
            lock (sources)
            {
                var keys = new List<IPAddress>(sources.Keys);
                foreach (var key in keys)
                {
                    var source = sources[key];
                    lock (source)
                    {
                        source.PurgeOldEntries(threshold);
                    }
                }
            }
        }

        /// <summary>
        /// IPAddress does not overload ==, so the shortcut fires only for a one-element filter
        /// holding the IPAddress.Any instance itself. Otherwise each element is compared by Equals,
        /// so an Any mixed with other addresses matches only a sender of 0.0.0.0. An empty filter
        /// rejects everything, and a null filter throws.
        /// </summary>
        private bool AllowIP(IPAddress ip, IPAddress[] ipFilter)
        {
            if (ipFilter.Length == 1 && ipFilter[0] == IPAddress.Any)
            {
                return true;
            }
            for (int i = 0; i < ipFilter.Length; i++)
            {
                if (ipFilter[i].Equals(ip))
                {
                    return true;
                }
            }
            return false;
        }

        public IPAddress[] GetKnownIPs()
        {
            lock (sources)
                return sources.Keys.ToArray();
        }
        /// <summary>
        /// Returns the latest LastMessageTimestamp among the given addresses that have state;
        /// addresses never heard from are ignored, and MinValue means none of them has sent
        /// anything.
        /// </summary>
        public DateTime LastMessageTimestampByIPs(IPAddress[] addresses)
        {
            var when = DateTime.MinValue;
            lock (sources)
            {
                foreach (var address in addresses)
                {
                    SyslogServerMessageSourceState s;
                    if (sources.TryGetValue(address, out s))
                    {
                        when = s.LastMessageTimestamp > when ? s.LastMessageTimestamp : when;
                    }
                }
            }
            return when;
        }

        /// <summary>
        /// Any transport value other than UDP, TCP or TCPSSL starts both loops, and in that case
        /// the TCP connections are read as plain text.
        /// </summary>
        private void Run()
        {
            sources.Clear();
            if (transportClientType == Core.Transport.UDP)
            {
                UDPThread = new Thread(UDP);
                UDPThread.Start();
            }
            else if (transportClientType == Core.Transport.TCP || transportClientType == Core.Transport.TCPSSL)
            {
                TCPThread = new Thread(TCP);
                TCPThread.Start();
            }
            else
            {
                UDPThread = new Thread(UDP);
                UDPThread.Start();
                TCPThread = new Thread(TCP);
                TCPThread.Start();
            }
        }
        private void TCP()
        {
            // TcpListener.Create makes a dual-mode IPv6 listener where the platform supports one,
            // which is why the readers convert IPv4-mapped addresses back to IPv4.
            Listener = TcpListener.Create(Port);
            try
            {
                Listener.Start();
                // The loop ends only through an exception; Stop's Listener.Stop makes
                // AcceptTcpClient throw, and that is logged and stored in Error like any other
                // failure.
                while (true)
                {
                    TCPclient = Listener.AcceptTcpClient();

                    if (transportClientType == Core.Transport.TCPSSL)
                    {
                        Thread t = new Thread(new ParameterizedThreadStart(TCPSSLReader));
                        t.Start(TCPclient);
                    }
                    else
                    {
                        Thread t = new Thread(new ParameterizedThreadStart(TCPReader));
                        t.Start(TCPclient);
                    }
                }
            }
            catch (SocketException ex)
            {
                Error = ex;
                Log.Error("Syslog Server TCP SocketException: {0}", ex);
            }
            catch (Exception ex)
            {
                Error = ex;
                Log.Error("Syslog Server TCP Error: {0}", ex);
            }
            finally
            {
                if (TCPclient != null)
                {
                    TCPclient.Close();
                    TCPclient = null;
                }
                if (Listener != null)
                {
                    Listener.Stop();
                    Listener = null;
                }
                // Clearing the field here lets IsRunningTCP turn false even when the loop ended
                // without Stop.
                TCPThread = null;
            }
        }
        private void TCPReader(object threadParam)
        {
            TcpClient client = (TcpClient)threadParam;

            int messageLength = -1;
            string buffer = "";
            int index = -1;

            Byte[] bytes = new Byte[65536];
            NetworkStream stream = client.GetStream();

            var remoteEndPoint = client.Client.RemoteEndPoint as IPEndPoint;
            // Mapping IPv4-mapped addresses back to IPv4 keeps IPFilter entries and source keys
            // the same as for UDP senders.
            var ep = remoteEndPoint.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(remoteEndPoint.Address.MapToIPv4(), remoteEndPoint.Port) : remoteEndPoint;

            try
            {
                int i;
                // Loop to receive all the data sent by the client.
                while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                {
                    // Encoding.ASCII turns any byte above 127 into '?'; a message split across
                    // reads is rebuilt because data is appended to buffer.
                    var data = Encoding.ASCII.GetString(bytes, 0, i);
                    buffer += data.Replace('\0', '\n');
                    while (buffer != "")
                    {
                        messageLength = -1;
                        if (char.IsDigit(buffer[0]))
                        {
                            index = buffer.IndexOf(" ");
                            if (index > -1 && int.TryParse(buffer.Substring(0, index), out messageLength))
                            {
                                index++;
                                if (messageLength + index > buffer.Length)
                                {
                                    break;
                                }
                                MessageWriter(ep, buffer.Substring(index, messageLength));
                                buffer = buffer.Substring(messageLength + index).TrimStart();
                                continue;
                            }
                        }
                        index = buffer.IndexOf('\n');
                        if (index > -1)
                        {
                            // A leading newline, together with the spaces after it, is skipped
                            // without writing a message.
                            if (index == 0)
                            {
                                if (buffer.Length > 1)
                                {
                                    buffer = buffer.Substring(1).TrimStart(' ');
                                }
                                else
                                {
                                    buffer = "";
                                }
                                continue;
                            }

                            MessageWriter(ep, buffer.Substring(0, index));
                            // When the newline is the last character, the buffer keeps just "\n",
                            // and the next pass clears it through the index == 0 branch; "abc\n"
                            // writes "abc", leaves "\n" and then leaves "".
                            if (index + 1 < buffer.Length)
                            {
                                index++;
                            }
                            buffer = buffer.Substring(index).TrimStart(' ');
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Error = ex;
                Log.Error("Syslog Server TCP Reader Error: {0}", ex);
            }
            finally
            {
                // Whatever is left when the connection ends is written as one final message, with
                // any length prefix removed. A frame cut short, such as "20 partial", is written
                // as "partial".
                if (buffer != "")
                {
                    messageLength = -1;
                    index = buffer.IndexOf(' ');
                    if (char.IsDigit(buffer[0]) && index > -1 && int.TryParse(buffer.Substring(0, index), out messageLength))
                    {
                        buffer = buffer.Substring(index).TrimStart();
                    }
                    MessageWriter(ep, buffer);
                }

                stream.Close();
                stream.Dispose();
                stream = null;
            }
        }
        /// <summary>
        /// Authenticates as the TLS server with Core.TCPSSLCertificate, no client certificate,
        /// SslProtocols.Tls and no revocation check. Only octet-counted frames are split out here:
        /// a buffer that does not begin with "digits space" waits and is written as one message
        /// when the connection ends.
        /// </summary>
        private void TCPSSLReader(object threadParam)
        {
            TcpClient client = (TcpClient)threadParam;
            SslStream sslStream = new SslStream(client.GetStream());

            var remoteEndPoint = (IPEndPoint)client.Client.RemoteEndPoint;
            var ep = remoteEndPoint.Address.IsIPv4MappedToIPv6 ? new IPEndPoint(remoteEndPoint.Address.MapToIPv4(), remoteEndPoint.Port) : remoteEndPoint;
            // -1 is an infinite timeout, so reads block until data arrives or the connection
            // closes.
            sslStream.ReadTimeout = -1;
            sslStream.WriteTimeout = -1;

            int messageLength = -1, bytesRead;
            String buffer = "";
            byte[] bytes = new byte[65536];
            try
            {
                sslStream.AuthenticateAsServer(Core.TCPSSLCertificate, false, SslProtocols.Tls, false);

                if (!sslStream.IsEncrypted)
                {
                    throw new System.Security.SecurityException("Could not establish an encrypted connection");
                }

                while ((bytesRead = sslStream.Read(bytes, 0, bytes.Length)) != 0)
                {
                    if (buffer == "")
                        messageLength = -1;

                    buffer += Encoding.ASCII.GetString(bytes, 0, bytesRead);

                    while (buffer != "")
                    {
                        messageLength = -1;
                        if (char.IsDigit(buffer[0]))
                        {
                            var index = buffer.IndexOf(" ");
                            if (index > -1)
                            {
                                if (!int.TryParse(buffer.Substring(0, index), out messageLength))
                                    messageLength = -1;
                            }
                        }

                        if (messageLength != -1)
                        {
                            // A frame not yet complete keeps its length until more data comes.
                            if (buffer.IndexOf(" ") + 1 + messageLength > buffer.Length)
                                break;
                            buffer = buffer.Substring(messageLength.ToString().Length).TrimStart();
                            // bytes is reused as a scratch copy of the buffer here, so it may be
                            // shorter than 64 KiB when the read loop comes back to it.
                            bytes = Encoding.ASCII.GetBytes(buffer);

                            if (messageLength > bytes.Length)
                                break;

                            var msg = Encoding.ASCII.GetString(bytes, 0, messageLength);
                            MessageWriter(ep, msg);
                            buffer = buffer.Substring(messageLength).TrimStart(' ');
                        }
                        else
                        {
                            break;
                        }
                    }
                    // A fresh 64 KiB array replaces the scratch copy before the next Read.
                    bytes = new byte[65536];
                }
            }
            catch (Exception ex)
            {
                Error = ex;
                Log.Error("Syslog Server TCP SSL Reader Error: {0}", ex);
            }
            finally
            {
                // Leftover text, including any unparsed length prefix, is written as one message.
                if (buffer != "")
                {
                    MessageWriter(ep, buffer);
                    buffer = "";
                }

                sslStream.Close();
                sslStream.Dispose();
                sslStream = null;
            }
        }
        /// <summary>
        /// Has the RemoteCertificateValidationCallback signature: it accepts a certificate only
        /// when no policy errors were reported, and otherwise logs them and rejects it.
        /// </summary>
        private bool ValidateServerCertificate(
            object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            Log.Error("Certificate error: {0}", sslPolicyErrors);

            // Do not allow this client to communicate with unauthenticated servers.
            return false;
        }

        private void UDP()
        {
            try
            {
                UDPclient = new UdpClient();
                // Binds IPv4 only, on every local address; each datagram is treated as exactly one
                // message.
                UDPclient.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
                // Receive overwrites ep with the sender of each datagram.
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                while (true)
                {
                    Byte[] receiveBytes = UDPclient.Receive(ref ep);
                    string txt = Encoding.ASCII.GetString(receiveBytes);
                    MessageWriter(ep, txt);
                }
            }
            catch (ThreadAbortException)
            { }
            catch (Exception e)
            {
                Error = e;
                Log.Error("Syslog Server Error: {0}", e);
                this.UDPThread = null;
                this.UDPclient = null;
            }
        }

        /// <summary>
        /// Applies the filter, updates the server-wide timestamp even for empty data, and stores
        /// non-empty text under the sender's state. Empty data returns before any state is looked
        /// up, so it never creates a source entry.
        /// </summary>
        private void MessageWriter(IPEndPoint endPoint, string data)
        {
            if (AllowIP(endPoint.Address, IPFilter))
            {
                LastMessageTimestamp = DateTime.Now;
                if (data == "")
                    return;

                if (Log.Level == LogLevel.Loquacious)
                {
                    Log.Loquacious("SYSLOG ALLOWED {0}: {1}", endPoint.Address, data);
                }
                SyslogServerMessageSourceState state;
                lock (sources)
                {
                    // The lookup happens under the sources lock, so it cannot run while
                    // PullEntries, PurgeOldEntries or GetKnownIPs walk the dictionary.
                    state = Support.Force(sources, endPoint.Address, endPoint);
                }
                try
                {
                    lock (state)
                    {
                        state.LastMessageTimestamp = DateTime.Now;
                        // Surrounding spaces, NULs, CRs and LFs are trimmed before storing, so
                        // "\0<13>hi\r\n" is kept as "<13>hi".
                        state.Entries.Add(new SyslogMessageEntry(data.Trim(' ', '\0', '\r', '\n')));
                    }
                }
                catch (Exception e)
                {
                    Log.Verbose("Error while handling syslog entry from {2} - '{1}': {0}", e, data, endPoint.Address);
                }
            }
            else
            {
                if (Log.Level == LogLevel.Loquacious)
                {
                    Log.Loquacious("SYSLOG DENIED {0}: {1}", endPoint.Address, data);
                }
            }
        }
    }
}

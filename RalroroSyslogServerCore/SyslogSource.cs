/*
 * Manages one configured syslog source: its settings, their JSON round trip, the path templates
 * built from them, and the per-poll work of storing, forwarding and archiving its messages. Each
 * call to Check may first run CheckArchive at most once an hour. It then resolves SourceHost to an
 * address at most once a minute while unresolved, and pulls that address's messages from the
 * listener on Port. Each message is forwarded raw when enabled, stripped of its priority header
 * and appended to a file whose path comes from the formatted templates. The open file and its
 * writer are shared state guarded by writeLock; CloseWriter writes a SHA256 file beside each
 * finished log, and CopyFrom closes the writer before swapping settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.GZip;
using Transport = Ralroro.SyslogServer.Core.Core.Transport;

namespace Ralroro.SyslogServer.Core
{
    /// <summary>
    /// A SyslogSource defines a source of syslog messages
    /// </summary>
    public class SyslogSource : IJsonObjectConvertible
    {
        /// <summary>
        /// Each template field pairs with a format-string field that UpdatePathFormatStrings
        /// derives from it, turning tokens such as {host} into numbered string.Format items; the
        /// path getters read only the derived strings.
        /// </summary>
        private string archiveFolderFormatString;
        private string archiveFolder;

        private string logFilenameFormatString;
        private string logFilename;

        private string logFolderFormatString;
        private string logFolder;

        //The last source resolve attempt, this is used to throttle the number of host resolution attempts per minute
        private DateTime lastSourceResolveAttempt = DateTime.MinValue;
        //The last source host that was attempted to be resolved
        private string lastSourceResolveHost = "";

        //The last forward resolve attempt, this is used to throttle the number of host resolution attempts per minute
        private DateTime lastForwardResolveAttempt = DateTime.MinValue;
        //The last forward host that was attempted to be resolved
        private string lastForwardResolveHost = "";

        /// <summary>
        /// Full path of the log currently open for appending; it is set together with activeWriter
        /// in Check and cleared by CloseWriter, always under writeLock.
        /// </summary>
        private string activeFile;
        private StreamWriter activeWriter;

        /// <summary>
        /// Minimum gap between two archive passes started from Check.
        /// </summary>
        private readonly static TimeSpan T1h = new TimeSpan(1, 0, 0);

        /// <summary>
        /// Starting at MinValue makes the first Check run CheckArchive at once, since any current
        /// time is more than an hour past it.
        /// </summary>
        private DateTime lastArchiveCheck = DateTime.MinValue;

        private DateTime lastTimestamp = DateTime.MinValue;

        /// <summary>
        /// Built lazily in Check once ForwardIP holds a real address; CopyFrom resets it to null so
        /// the next forwarded message builds a client from the new settings.
        /// </summary>
        private SyslogClient forwardClient;

        /// <summary>
        /// The transport type to use on forwarding operations
        /// </summary>
        public Transport ForwardingTransportType
        {
            get;
            set;
        }


        /// <summary>
        /// Comparable string of the Forward transport type
        /// </summary>
        public string ForwardTransport
        {
            // The setter compares case-sensitively, so any value other than exactly "UDP",
            // including "udp", selects TCP.
            get { return ForwardingTransportType == Transport.UDP ? "UDP" : "TCP"; }
            set
            {
                if (value == "UDP")
                    ForwardingTransportType = Transport.UDP;
                else
                    ForwardingTransportType = Transport.TCP;
            }
        }

        /// <summary>
        /// Reused on every poll and cleared before each pull, so its count always reflects only the
        /// current batch.
        /// </summary>
        List<string> entryCache = new List<string>();

        /// <summary>
        /// Guards activeFile and activeWriter, and keeps CopyFrom from changing paths while Check
        /// is writing.
        /// </summary>
        object writeLock = new object();

        //유니크한 식별 ID (Source List Edit 시 필요)
        public string ID { get; set; }

        public bool Enabled
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public string DisplayName
        {
            get;
            set;
        }

        public string SourceHost
        {
            get;
            set;
        }

        /// <summary>
        /// IPAddress.Any marks the source as unresolved; Check then derives the address from
        /// SourceHost, and messages are only pulled once a concrete address is set.
        /// </summary>
        public IPAddress SourceIP
        {
            get;
            set;
        }

        public int Port
        {
            get;
            set;
        }

        public bool ForwardEnabled
        {
            get;
            set;
        }

        public string ForwardHost
        {
            get;
            set;
        }

        /// <summary>
        /// IPAddress.Any here likewise marks the forward target as unresolved, which makes Check
        /// resolve ForwardHost before building a client.
        /// </summary>
        public IPAddress ForwardIP
        {
            get;
            set;
        }

        public int ForwardPort
        {
            get;
            set;
        }

        /// <summary>
        /// Any error which might exist with this source
        /// </summary>
        public string Error
        {
            get;
            set;
        }

        public bool ArchiveEnabled
        {
            get;
            set;
        }

        public string ArchiveFolder
        {
            get { return archiveFolder; }
            // Each of the three path setters rebuilds all three format strings; the default-path
            // tokens are substituted from Core.Settings at that moment, so later settings changes
            // only apply after a template is set again.
            set
            {
                archiveFolder = value;
                UpdatePathFormatStrings();
            }
        }

        public ArchiveFormat ArchiveFormat
        {
            get;
            set;
        }

        /// <summary>
        /// The period (number of days, 30/60/90) by which logs will be archived
        /// </summary>
        public int ArchivePeriod
        {
            get;
            set;
        }

        public string LogFilename
        {
            get { return logFilename; }
            set
            {
                logFilename = value;
                UpdatePathFormatStrings();
            }
        }

        public string LogFolder
        {
            get { return logFolder; }
            set
            {
                logFolder = value;
                UpdatePathFormatStrings();
            }
        }

        /// <summary>
        /// Object Constructor with no parameters
        /// </summary>
        public SyslogSource()
        {
            this.Enabled = true;
            this.Error = "";
            this.Name = "";
            this.DisplayName = "";
            this.SourceHost = "";
            // Starting unresolved means the first Check resolves SourceHost, or parses it if it is
            // a literal address.
            this.SourceIP = IPAddress.Any;
            this.Port = 514;
            this.ForwardEnabled = false;
            this.ForwardHost = "";
            this.ForwardIP = IPAddress.Any;
            this.ForwardPort = 514;
            // With SourceHost "fw1", these defaults write to the default log path, then a "fw1"
            // subfolder, then a file named "fw1-" plus the yyyy-MM-dd date and ".log".
            this.LogFolder = @"{defaultlogpath}\{host}";
            this.LogFilename = @"{host}-{date}.log";
            this.ArchiveEnabled = true;
            this.ArchiveFolder = @"{defaultarchivepath}\{host}";
            this.ArchiveFormat = ArchiveFormat.ZIP;
            this.ArchivePeriod = 30;
            // The "N" format gives 32 hex digits with no hyphens; statistics and log metadata are
            // keyed by this value.
            this.ID = Guid.NewGuid().ToString("N");
            this.ForwardingTransportType = Transport.UDP;
        }

        /// <summary>
        /// Creates a new SyslogSource object from the supplied JsonObject
        /// </summary>
        /// <param name="json"></param>
        public SyslogSource(JsonObject json)
            : this()
        {
            // Each key falls back to the value the parameterless constructor already set, so
            // missing keys keep the defaults and a missing id keeps the fresh GUID.
            this.ID = (string)json.GetDefault("id", this.ID);
            this.Enabled = (bool)json.GetDefault("enabled", true);
            this.Name = (string)json.GetDefault("name", this.Name);
            this.DisplayName = (string)json.GetDefault("displayName", this.DisplayName);
            this.SourceHost = (string)json.GetDefault("sourceHost", this.SourceHost);
            // The address is stored as text; IPAddress.Parse throws on an unparsable string, and
            // that exception is not caught here, so construction fails.
            this.SourceIP = IPAddress.Parse((string)json.GetDefault("sourceIP", this.SourceIP != null ? this.SourceIP.ToString() : IPAddress.Any.ToString()));
            this.Port = (int)json.GetDefault("port", this.Port);
            this.ForwardEnabled = (bool)json.GetDefault("forwardEnabled", this.ForwardEnabled);
            this.ForwardHost = (string)json.GetDefault("forwardHost", this.ForwardHost);
            this.ForwardIP = IPAddress.Parse((string)json.GetDefault("forwardIP", this.ForwardIP != null ? this.ForwardIP.ToString() : IPAddress.Any.ToString()));
            this.ForwardPort = (int)json.GetDefault("forwardPort", this.ForwardPort);
            try
            {
                // Enum.Parse is case-sensitive here, so a value such as "tcp" throws and falls
                // back to UDP below.
                this.ForwardingTransportType = (Transport)Enum.Parse(typeof(Transport), (string)json.GetDefault("forwardTransport", "UDP"));
            }
            catch (Exception)
            {
                //Default to UDP on error
                this.ForwardingTransportType = Transport.UDP;
            }
            // Each of these path setters reruns UpdatePathFormatStrings, so the format strings
            // match the loaded templates once the constructor ends.
            this.LogFolder = (string)json.GetDefault("logFolder", this.LogFolder);
            this.LogFilename = (string)json.GetDefault("logFilename", this.LogFilename);
            this.ArchiveEnabled = (bool)json.GetDefault("archiveEnabled", true);
            this.ArchiveFolder = (string)json.GetDefault("archiveFolder", this.ArchiveFolder);
            this.ArchivePeriod = (int)json.GetDefault("archivePeriod", 30);
            try
            {
                this.ArchiveFormat = (ArchiveFormat)Enum.Parse(typeof(ArchiveFormat), (string)json.GetDefault("archiveFormat", "ZIP"));
            }
            catch (Exception)
            {
                //Default to ZIP on error
                this.ArchiveFormat = ArchiveFormat.ZIP;
            }
        }

        /// <summary>
        /// Converts this object into a JsonObject
        /// </summary>
        /// <returns></returns>
        public JsonObject ToJsonObject()
        {
            // The keys match those the JSON constructor reads, plus "error", which the constructor
            // does not read back.
            return JsonObject.NewObject()
                .Append("id", this.ID)
                .Append("enabled", this.Enabled)
                .Append("name", this.Name)
                .Append("displayName", this.DisplayName)
                .Append("sourceHost", this.SourceHost)
                .Append("sourceIP", this.SourceIP)
                .Append("port", this.Port)
                .Append("forwardEnabled", this.ForwardEnabled)
                .Append("forwardHost", this.ForwardHost)
                .Append("forwardIP", this.ForwardIP.ToString())
                .Append("forwardPort", this.ForwardPort)
                .Append("forwardTransport", this.ForwardingTransportType)
                .Append("logFolder", this.LogFolder)
                .Append("logFilename", this.LogFilename)
                .Append("archiveEnabled", this.ArchiveEnabled)
                .Append("archiveFolder", this.ArchiveFolder)
                .Append("archiveFormat", this.ArchiveFormat.ToString())
                .Append("archivePeriod", this.ArchivePeriod)
                .Append("error", this.Error);
        }

        /// <summary>
        /// If the SourceHost does not change, then will keep the SourceIP and will not try check resolve the SourceHost
        /// </summary>
        /// <param name="source"></param>
        public void CopyFrom(SyslogSource source)
        {
            //lock the write lock to prevent writing while we are updating settings.
            //This hopefully prevents an exception in the case where we change file names
            lock (writeLock)
            {
                //Close down current writer so that everything is correctly flushed and reset
                CloseWriter();
                // Dropping the client forces Check to build a new one with the copied forward
                // host, port and transport.
                forwardClient = null;

                this.Name = source.Name;
                this.DisplayName = source.DisplayName;

                // Host names compare case-insensitively, so "fw1" and "FW1" count as unchanged and
                // the already resolved address is kept unless the incoming object carries a
                // concrete one.
                if (string.Compare(this.SourceHost, source.SourceHost, true) != 0)
                {
                    this.SourceHost = source.SourceHost;
                    // When the host changed, the incoming address is taken as is; if it is
                    // IPAddress.Any, Check resolves the new host on its next poll.
                    this.SourceIP = source.SourceIP;
                }
                else if (!source.SourceIP.Equals(IPAddress.Any))
                {
                    this.SourceIP = source.SourceIP;
                }
                this.Port = source.Port;
                // Because the writer was closed above, the next write opens a file under the newly
                // formatted path; ID is not copied, so statistics and metadata keyed by it stay
                // with this object.
                this.LogFolder = source.LogFolder;
                this.LogFilename = source.LogFilename;
                this.ArchiveEnabled = source.ArchiveEnabled;
                this.ArchivePeriod = source.ArchivePeriod;
                this.ArchiveFolder = source.ArchiveFolder;
                this.ArchiveFormat = source.ArchiveFormat;

                if (string.Compare(this.ForwardHost, source.ForwardHost, true) != 0)
                {
                    this.ForwardHost = source.ForwardHost;
                    // The forward address is reset rather than copied, so Check resolves the new
                    // forward host before sending anything.
                    this.ForwardIP = IPAddress.Any;
                }
                else if (!source.ForwardIP.Equals(IPAddress.Any))
                {
                    this.ForwardIP = source.ForwardIP;
                }
                this.ForwardEnabled = source.ForwardEnabled;
                this.ForwardPort = source.ForwardPort;
                this.ForwardingTransportType = source.ForwardingTransportType;
            }
        }

        public void UpdatePathFormatStrings()
        {
            // Each template converts in its own try block, so one failure is logged without
            // stopping the others and leaves that template's previous format string in place.
            try
            {
                if (archiveFolder != null)
                    archiveFolderFormatString = ConvertFormatParameters(archiveFolder);
            }
            catch (Exception ex)
            {
                Log.Error("Error while updating Archive Path format string for source '{0}': {1}", this, ex);
            }
            try
            {
                if (logFilename != null)
                    logFilenameFormatString = ConvertFormatParameters(logFilename);
            }
            catch (Exception ex)
            {
                Log.Error("Error while updating Log Filename format string for source '{0}': {1}", this, ex);
            }
            try
            {
                if (logFolder != null)
                    logFolderFormatString = ConvertFormatParameters(logFolder);
            }
            catch (Exception ex)
            {
                Log.Error("Error while updating Log Path format string for source '{0}': {1}", this, ex);
            }
        }

        /// <summary>
        /// Maps template tokens to the argument positions used by GetFormattedFilename: 0
        /// timestamp, 1 source address, 2 host, 3 port, 4 name, 5 display name. "{date}" is
        /// replaced before "{date:" so "{date:yyyyMM}" becomes "{0:yyyyMM}", and
        /// "{host}-{date}.log" becomes "{2}-{0:yyyy-MM-dd}.log". Tokens are matched
        /// case-sensitively, so an unlisted spelling such as "{Host}" stays in the string and
        /// string.Format will throw on it.
        /// </summary>
        private string ConvertFormatParameters(string template)
        {
            return template
                .Replace("{defaultlogpath}", Core.Settings.PathLogs)
                .Replace("{defaultarchivepath}", Core.Settings.PathArchives)
                .Replace("{date}", "{0:yyyy-MM-dd}")
                .Replace("{date:", "{0:")
                .Replace("{sourceip}", "{1}")
                .Replace("{ip}", "{1}")
                .Replace("{IP}", "{1}")
                .Replace("{sourcehost}", "{2}")
                .Replace("{hostname}", "{2}")
                .Replace("{host}", "{2}")
                .Replace("{port}", "{3}")
                .Replace("{sourcename}", "{4}")
                .Replace("{name}", "{4}")
                .Replace("{displayName}", "{5}")
                .Replace("{displayname}", "{5}")
                .Replace("{DisplayName}", "{5}")
                .Replace("{display}", "{5}");
        }

        public string GetFormattedFilename(DateTime timestamp, string format)
        {
            // Colons are not allowed in Windows file names, so an IPv6 address such as "fe80::1"
            // becomes "fe80__1" before substitution.
            string sourceIP = this.SourceIP.ToString().Replace(':', '_'); // Used to ensure we get a propper ip

            // The argument order must match the numbering in ConvertFormatParameters.
            return string.Format(format, timestamp, sourceIP, this.SourceHost, this.Port, this.Name, DisplayName);
        }

        /// <summary>
        /// These three wrappers apply the stored format strings; the result can still be relative
        /// and is rooted by the Get...Path methods.
        /// </summary>
        public string GetFormattedLogFolder(DateTime timestamp)
        {
            return GetFormattedFilename(timestamp, logFolderFormatString);
        }
        public string GetFormattedLogFilename(DateTime timestamp)
        {
            return GetFormattedFilename(timestamp, logFilenameFormatString);
        }
        public string GetFormattedArchiveFolder(DateTime timestamp)
        {
            return GetFormattedFilename(timestamp, archiveFolderFormatString);
        }

        public override string ToString()
        {
            string loc = string.Format("{0}/{1}:{2}", this.SourceHost, this.SourceIP, this.Port);
            if (Name != null && Name != "")
                loc = string.Format("'{0}'-({1})", this.Name, loc);
            return loc;
        }


        public string GetLogFolderPath(DateTime timestamp)
        {
            // The rooted test runs on the raw template, so a relative template such as "{host}"
            // ends up under Settings.PathLogs, while a template starting with the default-path
            // token already contains that path after conversion.
            if (!Path.IsPathRooted(LogFolder) && !LogFolder.StartsWith("{defaultlogpath}"))
                return Path.Combine(Core.Settings.PathLogs, GetFormattedLogFolder(timestamp));
            return GetFormattedLogFolder(timestamp);
        }

        public string GetArchiveFolderPath(DateTime timestamp)
        {
            // When ArchiveFolder is not rooted and LogFolder does not start with the archive
            // token, the formatted folder is combined under Settings.PathArchives; otherwise it is
            // returned as formatted.
            if (!Path.IsPathRooted(ArchiveFolder) && !LogFolder.StartsWith("{defaultarchivepath}"))
                return Path.Combine(Core.Settings.PathArchives, GetFormattedArchiveFolder(timestamp));
            return GetFormattedArchiveFolder(timestamp);
        }
        /// <summary>
        /// Checks for any log entries and stores the entries
        /// </summary>
        public void Check()
        {
            // Any exception ends this poll and is logged; nothing is retried until the next call.
            try
            {
                // Until the initial configuration is done, a poll does nothing at all, including
                // archiving and statistics.
                if (!Core.Settings.InitConfigured)
                    return;

                //Throttle checks for archives up to 1 hour, done in here since this is only called once per poll
                if (DateTime.Now - lastArchiveCheck > T1h)
                    CheckArchive();

                //Open the syslog listener
                var listener = SyslogServerListenerCache.Open(Port);

                //Resolve IP if we have a host set but no IP set (or if we have attempted a resolve within 1 minute, but has failed)
                if (SourceIP == null || SourceIP.Equals(IPAddress.Any)) //Host is set, but no IP, try to resolve
                {
                    //Only attempt resolve once per minute if we fail, or if the hostname has changed
                    if (DateTime.Now - lastSourceResolveAttempt > new TimeSpan(0, 1, 0) || SourceHost != lastSourceResolveHost)
                    {
                        //Attempt to parse as IP address first
                        IPAddress ipAddr;
                        // A literal address is used directly; otherwise DNS is queried and the
                        // first returned address is taken. An empty address list leaves SourceIP
                        // unresolved for the next attempt.
                        if (IPAddress.TryParse(SourceHost, out ipAddr))
                        {
                            this.SourceIP = ipAddr;
                        }
                        else
                        {
                            //Resolve host name into IP
                            try
                            {
                                var resolved = Dns.GetHostEntry(SourceHost);
                                if (resolved.AddressList.Length > 0)
                                    this.SourceIP = resolved.AddressList[0];
                            }
                            catch (Exception ex)
                            {
                                Error = string.Format("Could not resolve IP address for {0}: {1}", SourceHost, ex.Message);
                                Log.Error("Syslog source '{0}': Could not resolve IP for '{1}': {2}", this, SourceHost, ex);
                            }
                        }
                        // Host and time are recorded even after a failure, so retries wait a
                        // minute; a changed SourceHost skips that wait.
                        this.lastSourceResolveHost = SourceHost;
                        this.lastSourceResolveAttempt = DateTime.Now;
                    }
                }

                //Only pull entries if we have a parsed IP
                if (this.SourceIP != null && !this.SourceIP.Equals(IPAddress.Any))
                {
                    // Clearing Error once an address exists removes a stale resolve message from
                    // the previous attempt.
                    Error = "";

                    entryCache.Clear();

                    listener.PullEntries(entryCache, this.SourceIP);

                    //Increment by count, even if 0
                    Core.Statistics.Increment(this.ID, entryCache.Count);

                    if (entryCache.Count > 0 && Enabled)
                    {
                        Log.Verbose("Syslog source '{0}': Received {1:n0} messages", this, entryCache.Count);

                        //Figure out which path to use in this datetimes context
                        DateTime now = DateTime.Now;
                        lock (writeLock)
                        {
                            string folder = GetLogFolderPath(now);
                            if (!Directory.Exists(folder))
                                Directory.CreateDirectory(folder);
                            string logfile = Path.Combine(folder, GetFormattedLogFilename(now));
                            // When the formatted path changes, for example when a {date} token
                            // rolls over to a new day, CloseWriter hashes the finished file before
                            // the new one opens.
                            if (activeFile != null && logfile != activeFile)
                            {
                                //Current file needs to change, close out the writer
                                CloseWriter();
                            }


                            //Open the log file if the writer is null
                            if (activeWriter == null)
                            {
                                Log.Verbose("Syslog source '{0}': Opening writer for log: {1}", this, logfile);
                                activeFile = logfile;
                                // Append mode creates the file or continues an existing one, and
                                // ReadWrite sharing lets other readers open it while it is being
                                // written.
                                activeWriter = new StreamWriter(new FileStream(logfile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096));

                                //Delete any old sha256 files when creating a new log
                                string hashFile = logfile + ".sha256";
                                // For "fw1-x.log" these are "fw1-x.log.sha256" and "fw1-x.sha256";
                                // once writing resumes, a stored hash would no longer match the
                                // file.
                                string sha256File = Path.ChangeExtension(logfile, ".sha256");
                                if (File.Exists(hashFile))
                                    File.Delete(hashFile);
                                if (File.Exists(sha256File))
                                    File.Delete(sha256File);
                            }

                            foreach (string e in entryCache)
                            {
                                // Spaces and NUL characters are trimmed from both ends before
                                // forwarding and writing.
                                string data = e.Trim(new char[] { ' ', '\0' });

                                //If forward, forward it before we strip the priority out (since we need to keep the original)
                                //Do this before we strip the priority out, preserve the original formatting
                                if (ForwardEnabled)
                                {
                                    //Resolve the forwarding destination if it doesn't resolve (same as for source)
                                    if (ForwardIP == null || ForwardIP.Equals(IPAddress.Any))
                                    {
                                        //Only attempt resolve once per minute if we fail, or if the hostname has changed
                                        if (DateTime.Now - lastForwardResolveAttempt > new TimeSpan(0, 1, 0) || ForwardHost != lastForwardResolveHost)
                                        {
                                            //Attempt to parse as IP address first
                                            IPAddress ipAddr;
                                            // Same resolve-and-throttle steps as for the source,
                                            // with separate timestamp and host fields so the two
                                            // throttles are independent; this runs per message but
                                            // only does work when the throttle allows it.
                                            if (IPAddress.TryParse(ForwardHost, out ipAddr))
                                            {
                                                this.ForwardIP = ipAddr;
                                            }
                                            else
                                            {
                                                //Resolve host name into IP
                                                try
                                                {
                                                    var resolved = Dns.GetHostEntry(ForwardHost);
                                                    if (resolved.AddressList.Length > 0)
                                                        this.ForwardIP = resolved.AddressList[0];
                                                }
                                                catch (Exception ex)
                                                {
                                                    Error = string.Format("Could not resolve IP address for forward host {0}: {1}", ForwardHost, ex.Message);
                                                    Log.Error("Syslog source '{0}': Could not resolve IP for forward host '{1}': {2}", this, ForwardHost, ex);
                                                }
                                            }
                                            this.lastForwardResolveHost = ForwardHost;
                                            this.lastForwardResolveAttempt = DateTime.Now;
                                        }
                                    }

                                    // The client is built only once the forward host has an address.
                                    if (forwardClient == null && !ForwardIP.Equals(IPAddress.Any))
                                        forwardClient = new SyslogClient(ForwardIP.ToString(), ForwardPort, ForwardingTransportType); //Specifying transport type for easier identification

                                    // While the forward target is unresolved, the message is
                                    // skipped for forwarding but still written locally below.
                                    if (forwardClient != null)
                                        forwardClient.SendRaw(data);
                                }

                                string rawData = data;

                                //Strip the priority and facility from it
                                if (rawData.StartsWith("<"))
                                {
                                    // A message such as "<34>Oct 11 host app: text" is written as
                                    // "Oct 11 host app: text"; a '>' within the last two
                                    // characters of the untrimmed entry leaves the message
                                    // unchanged.
                                    int idx = rawData.IndexOf(">");
                                    if (idx > -1 && idx < e.Length - 2)
                                        rawData = rawData.Substring(idx + 1);
                                }
                                //Write the message to the log
                                activeWriter.WriteLine(rawData);
                            }
                            // Flushing once per batch makes each poll's messages reach the file
                            // before the lock is released.
                            activeWriter.Flush();

                            // These records of date, file, message count and current file length
                            // are what CheckArchive later reads to pick and size logs.
                            Core.LogMetadata.Increment(now, this.ID, activeFile, entryCache.Count, activeWriter.BaseStream.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error while checking source {0}: {1}", this, ex);
            }
        }

        /// <summary>
        /// Checks if any logs should be archived
        /// </summary>
        private void CheckArchive()
        {
            DateTime now = DateTime.Now;
            // With ArchivePeriod 30, the threshold is midnight 30 days before today's date.
            DateTime threshold = now.Date.AddDays(-this.ArchivePeriod);
            // Recording the check time before any work means a disabled or failing pass still
            // waits an hour before the next one.
            lastArchiveCheck = now;

            if (ArchiveEnabled)
            {
                //for all log files for this source, archive them if their dates fall before the Threshold
                LogMetadataSource src = Core.LogMetadata.GetSource(ID);
                if (src != null)
                {
                    List<LogMetadataEntry> toArchive = new List<LogMetadataEntry>();

                    //Select all logs to be archived
                    foreach (var entry in src.Logs.Values)
                    {
                        // A log is picked if any one of its dates is on or before the threshold,
                        // and is then archived whole, including newer dates it may also hold.
                        if (entry.Dates.Keys.Any(dt => dt.Date <= threshold))
                            toArchive.Add(entry);
                    }


                    foreach (var entry in toArchive)
                    {
                        // The archive folder is formatted with the earliest date in the log, so
                        // date tokens in the archive template reflect its oldest content.
                        DateTime firstEntry = entry.Dates.Keys.Min();
                        //If we're about to archive the active log, close the stream
                        if (activeFile != null && activeFile == entry.Log)
                            CloseWriter();

                        string file = entry.Log;

                        string filename = Path.GetFileName(file);

                        var folder = GetArchiveFolderPath(firstEntry);
                        if (!Directory.Exists(folder))
                            Directory.CreateDirectory(folder);

                        string newFile = null;
                        try
                        {
                            switch (this.ArchiveFormat)
                            {
                                case ArchiveFormat.ZIP:
                                    //Create the archive
                                    newFile = Path.Combine(folder, filename + ".zip");
                                    using (FileStream fs = File.Create(newFile))
                                    {
                                        using (ZipOutputStream zs = new ZipOutputStream(fs))
                                        {
                                            zs.SetLevel(7);
                                            FileInfo fi = new FileInfo(entry.Log);
                                            ZipEntry zsEntry = new ZipEntry(ZipEntry.CleanName(filename));
                                            zsEntry.DateTime = fi.LastWriteTime;
                                            zsEntry.Size = fi.Length;

                                            zs.PutNextEntry(zsEntry);
                                            using (Stream s = File.OpenRead(entry.Log))
                                            {
                                                Support.Pipe(s, zs);
                                            }
                                            zs.CloseEntry();
                                            zs.Close();
                                        }
                                    }
                                    break;
                                case ArchiveFormat.GZ:
                                    //Create the archive
                                    newFile = Path.Combine(folder, filename + ".gz");
                                    using (FileStream fs = File.Create(newFile))
                                    {
                                        using (GZipOutputStream zs = new GZipOutputStream(fs))
                                        {
                                            using (Stream s = File.OpenRead(entry.Log))
                                            {
                                                Support.Pipe(s, zs);
                                            }
                                        }
                                    }
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            // On failure the partial archive is removed while the log and its
                            // metadata stay as they were, so the next hourly pass tries again.
                            Log.Error("Error while archiving {0} in {1}: {2}", file, this, ex);
                            if (newFile != null && File.Exists(newFile))
                            {
                                try
                                {
                                    File.Delete(newFile);
                                }
                                catch (Exception ex2)
                                {
                                    Log.Error("Error while deleting incorrectly formed archive log {0} in {1}: {2}", newFile, this, ex2);
                                }
                            }
                            continue; //Skip, unable to archive log
                        }

                        if (newFile != null && File.Exists(newFile))
                        {
                            //Update log metadata
                            src.Logs.Remove(entry.Log);
                            entry.Log = newFile;
                            try
                            {
                                entry.ArchiveSize = new FileInfo(newFile).Length;
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error while getting size of archive {0}: {1}", entry.Log, ex);
                            }

                            //Approximate archive sizes for each date based off of the ratio of total log size to individual date log sizes
                            try
                            {
                                // Splits the archive size by each date's share of the raw size: a
                                // 200-byte archive over dates of 3000 and 1000 bytes gives 150 and
                                // 50.
                                long totalDateSize = entry.Dates.Sum(e => e.Value != null ? e.Value.Size : 0);
                                if (totalDateSize > 0)
                                {
                                    foreach (var dt in entry.Dates.Keys)
                                    {
                                        entry.Dates[dt].ArchiveSize = (long)(entry.ArchiveSize * ((float)entry.Dates[dt].Size / (float)totalDateSize));
                                    }
                                }


                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error while approximating archive size for {0}: {1}", entry.Log, ex);
                            }

                            // The metadata is updated before the original log is deleted, so a
                            // failed delete leaves the file on disk while metadata already points
                            // to the archive.
                            src.Archive.Add(entry.Log, entry);


                            //Delete the source
                            try
                            {
                                File.Delete(file);
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error while deleting archived log {0} in {1}: {2}", file, this, ex);
                            }

                            //Move the hash file
                            try
                            {
                                // For "x.log" archived as "x.log.zip", the hash file "x.sha256"
                                // moves to "x.log.sha256"; only the ChangeExtension form that
                                // CloseWriter writes is moved.
                                string hashFile = Path.ChangeExtension(file, ".sha256");
                                if (File.Exists(hashFile))
                                    File.Move(hashFile, Path.ChangeExtension(newFile, ".sha256"));
                            }
                            catch (Exception ex)
                            {
                                Log.Error("Error while moving SHA256 file for log {0} in {1}: {2}", file, this, ex);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Closes the current writer and nulls it
        /// </summary>
        public void CloseWriter()
        {
            // The lock is re-entrant, so CopyFrom can call this while already holding writeLock.
            lock (writeLock)
            {
                if (activeWriter != null)
                {
                    Log.Verbose("Syslog source '{0}': Closing writer for log: {1}", this, activeFile ?? "(null)");
                    // Closing flushes and releases the log so it can be reopened for hashing
                    // below.
                    activeWriter.Close();
                    activeWriter = null;

                    if (activeFile != null)
                    {
                        Log.Verbose("Syslog source '{0}': Computing SHA256 for log: {1}", this, activeFile);
                        //Write out the hash to the log folder too, we will use this to ensure logs can be verified in the future
                        string writtenHash = "-";
                        // The whole file is hashed and written as 64 uppercase hex digits, since
                        // BitConverter separates bytes with dashes that are stripped, into a file
                        // named by swapping the extension, such as "fw1-x.log" to "fw1-x.sha256".
                        using (var stream = File.OpenRead(activeFile))
                        {
                            var sha = new SHA256Managed();
                            byte[] checksum = sha.ComputeHash(stream);
                            string hashFile = Path.ChangeExtension(activeFile, ".sha256");

                            writtenHash = BitConverter.ToString(checksum)
                                .Replace("-", string.Empty);
                            using (var hashWriter = new StreamWriter(hashFile))
                            {
                                hashWriter.Write(writtenHash);
                            }
                        }
                        Log.Verbose("Syslog source '{0}': SHA256 computed for log: {1} ({2})", this, activeFile, writtenHash);
                    }
                    // With activeFile cleared, the next Check opens a new writer even when the
                    // formatted path has not changed.
                    activeFile = null;
                }
            }
        }


    }
}

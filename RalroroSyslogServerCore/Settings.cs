/*
 * Holds the server's configuration: the data folder found through the registry, the log and
 * archive paths, the listen ports, the sources, and the auth and CORS values. The expected order
 * is to construct, then Restore, which applies Defaults, then the values in Settings.json, then
 * Propagate. After a change, Propagate applies the values to the running server and Commit writes
 * them back as JSON through Core.SafeCommit. The settings, statistics and log-metadata file paths
 * are all derived from PathData, which only the constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Remoting;
using System.IO;
using Microsoft.Win32;
using System.Xml.Serialization;

namespace Ralroro.SyslogServer.Core
{
    #region Settings

    public class Settings
    {
        #region Constructors

        /// <summary>
        /// Registry errors on the value fall back to the common application data folder; a failure
        /// to open the key is logged and thrown again.
        /// </summary>
        public Settings()
        {
            // The same HKLM key and DataPath value that the test harness writes to point each run
            // at a fresh folder.
            string regPath = String.Format("Software\\{0}\\{1}", "Ralroro", "Syslog Server");
            string dataPath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ralroro"), "Syslog Server");

            try
            {
                // OpenSubKey returns null for a missing key. GetValue then throws inside the inner
                // try, so a missing key or a missing value both end in the fallback folder, not in
                // the outer catch.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(regPath);
                Log.Verbose("Reading path settings...");

                try
                {
                    this.PathData = key.GetValue("DataPath").ToString();
                }
                catch (Exception e)
                {
                    Log.Error("Unable to read path settings from registry, defaulting to {0}. Error: {1}", dataPath, e);
                    this.PathData = dataPath;
                }
                // The null check is needed because the fallback path above leaves key null when
                // the key is absent.
                if (key != null)
                    key.Close();

            }
            catch (Exception e)
            {
                Log.Error("Loading Settings: Failed: {0}", e);
                this.PathData = dataPath;
                throw e;
            }

            // The data folder must exist before the settings, statistics and log-metadata files
            // can be stored in it.
            if (!Directory.Exists(PathData))
                Directory.CreateDirectory(PathData);

            // Defaults, RestoreJson and the API clear and refill these lists in place, since their
            // setters are private.
            ListenPorts = new List<int>();
            Sources = new List<SyslogSource>();
        }

        #endregion
        #region Properties

        [XmlIgnore]
        public string PathData { get; private set; }
        public string PathSettings { get { return Path.Combine(PathData, "Settings.json"); } }
        public string PathStatistics { get { return Path.Combine(PathData, "Statistics.json"); } }
        public string PathLogMetadata { get { return Path.Combine(PathData, "Logs.json"); } }
        public string PathLogs { get; set; }
        public string PathArchives { get; set; }
        public string ResourceOverride { get; set; }
        public List<SyslogSource> Sources { get; private set; }
        public List<int> ListenPorts { get; private set; }
        /// <summary>
        /// Kept as a name and parsed in Propagate with Enum.Parse, which is case-sensitive. "Debug"
        /// works; "debug" throws.
        /// </summary>
        public string LogLevel { get; set; }
        public bool InitConfigured { get; set; }
        public bool AutoDiscover { get; set; }
        public bool AuthEnabled { get; set; }
        public string AuthUsername { get; set; }
        /// <summary>
        /// Holds the output of Core.HashPassword, never the clear text. RestoreJson and CommitJson
        /// copy it unchanged.
        /// </summary>
        public string AuthPassword { get; set; }
        public string CorsAllowOrigin { get; set; }
        public string CorsAllowHeaders { get; set; }
        public string CorsAllowMethods { get; set; }
        public string CorsAllowCredentials { get; set; }
        #endregion
        #region Methods

        /// <summary>
        /// Resets every field except PathData, ResourceOverride and InitConfigured. A configured
        /// server therefore stays configured when its values are reset.
        /// </summary>
        public void Defaults()
        {
            this.LogLevel = "Notice";
            this.Sources.Clear();

            ListenPorts.Clear();
            // 514 is the standard syslog port.
            ListenPorts.Add(514);

            PathLogs = Path.Combine(PathData, "Logs");
            PathArchives = Path.Combine(PathData, "Archive");
            AutoDiscover = false;

            AuthEnabled = false;
            AuthUsername = "admin";
            // The password is kept only in hashed form, also for the default.
            AuthPassword = Core.HashPassword("admin");

            CorsAllowOrigin = string.Empty;
            CorsAllowHeaders = string.Empty;
            CorsAllowMethods = string.Empty;
            CorsAllowCredentials = string.Empty;
        }

        /// <summary>
        /// Folders, source writers and listeners are set up only once InitConfigured is true; the
        /// log level is always applied. An unknown level name throws.
        /// </summary>
        public void Propagate()
        {
            // Every other step depends on InitConfigured, but the level is set first and always.
            // For example, "Debug" lets lines up to Debug through.
            Log.Level = (LogLevel)Enum.Parse(typeof(LogLevel), this.LogLevel);
            if (InitConfigured)
            {
                try
                {
                    if (!Directory.Exists(PathLogs))
                        Directory.CreateDirectory(PathLogs);
                }
                catch (Exception e)
                {
                    Log.Error("Error while creating log directory '{0}': {1}", PathLogs, e);
                }

                try
                {
                    if (!Directory.Exists(PathArchives))
                        Directory.CreateDirectory(PathArchives);
                }
                catch (Exception e)
                {
                    Log.Error("Error while creating archive directory '{0}': {1}", PathArchives, e);
                }

                // Works on Core.Settings' sources, not this instance's, so it fits only when this
                // object is Core.Settings.
                Core.Settings.Sources.ForEach(source =>
                {
                    source.UpdatePathFormatStrings();
                    source.CloseWriter();
                });
                // Opens a listener for every configured port, each time Propagate runs.
                foreach (int port in this.ListenPorts)
                    SyslogServerListenerCache.Open(port);
            }
        }

        /// <summary>
        /// Defaults first, so any key missing from the file keeps its default value; a bad file is
        /// logged and the defaults stand.
        /// </summary>
        public void Restore()
        {
            // Defaults first: RestoreJson only overwrites what the file holds.
            Defaults();
            if (File.Exists(PathSettings))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(PathSettings))
                    {
                        // An exception partway through RestoreJson leaves the fields read so far
                        // from the file and the rest at their defaults.
                        this.RestoreJson(JsonObject.Parse(sr.ReadToEnd()));
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error while restoring settings: {0}", e);
                }
            }

            // Runs even when the file is missing or unreadable, so the defaults still take effect.
            Propagate();
        }

        /// <summary>
        /// The path, Sources and Ports keys are read directly. Keys added later go through
        /// GetDefault, which keeps the current value when a key is absent, so older files still
        /// load.
        /// </summary>
        void RestoreJson(JsonObject json)
        {
            //Misc
            this.LogLevel = (string)json.GetDefault("LogLevel","Notice");
            // Missing or empty paths fall back to the folders under the data path.
            this.PathLogs = (string)json["LogPath"];
            if (this.PathLogs == null || this.PathLogs == "")
                this.PathLogs = Path.Combine(PathData, "Logs");

            this.PathArchives = (string)json["ArchivePath"];
            if (this.PathArchives == null || this.PathArchives == "")
                this.PathArchives = Path.Combine(PathData, "Archive");

            // An empty value is turned into null, so CommitJson's AppendIf leaves the key out
            // again on the next save.
            this.ResourceOverride = (string)json["ResourceOverride"];
            if (this.ResourceOverride == null || this.ResourceOverride == "")
                this.ResourceOverride = null;

            //Sources
            this.Sources.Clear();
            // Each entry is turned into a source by the SyslogSource constructor. An entry it
            // rejects aborts the rest of the restore.
            foreach (JsonObject j in json["Sources"])
            {
                this.Sources.Add(new SyslogSource(j));
            }

            //Ports
            if ((int)json["Ports"]["length"] > 0)
            {
                // Replaced only when the file lists at least one port. For example, "Ports":[]
                // keeps the default [514].
                this.ListenPorts.Clear();
                foreach (JsonObject p in json["Ports"])
                {
                    this.ListenPorts.Add((int)p);
                }
            }

            //New init settings
            this.InitConfigured = (bool)json.GetDefault("InitConfigured", InitConfigured);
            // The fallbacks are the values Defaults just set, so an absent key keeps its default.
            this.AutoDiscover = (bool)json.GetDefault("AutoDiscover", AutoDiscover);
            this.AuthEnabled = (bool)json.GetDefault("AuthEnabled", AuthEnabled);
            this.AuthUsername = (string)json.GetDefault("AuthUsername", AuthUsername);
            // The stored hash is taken over as is. Nothing is hashed again here.
            this.AuthPassword = (string)json.GetDefault("AuthPassword", AuthPassword);
            this.CorsAllowOrigin = (string)json.GetDefault("CorsAllowOrigin", CorsAllowOrigin);
            this.CorsAllowHeaders = (string)json.GetDefault("CorsAllowHeaders", CorsAllowHeaders);
            this.CorsAllowMethods = (string)json.GetDefault("CorsAllowMethods", CorsAllowMethods);
            this.CorsAllowCredentials = (string)json.GetDefault("CorsAllowCredentials", CorsAllowCredentials);
        }

        /// <summary>
        /// Only writes the file. Callers run Propagate themselves when the change must reach the
        /// running server.
        /// </summary>
        public void Commit()
        {
            Core.SafeCommit(PathSettings, this.CommitJson());
        }

        /// <summary>
        /// Holds the Sources lock so sources are not changed while being written out.
        /// </summary>
        JsonObject CommitJson()
        {
            // Only code that also locks this same list object is held off during serialisation.
            lock (this.Sources)
            {
                // Paths, ports, sources, InitConfigured, AutoDiscover and the auth values are
                // always written. Restore rebuilds the rest from defaults.
                JsonObject o = JsonObject.NewObject();
                 
                // Optional keys are left out when they hold their default, and RestoreJson then
                // fills in that same default.
                o.Append("LogPath", this.PathLogs)
                    .Append("ArchivePath", this.PathArchives)
                    .Append("Ports",this.ListenPorts.ToArray())
                    .Append("Sources",this.Sources.Select(s => s.ToJsonObject()).ToArray())
                    .AppendIf(this.ResourceOverride != null,"ResourceOverride",this.ResourceOverride)
                    .AppendIf(this.LogLevel != "Notice", "LogLevel",this.LogLevel)
                    .Append("InitConfigured", this.InitConfigured)
                    .Append("AutoDiscover", this.AutoDiscover)
                    .Append("AuthEnabled", this.AuthEnabled)
                    .Append("AuthUsername", this.AuthUsername)
                    .Append("AuthPassword", this.AuthPassword)
                    .AppendIf(this.CorsAllowOrigin != String.Empty, "CorsAllowOrigin", this.CorsAllowOrigin)
                    .AppendIf(this.CorsAllowHeaders != String.Empty, "CorsAllowHeaders", this.CorsAllowHeaders)
                    .AppendIf(this.CorsAllowMethods != String.Empty, "CorsAllowMethods", this.CorsAllowMethods)
                    .AppendIf(this.CorsAllowCredentials != String.Empty, "CorsAllowCredentials", this.CorsAllowCredentials)
                    ;

                // Returned while still inside the lock; the caller writes it out after release.
                return o;
            }
        }

        #endregion
    }

    #endregion
}

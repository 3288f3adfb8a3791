/*
 * Tracks, for each source, the message count and size of every log file and how those split by
 * calendar day, both in memory and in a JSON file. LogMetadata keys sources by SourceID and guards
 * that dictionary with a lock. Increment gets or makes the source and its log entry before
 * updating counts. Restore replaces every source from the file, and Commit hands the sources to
 * Core.SafeCommit. CheckFiles drops entries whose files have left the disk and takes their counts
 * off Core.Statistics. Locks are always taken with the dictionary first and then a source's Logs
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ralroro.SyslogServer.Core
{
    #region LogMetadata

    /// <summary>
    /// The log metadata of every source, kept by SourceID and stored in Logs.json.
    /// </summary>
    public class LogMetadata
    {
        /// <summary>
        /// Keyed by SourceID. Every member of LogMetadata reads or changes this dictionary only
        /// while holding a lock on it.
        /// </summary>
        private readonly Dictionary<string, LogMetadataSource> sources = new Dictionary<string, LogMetadataSource>();

        /// <summary>
        /// Returns null for an unknown sourceID, because TryGetValue leaves the out value at its
        /// default. The caller gets the shared stored object, not a copy.
        /// </summary>
        public LogMetadataSource GetSource(string sourceID)
        {
            lock (this.sources)
            {
                LogMetadataSource source;
                this.sources.TryGetValue(sourceID, out source);
                return source;
            }
        }

        /// <summary>
        /// The source is made on its first log.
        /// </summary>
        public void Increment(DateTime date, string sourceID, string log, int messages, long totalSize)
        {
            lock (this.sources)
            {
                LogMetadataSource source = Support.Force(this.sources, sourceID);
                // SourceID is assigned on every call, so a source obtained here, new or old,
                // carries the key it is stored under.
                source.SourceID = sourceID;
                // LogMetadataSource.ToJsonObject and CheckFiles lock the same Logs list, so an
                // entry update cannot interleave with serialization or file removal.
                lock (source.Logs)
                    source.Increment(date, log, messages, totalSize);
            }
        }

        /// <summary>
        /// With no file, the current sources stay as they are. Nothing here catches errors from
        /// reading or parsing, unlike CheckFiles.
        /// </summary>
        public void Restore()
        {
            if (!File.Exists(Core.Settings.PathLogMetadata))
                return;

            JsonObject json;
            // The file is read and parsed before the lock is taken, so the lock is held only while
            // the dictionary is swapped.
            using (StreamReader sr = new StreamReader(Core.Settings.PathLogMetadata))
                json = JsonObject.Parse(sr.ReadToEnd());

            lock (this.sources)
            {
                // Restore replaces the sources rather than merging with them. If SourceID repeats
                // in the file, the later item overwrites the earlier one.
                this.sources.Clear();
                foreach (JsonObject item in json)
                {
                    LogMetadataSource source = new LogMetadataSource(item);
                    this.sources[source.SourceID] = source;
                }
            }
        }

        public void Commit()
        {
            // The lock is held through the whole write, so Increment cannot add a source while the
            // snapshot array is being committed.
            lock (this.sources)
                Core.SafeCommit(Core.Settings.PathLogMetadata, this.sources.Values.ToArray());
        }

        /// <summary>
        /// Drops the logs and archives whose files are gone from disk, and takes their messages off
        /// the source's statistics. Errors are logged, so the core thread goes on.
        /// </summary>
        public void CheckFiles()
        {
            try
            {
                // The dictionary is locked first and each source's Logs second, the same order
                // Increment uses, so the two methods cannot deadlock against each other.
                lock (this.sources)
                {
                    foreach (LogMetadataSource source in this.sources.Values)
                    {
                        lock (source.Logs)
                        {
                            CheckFiles(source, source.Logs);
                            // Archive entries are guarded by the Logs lock as well; they have no
                            // lock of their own.
                            CheckFiles(source, source.Archive);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("Error while checking log files: {0}", e);
            }
        }

        private static void CheckFiles(LogMetadataSource source, SortedList<string, LogMetadataEntry> entries)
        {
            // ToArray takes a snapshot so that Remove inside the loop does not break the
            // enumeration of the live SortedList.
            foreach (KeyValuePair<string, LogMetadataEntry> item in entries.ToArray())
            {
                if (!File.Exists(item.Value.Log))
                {
                    Log.Notice("Log {0} of source {1} is no longer on disk, dropping it", item.Value.Log, source.SourceID);
                    entries.Remove(item.Key);
                    // This runs while the dictionary lock and the Logs lock are both held.
                    // Statistics.Subtract then takes its own lock, which therefore always comes
                    // after these two.
                    Core.Statistics.Subtract(source.SourceID, item.Value);
                }
            }
        }
    }

    #endregion
    #region LogMetadataSource

    /// <summary>
    /// One source's live log entries and archived entries, each keyed by the entry's Log string.
    /// Serialization adds totals and per-day sizes computed from them.
    /// </summary>
    public class LogMetadataSource : IJsonObjectConvertible
    {
        public LogMetadataSource()
        {
            this.Logs = new SortedList<string, LogMetadataEntry>();
            this.Archive = new SortedList<string, LogMetadataEntry>();
        }

        public LogMetadataSource(JsonObject json) : this()
        {
            this.RestoreJson(json);
        }

        public string SourceID { get; set; }
        public SortedList<string, LogMetadataEntry> Logs { get; private set; }
        public SortedList<string, LogMetadataEntry> Archive { get; private set; }

        public void RestoreJson(JsonObject json)
        {
            this.SourceID = (string)json["sourceID"];

            this.Logs.Clear();
            // Keys come from each item's "log" field, so a repeated log name keeps only its last
            // item.
            foreach (JsonObject item in json["logs"])
                this.Logs[(string)item["log"]] = new LogMetadataEntry(item);

            this.Archive.Clear();
            foreach (JsonObject item in json["archives"])
                this.Archive[(string)item["log"]] = new LogMetadataEntry(item);

            // Archive entries with no recorded size get the file's current length. That includes
            // entries that LogMetadataEntry.RestoreJson reset to 0 because their archive size
            // equalled Size. A missing or unreadable file is logged and leaves the size at 0.
            foreach (LogMetadataEntry entry in this.Archive.Values)
            {
                try
                {
                    if (entry.ArchiveSize == 0)
                        entry.ArchiveSize = new FileInfo(entry.Log).Length;
                }
                catch (Exception e)
                {
                    Log.Error("Error while getting size of archive {0}: {1}", entry.Log, e);
                }
            }
        }

        public JsonObject ToJsonObject()
        {
            lock (this.Logs)
            {
                JsonObject json = JsonObject.NewObject();

                // Logs are totalled by Size and archives by ArchiveSize. Days, however, are summed
                // by each day's Size in both cases.
                long totalLogSize = this.Logs.Values.Select(l => l.Size).Sum();
                SortedList<DateTime, long> logSizeByDate = new SortedList<DateTime, long>();
                long totalArchiveSize = this.Archive.Values.Select(l => l.ArchiveSize).Sum();
                SortedList<DateTime, long> archiveSizeByDate = new SortedList<DateTime, long>();

                // Adds up Size per calendar day across all logs. For example, log A has 100 on day
                // 1 and 50 on day 2, and log B has 30 on day 1, which gives day 1 = 130 and day 2
                // = 50.
                foreach (string log in this.Logs.Keys)
                {
                    foreach (DateTime date in this.Logs[log].Dates.Keys)
                    {
                        if (!logSizeByDate.ContainsKey(date.Date))
                            logSizeByDate[date.Date] = 0;

                        logSizeByDate[date.Date] += this.Logs[log].Dates[date].Size;
                    }
                }

                foreach (string log in this.Archive.Keys)
                {
                    foreach (DateTime date in this.Archive[log].Dates.Keys)
                    {
                        if (!archiveSizeByDate.ContainsKey(date.Date))
                            archiveSizeByDate[date.Date] = 0;

                        archiveSizeByDate[date.Date] += this.Archive[log].Dates[date].Size;
                    }
                }

                // Divides the total by the number of distinct days, using integer division: 180
                // over 2 days gives 90. With no days the average is 0, which avoids dividing by
                // zero.
                long averageDailyLogSize = logSizeByDate.Count > 0 ? totalLogSize / logSizeByDate.Count : 0;
                long averageDailyArchiveSize = archiveSizeByDate.Count > 0 ? totalArchiveSize / archiveSizeByDate.Count : 0;

                json.Append("sourceID", this.SourceID);
                json.Append("totalLogSize", totalLogSize);
                json.Append("averageDailyLogSize", averageDailyLogSize);
                json.Append("totalArchiveSize", totalArchiveSize);
                json.Append("averageDailyArchiveSize", averageDailyArchiveSize);

                json.Append("logs", JsonObject.NewArray());
                foreach (string log in this.Logs.Keys)
                    json["logs"].Push(this.Logs[log].ToJsonObject());

                json.Append("archives", JsonObject.NewArray());
                foreach (string log in this.Archive.Keys)
                    json["archives"].Push(this.Archive[log].ToJsonObject());

                // "dates", "archiveDates" and the totals are output only. RestoreJson reads just
                // sourceID, logs and archives, and these figures are recomputed on every
                // serialization.
                json.Append("dates", JsonObject.NewArray());
                foreach (DateTime date in logSizeByDate.Keys)
                    json["dates"].Push(JsonObject.NewObject()
                        .Append("date", date)
                        .Append("size", logSizeByDate[date]));

                json.Append("archiveDates", JsonObject.NewArray());
                foreach (DateTime date in archiveSizeByDate.Keys)
                    json["archiveDates"].Push(JsonObject.NewObject()
                        .Append("date", date)
                        .Append("size", archiveSizeByDate[date]));

                return json;
            }
        }

        /// <summary>
        /// Reached from LogMetadata.Increment with Logs already locked. Only Logs is updated here,
        /// never Archive.
        /// </summary>
        public void Increment(DateTime date, string log, int messages, long totalSize)
        {
            LogMetadataEntry entry = Support.Force(this.Logs, log);
            entry.Log = log;
            entry.Increment(date, messages, totalSize);
        }
    }

    #endregion
    #region LogMetadataEntry

    /// <summary>
    /// Counters for one log file: MessageCount grows cumulatively, Size holds the latest whole file
    /// size, and Dates splits both by calendar day.
    /// </summary>
    public class LogMetadataEntry : IJsonObjectConvertible
    {
        public LogMetadataEntry()
        {
            this.Dates = new SortedList<DateTime, LogMetadataEntryDateInfo>();
        }

        public LogMetadataEntry(JsonObject json) : this()
        {
            this.RestoreJson(json);
        }

        public string Log { get; set; }
        public long MessageCount { get; set; }
        public long Size { get; set; }
        public long ArchiveSize { get; set; }
        public SortedList<DateTime, LogMetadataEntryDateInfo> Dates { get; private set; }

        public void RestoreJson(JsonObject json)
        {
            this.Log = (string)json["log"];
            this.MessageCount = (long)json["messageCount"];
            this.Size = (long)json["size"];
            // archiveSize is optional in the JSON and defaults to 0. A value equal to Size is
            // treated as unset and reset to 0, which makes LogMetadataSource.RestoreJson read the
            // length again from disk.
            this.ArchiveSize = (long)json.GetDefault("archiveSize", 0);
            if (this.ArchiveSize != 0 && this.ArchiveSize == this.Size)
                this.ArchiveSize = 0;

            this.Dates.Clear();
            foreach (JsonObject item in json["dates"])
                this.Dates[((DateTime)item["date"]).Date] = new LogMetadataEntryDateInfo(item);
        }

        public JsonObject ToJsonObject()
        {
            return JsonObject.NewObject()
                .Append("log", this.Log)
                .Append("messageCount", this.MessageCount)
                .Append("size", this.Size)
                .AppendIf(this.ArchiveSize > 0, "archiveSize", this.ArchiveSize)
                .Append("dates", this.Dates.Values.ToArray());
        }

        /// <summary>
        /// messages is a delta that is added to the count, but totalSize is the log's whole current
        /// size and replaces Size.
        /// </summary>
        public void Increment(DateTime date, long messages, long totalSize)
        {
            this.MessageCount += messages;
            this.Size = totalSize;

            LogMetadataEntryDateInfo info = Support.Force(this.Dates, date.Date);
            info.Date = date.Date;
            info.MessageCount = info.MessageCount + messages;
            // Today's size is whatever remains after the other days' sizes are taken away. For
            // example, day 1 holds 100 and the file reaches 160 on day 2, so day 2 gets 60. If the
            // file grows to 200 later that same day, day 2 becomes 100.
            info.Size = totalSize - this.Dates.Values
                .Where(di => di.Date.Date != date.Date)
                .Select(di => di.Size)
                .Sum();
        }
    }

    #endregion
    #region LogMetadataEntryDateInfo

    /// <summary>
    /// One day's share of a log. The JSON key here is "messages", not "messageCount" as on the
    /// entry. ToJsonObject always writes "archiveSize", which RestoreJson reads without a default.
    /// </summary>
    public class LogMetadataEntryDateInfo : IJsonObjectConvertible
    {
        public LogMetadataEntryDateInfo()
        {
        }

        public LogMetadataEntryDateInfo(JsonObject json) : this()
        {
            this.RestoreJson(json);
        }

        public DateTime Date { get; set; }
        public long MessageCount { get; set; }
        public long Size { get; set; }
        public long ArchiveSize { get; set; }

        void RestoreJson(JsonObject json)
        {
            this.Date = (DateTime)json["date"];
            this.MessageCount = (long)json["messages"];
            this.Size = (long)json["size"];
            this.ArchiveSize = (long)json["archiveSize"];
        }

        public JsonObject ToJsonObject()
        {
            return JsonObject.NewObject()
                .Append("date", this.Date)
                .Append("messages", this.MessageCount)
                .Append("size", this.Size)
                .Append("archiveSize", this.ArchiveSize);
        }
    }

    #endregion
}

/*
 * Keeps message counters for each source: a running total, the rate over the current one-second
 * window and its peak, 15-minute averages of those rates, and counts per day. Statistics maps
 * SourceID to SyslogSourceStatistics under a lock on its dictionary and creates an entry on a
 * source's first Increment. Subtract removes a vanished log's counts. Restore and Commit load and
 * save the JSON file at Core.Settings.PathStatistics. Purge trims 15-minute slots older than 24
 * hours and days older than 31 days.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.Remoting;
using System.IO;
using Microsoft.Win32;
using System.Xml.Linq;

namespace Ralroro.SyslogServer.Core
{
    #region Statistics

    public class Statistics : IJsonObjectConvertible, IEnumerable<SyslogSourceStatistics>
    {
        #region Variables

        /// <summary>
        /// Keyed by SourceID. Each SyslogSourceStatistics also locks itself in Increment and Purge.
        /// </summary>
        private Dictionary<string, SyslogSourceStatistics> statistics;

        #endregion
        #region Constructors

        public Statistics()
            : base()
        {
            statistics = new Dictionary<string, SyslogSourceStatistics>();
        }

        public Statistics(JsonObject json) : this()
        {
            this.RestoreJson(json);
        }

        void RestoreJson(JsonObject json)
        {
            this.statistics.Clear();
            // Each member name is a SourceID. The earlier contents are cleared, so restore
            // replaces rather than merges.
            foreach (string item in json.GetMembers())
            {
                this.statistics[item] = new SyslogSourceStatistics(json[item]);
            }
        }

        public JsonObject ToJsonObject()
        {
            lock (this.statistics)
            {
                JsonObject json = JsonObject.NewObject();
                foreach (string sourceID in this.statistics.Keys)
                    json.Append(sourceID, statistics[sourceID].ToJsonObject());

                return json;
            }
        }

        public void Restore()
        {
            // With no file, the current counters are kept. Errors are logged, not thrown. A parse
            // error leaves the counters untouched, but an error while rebuilding can leave only
            // the sources read so far.
            if (File.Exists(Core.Settings.PathStatistics))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(Core.Settings.PathStatistics))
                    {
                        this.RestoreJson(JsonObject.Parse(sr.ReadToEnd()));
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Error while restoring statistics: {0}", e);
                }
            }

        }

        public void Commit()
        {
            Core.SafeCommit(Core.Settings.PathStatistics, this.ToJsonObject());   
        }

        public void Purge()
        {
            lock (this.statistics)
            {
                foreach (string statItem in this.statistics.Keys)
                    this.statistics[statItem].Purge();
            }
        }

        public void Increment(string sourceID, long messageCount)
        {
            lock (statistics)
            {
                SyslogSourceStatistics stats;
                // The first Increment for a source creates its entry. Subtract, in contrast, never
                // creates one.
                if (!statistics.TryGetValue(sourceID, out stats))
                    statistics[sourceID] = stats = new SyslogSourceStatistics();

                stats.Increment(messageCount);
            }
        }

        public void Subtract(string sourceID, LogMetadataEntry entry)
        {
            lock (statistics)
            {
                SyslogSourceStatistics stats;
                if (!statistics.TryGetValue(sourceID, out stats))
                    return;

                stats.Subtract(entry);
            }
        }

        public SyslogSourceStatistics GetStatistics(string sourceID)
        {
            lock (statistics)
            {
                // Returns the live shared object, not a copy. Readers see later increments as they
                // happen.
                if (statistics.ContainsKey(sourceID))
                    return statistics[sourceID];
            }
            return null;
        }



        /// <summary>
        /// Enumerates a copy taken under the lock, so an Increment for a new source during
        /// enumeration does not disturb it.
        /// </summary>
        public IEnumerator<SyslogSourceStatistics> GetEnumerator()
        {
            lock (statistics)
                return statistics.Values.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion
    }

    #endregion
    #region SyslogSourceStatistics

    public class SyslogSourceStatistics : IJsonObjectConvertible
    {
        /// <summary>
        /// T15m is the width of an averaging slot; T1s is the length of a rate window.
        /// </summary>
        private static readonly TimeSpan T15m = new TimeSpan(0, 15, 0);
        private static readonly TimeSpan T1s  = new TimeSpan(0, 0, 1);
        /// <summary>
        /// Set at construction, including restore from JSON, so the first rate window is measured
        /// from that moment.
        /// </summary>
        private DateTime lastUpdate = DateTime.Now;

        public SyslogSourceStatistics() : base()
        {
            this.MessagesPerSecond15mHistory = new List<long>();
            this.MessagesByDate = new SortedList<DateTime, long>();
            this.MessagesPerSecondBy15m = new SortedList<DateTime, long>();
        }

        public SyslogSourceStatistics(JsonObject json) : this()
        {
            // The per-second history is not saved, so a restored source starts its current
            // 15-minute slot with no samples.
            this.TotalMessages = (long)json["totalMessages"];
            this.MessagesPerSecond = (long)json["messagesPerSecond"];
            this.MessagesPerSecondMax = (long)json["messagesPerSecondMax"];

            this.MessagesPerSecondBy15m.Clear();
            foreach (JsonObject item in json["avgMessagesPerSecond"])
                this.MessagesPerSecondBy15m[(DateTime)item["time"]] = (long)item["count"];
    
            this.MessagesByDate.Clear();
            foreach (JsonObject item in json["messagesByDate"])
                this.MessagesByDate[((DateTime)item["date"]).Date] = (long)item["count"];        

            // Purging straight away drops data that aged out while the file sat on disk.
            this.Purge();
        }

        public JsonObject ToJsonObject()
        {
            JsonObject jsonItem = JsonObject.NewObject();

            jsonItem["totalMessages"] = this.TotalMessages;
            jsonItem["messagesPerSecond"] = this.MessagesPerSecond;
            jsonItem["messagesPerSecondMax"] = this.MessagesPerSecondMax;

            jsonItem["avgMessagesPerSecond"] = JsonObject.NewArray();
            foreach (KeyValuePair<DateTime, long> item in this.MessagesPerSecondBy15m)
                jsonItem["avgMessagesPerSecond"].Push(JsonObject.NewObject()
                    .Append("time",item.Key)
                    .Append("count",item.Value));
        
            jsonItem["messagesByDate"] = JsonObject.NewArray();
            foreach (KeyValuePair<DateTime, long> item in this.MessagesByDate)
                jsonItem["messagesByDate"].Push(JsonObject.NewObject()
                    .Append("date",item.Key)
                    .Append("count",item.Value));

            return jsonItem;
        }

        public long TotalMessages { get; set; }
        public long MessagesPerSecond { get; set; }
        public long MessagesPerSecondMax { get; set; }
        public List<long> MessagesPerSecond15mHistory { get; private set; }
        public SortedList<DateTime, long> MessagesPerSecondBy15m { get; private set; }
        public SortedList<DateTime, long> MessagesByDate { get; private set; }

        public void Increment(long messageCount)
        {
            lock (this)
            {
                DateTime now = DateTime.Now;
                var today = now.Date;
                // slot is the 15-minute slot of the current time as given by Quantise. It is
                // compared with the slot of lastUpdate to detect a slot change.
                var slot = now.Quantise(T15m);

                long count;
                if (!this.MessagesByDate.TryGetValue(today, out count))
                    count = 0;

                this.MessagesByDate[today] = count + messageCount;

                // MessagesPerSecond gathers counts until more than one second has passed since
                // lastUpdate. At that point it is stored in the history and reset. For example,
                // three calls of 10 within a second reach 30; a call 1.2 s later stores 30, resets
                // the counter and then adds its own count.
                if (now - this.lastUpdate > T1s)
                {
                    this.MessagesPerSecond15mHistory.Add(this.MessagesPerSecond);
                    this.MessagesPerSecond = 0;

                    DateTime lastUpdateSlot = this.lastUpdate.Quantise(T15m);

                    // When the slot changes, the history's average is stored under the previous
                    // slot, truncated to a long: samples 30, 10 and 20 give 20. The history cannot
                    // be empty here because Add has just run, so Average cannot fail on an empty
                    // list.
                    if (lastUpdateSlot != slot)
                    {
                        this.MessagesPerSecondBy15m[lastUpdateSlot] = (long)this.MessagesPerSecond15mHistory.Average();
                        this.MessagesPerSecond15mHistory.Clear();
                    }
                    this.lastUpdate = now;
                }

                this.TotalMessages += messageCount;
                this.MessagesPerSecond += messageCount;

                // The peak is checked after each addition, so it records the largest one-second
                // window seen so far.
                if (this.MessagesPerSecond > this.MessagesPerSecondMax)
                    this.MessagesPerSecondMax = this.MessagesPerSecond;

                // Purge locks this object again, which is allowed because C# locks can be
                // re-entered by the same thread.
                this.Purge();
            }
        }

        /// <summary>
        /// Runs under the Statistics dictionary lock but not under this object's lock. Days already
        /// purged are skipped, and the per-second figures are not touched.
        /// </summary>
        public void Subtract(LogMetadataEntry entry)
        {
            this.TotalMessages -= entry.MessageCount;
            foreach (DateTime key in entry.Dates.Keys)
            {
                LogMetadataEntryDateInfo info = entry.Dates[key];

                if (this.MessagesByDate.ContainsKey(key))
                    this.MessagesByDate[key] -= info.MessageCount;
            }
        }

        public void Purge()
        {
            lock (this)
            {
                // Cut-offs are measured from now. Day keys fall at midnight, so a day is dropped
                // once its midnight is more than 31 days ago.
                DateTime t24h = DateTime.Now.AddDays(-1);
                DateTime t31d = DateTime.Now.AddDays(-31);

                // The keys are copied to an array because removing from a SortedList while
                // enumerating its keys would throw.
                foreach (DateTime key in this.MessagesPerSecondBy15m.Keys.ToArray())
                    if (key < t24h) this.MessagesPerSecondBy15m.Remove(key);

                foreach (DateTime key in this.MessagesByDate.Keys.ToArray())
                    if (key < t31d) this.MessagesByDate.Remove(key);
            }
        }
    }

    #endregion
}

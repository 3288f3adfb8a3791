/*
 * Implements the API handlers for syslog sources: listing, enabling, disabling, adding or
 * updating, and deleting entries; reporting per-source and global statistics; and listing or
 * downloading log and archive files. Every public handler first calls Core.VerifyLogin and returns
 * null when it fails. It then locks Core.Settings.Sources, so these handlers do not interleave
 * their reads and edits of that shared list. Sizes come from Core.LogMetadata and message counts
 * from Core.Statistics, each looked up by source ID, and either lookup may return null. An unknown
 * ID gives an error string, an empty object or false, depending on the handler.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;

namespace Ralroro.SyslogServer.Core
{
  public static partial class API
  {
    /// <summary>
    /// Methods relating to the creation and management of sources
    /// </summary>
    public static class Sources
    {
      //list
      public static JsonObject List(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        // A failed login check returns null before any source data is read.
        if (!Core.VerifyLogin(context, request))
          return null;

        // JsonObject.Convert serializes the whole list while the lock is held, so the other
        // handlers here cannot add or remove entries during the conversion.
        lock (Core.Settings.Sources)
          return JsonObject.Convert(Core.Settings.Sources);
      }

      //enable
      public static JsonObject Enable(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          // IDs are matched with ordinary string equality, so case must match exactly. data["id"]
          // is cast again for each element compared.
          SyslogSource ss = Core.Settings.Sources.Find(s => s.ID == (string)data["id"]);
          
          if (ss != null)
          {
            // Only the flag is set here; no writer is opened or closed.
            ss.Enabled = true;
            return true;
          }
          // An unknown ID produces a plain message string, which is returned in place of true.
          return "Source " + (string)data["id"] + " does not exist";
        }
      }

      //disable
      public static JsonObject Disable(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          SyslogSource ss = Core.Settings.Sources.Find(s => s.ID == (string)data["id"]);
          if (ss != null)
          {
            ss.Enabled = false;
            // Disabling sets the flag first and then calls CloseWriter on the source, still under
            // the lock.
            ss.CloseWriter();
            return true;
          }
          return "Source " + (string)data["id"] + " does not exist";
        }
      }

      //add
      public static JsonObject Add(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          // A non-empty ID that matches an existing source updates that object in place through
          // CopyFrom, so it keeps its position in the list. An unmatched ID appends a new source.
          // A null or empty ID always appends a new entry.
          if (data["id"] != null && (string)data["id"] != "")
          {
            SyslogSource ss = Core.Settings.Sources.Find(s => s.ID == (string)data["id"]);
            if (ss != null)
              ss.CopyFrom(new SyslogSource(data));
            else
              Core.Settings.Sources.Add(new SyslogSource(data));
          }
          else
            Core.Settings.Sources.Add(new SyslogSource(data));
          // Returns true on both the update path and the add path.
          return true;
        }
      }

      //delete
      public static JsonObject Delete(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          SyslogSource ss = Core.Settings.Sources.Find(s => s.ID == (string)data["id"]);
          if (ss != null)
          {
            // The entry is removed from the list before its writer is closed, and both steps
            // happen under the lock.
            Core.Settings.Sources.Remove(ss);
            ss.CloseWriter();
            return true;
          }
          return "Source " + (string)data["id"] + " does not exist";
        }
      }

      //stats
      public static JsonObject Stats(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          SyslogSource ss = Core.Settings.Sources.Find(s => s.ID == (string)data["id"]);
          
          if (ss != null)
          {
            // Statistics are fetched with the request ID, which equals ss.ID because Find matched
            // it. Both this lookup and the metadata lookup may return null, and each is tested
            // before its values are read.
            SyslogSourceStatistics sss = Core.Statistics.GetStatistics((string)data["id"]);

            LogMetadataSource sourceLogMetadata = Core.LogMetadata.GetSource(ss.ID);
              

            JsonObject result = JsonObject.NewObject();
            long logSize = 0;
            long archiveSize = 0;

            // The totals add up each live log entry's Size and each archive entry's ArchiveSize,
            // counting null entries as 0. Without metadata, both totals stay 0.
            if (sourceLogMetadata != null)
            {
              if (sourceLogMetadata.Logs != null && sourceLogMetadata.Logs.Values != null)
                logSize = sourceLogMetadata.Logs.Values.Sum(lme => { return lme == null ? 0 : lme.Size; } );
              if (sourceLogMetadata.Archive != null && sourceLogMetadata.Archive.Values != null)
                archiveSize = sourceLogMetadata.Archive.Values.Sum(lme => { return lme == null ? 0 : lme.ArchiveSize; } );
            }

            result.Append("id", ss.ID);
            result.Append("displayName", ss.DisplayName);
            result.Append("sourceHost", ss.SourceHost);
            result.Append("sourceIP", ss.SourceIP.ToString());
            // Missing statistics fall back to 0 rather than leaving the key out, so the result
            // always carries the same set of keys.
            result.Append("messagesPerSecond", sss != null ? sss.MessagesPerSecond : 0);
            result.Append("messages", sss != null ? sss.TotalMessages : 0);
            result.Append("size", logSize);
            result.Append("archiveSize", archiveSize);
            
            JsonObject dates = JsonObject.NewArray();
            // Date rows are emitted in ascending key order. With metadata, each row's size adds
            // the per-date Size of every log file that has an entry for that date, and archiveSize
            // does the same with ArchiveSize over archive files. For example, a date spread over
            // two files of 300 and 200 bytes reports 500. Both sums are cast to int.
            if (sss != null && sourceLogMetadata != null)
            {
              foreach (var date in sss.MessagesByDate.Keys.OrderBy(dt => { return dt; }))
              {
                dates.Push(
                  JsonObject.NewObject()
                    .Append("date", date)
                    .Append("messages", sss.MessagesByDate[date])
                    .Append("size", (int)sourceLogMetadata.Logs.Where(log => { return log.Value != null && log.Value.Dates.ContainsKey(date); }).Select(log => { return log.Value.Dates[date].Size; }).Sum())
                    .Append("archiveSize", (int)sourceLogMetadata.Archive.Where(log => { return log.Value != null && log.Value.Dates.ContainsKey(date); }).Select(log => { return log.Value.Dates[date].ArchiveSize; }).Sum())
                );
              }
            }
            else if (sss != null)
            {
              // Statistics without metadata still list every date with its message count, with
              // both sizes forced to 0. With no statistics at all, the dates array stays empty.
              foreach (var date in sss.MessagesByDate.Keys.OrderBy(dt => { return dt; }))
                dates.Push(
                  JsonObject.NewObject()
                    .Append("date", date)
                    .Append("messages", sss.MessagesByDate[date])
                    .Append("size", 0)
                    .Append("archiveSize", 0)
                );

            }
            result.Append("dates", dates);
            
            return result;
          }
          // An unknown ID yields an empty object here, not the error string used by Enable,
          // Disable and Delete.
          return JsonObject.NewObject();
        }
      }

      public static JsonObject LogMetadata(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          // Metadata is looked up by the raw request ID, and no matching entry in the source list
          // is required.
          LogMetadataSource sourceLogMetadata = Core.LogMetadata.GetSource((string)data["id"]);
          if (sourceLogMetadata != null)
          {
            return sourceLogMetadata.ToJsonObject();
          }
          return JsonObject.NewObject();
        }
      }

      public static JsonObject GlobalStats(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          JsonObject result = JsonObject.NewObject();
          
          // One statistics lookup and one metadata lookup are made per configured source and
          // stored in dictionaries keyed by ID. A duplicate ID therefore contributes only one
          // entry to the totals.
          System.Collections.Generic.Dictionary<string, SyslogSourceStatistics> sourceStatistics = new System.Collections.Generic.Dictionary<string, SyslogSourceStatistics>();
          System.Collections.Generic.Dictionary<string, LogMetadataSource> sourceLogMetadata = new System.Collections.Generic.Dictionary<string, LogMetadataSource>();

          foreach (SyslogSource source in Core.Settings.Sources)
          {
            sourceStatistics[source.ID] = Core.Statistics.GetStatistics(source.ID);
            sourceLogMetadata[source.ID] = Core.LogMetadata.GetSource(source.ID);
          }

          // The global totals add each source's log Size and archive ArchiveSize values, treating
          // a null source or a null entry as 0.
          result.Append("totalLogSize", sourceLogMetadata.Values.Sum(lms => 
          { 
            if (lms == null)
              return 0;
            return lms.Logs.Values.Sum(lme => 
              { 
                return lme == null ? 0 : lme.Size; 
              });
          } ));
          result.Append("totalArchiveSize", sourceLogMetadata.Values.Sum(lms => 
          { 
            if (lms == null)
              return 0;
            return lms.Archive.Values.Sum(lme => 
              { 
                return lme == null ? 0 : lme.ArchiveSize; 
              });
          } ));
          result.Append("totalMessages", sourceStatistics.Values.Sum(sss => { return sss != null ? sss.TotalMessages : 0; } ));
          result.Append("totalMessagesPerSecond", sourceStatistics.Values.Sum(sss => { return sss != null ? sss.MessagesPerSecond : 0; } ));
          // This adds up each source's own peak rate, so it is a sum of separate maxima rather
          // than one peak measured across all sources. For example, peaks of 40 and 60 reached at
          // different times give 100.
          result.Append("totalMessagesPerSecondMax", sourceStatistics.Values.Sum(sss => { return sss != null ? sss.MessagesPerSecondMax : 0; } ));
          // The per-source array is built in a second pass that repeats the lookups instead of
          // reading the dictionaries. A duplicated ID therefore appears here once per configured
          // entry.
          result["sources"] = JsonObject.NewArray();
          
          foreach (SyslogSource ss in Core.Settings.Sources)
          {
            LogMetadataSource sourceLogFiles = Core.LogMetadata.GetSource(ss.ID);
            SyslogSourceStatistics sss = Core.Statistics.GetStatistics(ss.ID);
            JsonObject dates = JsonObject.NewArray();
            if (sss != null)
            {
              foreach (var date in sss.MessagesByDate.Keys.OrderBy(dt => { return dt; }))
              {
                dates.Push(
                  JsonObject.NewObject()
                    .Append("date", date)
                    .Append("messages", sss.MessagesByDate[date])
                    .Append("size", sourceLogFiles != null ? sourceLogFiles.Logs.Sum(o => 
                      { 
                        if (o.Value == null)
                          return 0;

                        // Here a day's size is found by comparing every date info's Date with the
                        // key and summing the matches, rather than by the keyed lookup Stats uses,
                        // and the sum is not cast to int.
                        return o.Value.Dates.Sum(di => 
                        { 
                          return di.Value.Date == date ? di.Value.Size : 0; 
                        } ); 
                      } ) : 0)
                    .Append("archiveSize", sourceLogFiles != null ? sourceLogFiles.Archive.Sum(o => 
                      { 
                        if (o.Value == null)
                          return 0;
                        return o.Value.Dates.Sum(di => 
                        { 
                          return di.Value.Date == date ? di.Value.ArchiveSize : 0; 
                        } );
                      } ) : 0)
                );
              }
            }
            // The per-source size and archiveSize values add up whole-file Size and ArchiveSize,
            // not the per-date figures in the dates array.
            result["sources"].Push(
              JsonObject.NewObject()
                .Append("id", ss.ID)
                .Append("displayName", ss.DisplayName)
                .Append("sourceHost", ss.SourceHost)
                .Append("size", sourceLogFiles != null ? sourceLogFiles.Logs.Sum(o => 
                  { 
                    return o.Value != null ? o.Value.Size : 0; 
                  } ) : 0)
                .Append("messages", sss != null ? sss.TotalMessages : 0)
                .Append("archiveSize", sourceLogFiles != null ? sourceLogFiles.Archive.Sum(o => 
                  { 
                    return o.Value != null ? o.Value.ArchiveSize : 0; 
                  } ) : 0)
                .Append("dates", dates)
            );
          }

          return result;
        }
      }

      /// <summary>
      /// Get a list of files that are currently in the log folder
      /// </summary>
      public static JsonObject FileList(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          SyslogSource ss = Core.Settings.Sources.Find(s => s.ID == (string)data["id"]);
          if (ss != null)
          {
            LogMetadataSource sourceLogMetadata = Core.LogMetadata.GetSource(ss.ID);
            
            // The folder is computed for DateTime.Now, and each listed path joins it with the
            // entry's Log value.
            string folder = ss.GetLogFolderPath(DateTime.Now);
            return ConvertLogMetadataToJson(sourceLogMetadata, folder, false);
          }
          // An unknown source gives an error string, while an empty listing gives an empty array.
          return "Source " + (string)data["id"] + " does not exist";
        }
      }

      /// <summary>
      /// Get a file from the log folder
      /// </summary>
      public static JsonObject GetFile(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          SyslogSource ss = Core.Settings.Sources.Find(s => s.ID == (string)data["id"]);
          if (ss != null)
          {
            string folder = ss.GetLogFolderPath(DateTime.Now);

            // The requested name is flattened before joining: ".." collapses to ".", and both
            // slash kinds become "_". For example, "a/../b.log" becomes "a_._b.log".
            string file = Path.Combine(
              folder,
              data["file"].ToString().Replace("..", ".").Replace("\\", "_").Replace("/", "_")
            );

            // Rejects any joined path that does not begin with the folder. This covers a rooted
            // name, which Path.Combine returns in place of the folder.
            if (!file.StartsWith(folder))
              return false;

            // Both rejections return false, which differs from the error string returned for an
            // unknown source.
            if (!File.Exists(file))
              return false;

            // The content type, status and Content-Disposition header are set before Pipe writes
            // the body, because HttpListenerResponse sends headers with the first output write.
            response.ContentType = "application/x-octet-stream";
            response.StatusCode = 200;
            context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(file) + "\"");

            try
            {
              // FileShare.ReadWrite lets the download open a file that another stream still has
              // open for writing.
              using (Stream reader = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
              {
                Support.Pipe(reader, response.OutputStream);
              }
            }
            catch (Exception e)
            {
              // A failure during the copy is only logged. The override token below is returned
              // both on success and after such a failure.
              Log.Error("GetFile: Error during Pipe read/write: {0}", e);
            }
            return SyslogHttpServer.APIOverrideResponseToken;
          }
          return "Source " + (string)data["id"] + " does not exist";
        }
      }

      /// <summary>
      /// Get a list of files that are currently in the log archive
      /// </summary>
      public static JsonObject ArchiveList(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          SyslogSource ss = Core.Settings.Sources.Find(s => s.ID == (string)data["id"]);
          if (ss != null)
          {
            LogMetadataSource sourceLogMetadata = Core.LogMetadata.GetSource(ss.ID);

            // Mirrors FileList, but uses the archive folder and asks ConvertLogMetadataToJson for
            // archive entries and their ArchiveSize.
            string folder = ss.GetArchiveFolderPath(DateTime.Now);
            return ConvertLogMetadataToJson(sourceLogMetadata, folder, true);

          }
          return "Source " + (string)data["id"] + " does not exist";
        }
      }

      /// <summary>
      /// Get a file from the log archive
      /// </summary>
      public static JsonObject GetArchive(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        lock (Core.Settings.Sources)
        {
          SyslogSource ss = Core.Settings.Sources.Find(s => s.ID == (string)data["id"]);
          if (ss != null)
          {
            // Applies the same name flattening, folder check, headers and streaming as GetFile,
            // but against the archive folder.
            string folder = ss.GetArchiveFolderPath(DateTime.Now);

            string file = Path.Combine(
              folder,
              data["file"].ToString().Replace("..", ".").Replace("\\", "_").Replace("/", "_")
            );

            if (!file.StartsWith(folder))
              return false;

            if (!File.Exists(file))
              return false;

            response.ContentType = "application/x-octet-stream";
            response.StatusCode = 200;
            context.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + Path.GetFileName(file) + "\"");

            try
            {
              using (Stream reader = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
              {
                Support.Pipe(reader, response.OutputStream);
              }
            }
            catch (Exception e)
            {
              Log.Error("GetArchive: Error during Pipe read/write: {0}", e);
            }
            return SyslogHttpServer.APIOverrideResponseToken;
          }
          return "Source " + (string)data["id"] + " does not exist";
        }
      }

      /// <summary>
      /// Convert LogMetadata into JSON form
      /// </summary>
      private static JsonObject ConvertLogMetadataToJson(LogMetadataSource sourceLogMetadata, string folder, bool archive)
      {
        JsonObject files = JsonObject.NewArray();

        // Null metadata gives an empty array rather than null.
        if (sourceLogMetadata == null)
          return files;

        // The archive flag selects the collection, Archive or Logs, and also which size field is
        // reported below.
        foreach (LogMetadataEntry log in archive ? sourceLogMetadata.Archive.Values : sourceLogMetadata.Logs.Values)
        {
          // Any exception while describing one entry, such as a null entry, skips that entry
          // silently, and the listing continues with the next one.
          try
          {
            string path = Path.Combine(folder, log.Log);
            // FileInfo does not require the file to exist, and for a missing file LastWriteTime
            // returns a placeholder value instead of throwing.
            FileInfo fi = new FileInfo(path);
            
            //calculate sha path
            string fiSha256 = Path.ChangeExtension(path, ".sha256");

            if (fi != null)
            {
              JsonObject dates = JsonObject.NewArray();
              // Each date row reports that date's message count and live Size, even when the
              // listing is for archives.
              foreach(LogMetadataEntryDateInfo date in log.Dates.Values) {
                dates.Push(JsonObject.NewObject()
                  .Append("date", date.Date)
                  .Append("messages", date.MessageCount)
                  .Append("size", date.Size)
                );
              }

              // The sha field holds the name of a same-named sibling file with a .sha256 extension
              // when one exists, for example app.sha256 for app.log. Otherwise it is JSON null.
              // The name field strips any directories from log.Log.
              files.Push(
                JsonObject.NewObject()
                  .Append("log", path)
                  .Append("name", Path.GetFileName(log.Log))
                  .Append("modified", fi.LastWriteTime)
                  .Append("sha", File.Exists(fiSha256) ? Path.GetFileName(fiSha256) : JsonObject.Null)
                  .Append("size", archive ? log.ArchiveSize : log.Size)
                  .Append("messageCount", log.MessageCount)
                  .Append("dates", dates)
              );
            }
          }
          catch { }
        }

        return files;
      }
    }
  }
}

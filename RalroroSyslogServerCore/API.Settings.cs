using System.Linq;
using System.Net;

namespace Ralroro.SyslogServer.Core
{
  public static partial class API
  {
    /// <summary>
    /// Methods relating to configuration
    /// </summary>
    public static class Settings
    {
      //ports
      public static JsonObject Ports(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        return Core.Settings.ListenPorts.ToArray();
      }

      //set ports
      public static JsonObject SetPorts(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        // An empty list, or one whose first port is 0, is rejected with false.
        if ((int)data["length"] > 0 && (int)data[0] != 0)
        {
          bool changed = true;
          // changed stays true unless the counts match; with equal counts it ends true only when
          // some sent port is missing from the current list, so an identical set is not saved.
          if ((int)data["length"] == Core.Settings.ListenPorts.ToArray().Length)
          {
            int[] arr = Core.Settings.ListenPorts.ToArray();

            foreach (JsonObject port in data)
            {
              bool missing = true;
              foreach (int p in arr)
                if (p == (int)port)
                  missing = false;

              if (missing)
              {
                changed = true;
                break;
              }

              changed = false;
            }
          }

          // Ports are replaced as a whole, then Propagate runs before Commit, the same order as
          // the other settings writes.
          if (changed)
          {
            Core.Settings.ListenPorts.Clear();
            foreach (JsonObject port in data)
              Core.Settings.ListenPorts.Add((int)port);

            Core.Settings.Propagate();
            Core.Settings.Commit();
          }
          // True is returned even when the ports were left unchanged.
          return true;
        }
        return false;
      }

      /// <summary>
      /// Get global settings
      /// </summary>
      public static JsonObject GlobalSettings(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        return JsonObject.NewObject()
          .Append("defaultLogPath", Core.Settings.PathLogs)
          .Append("defaultArchivePath", Core.Settings.PathArchives)
          .Append("autoDiscover", Core.Settings.AutoDiscover)
          .Append("authEnabled", Core.Settings.AuthEnabled)
          .Append("authUsername", Core.Settings.AuthUsername);
      }

      /// <summary>
      /// Set global settings
      /// </summary>
      public static JsonObject SetGlobalSettings(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        // Every field is overwritten from the request; only the password may be left out.
        Core.Settings.PathLogs = (string)data["defaultLogPath"];
        Core.Settings.PathArchives = (string)data["defaultArchivePath"];
        Core.Settings.AutoDiscover = (bool)data["autoDiscover"];

        Core.Settings.AuthEnabled = (bool)data["authEnabled"];
        Core.Settings.AuthUsername = (string)data["authUsername"];
        
        // An empty or missing password keeps the stored hash; only a non-empty one is hashed and
        // replaces it.
        if (!string.IsNullOrEmpty((string)data["authPassword"]))
          Core.Settings.AuthPassword = Core.HashPassword((string)data["authPassword"]);

        Core.Settings.Propagate();
        Core.Settings.Commit();
        return true;
      }

      /// <summary>
      /// Get flag for configured initial wizard complete
      /// </summary>
      public static JsonObject GetInitConfigured(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        return Core.Settings.InitConfigured;
      }

      /// <summary>
      /// Set flag for configured initial wizard complete
      /// </summary>
      public static JsonObject SetInitConfigured(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        if (!Core.VerifyLogin(context, request))
          return null;

        // The flag is taken from the request as given.
        Core.Settings.InitConfigured = (bool)data["initConfigured"];
        Core.Settings.Propagate();
        Core.Commit();
        return true;
      }
    }
  }
}

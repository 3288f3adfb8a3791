/*
 * Returns the application version from Core.AppVersion to any caller. Unlike the settings and
 * source handlers, it makes no login check.
 */
using System;
using System.Net;

namespace Ralroro.SyslogServer.Core
{
  public static partial class API
  {
    /// <summary>
    /// Methods relating to application information
    /// </summary>
    public static class AppInfo
    {
      //version
      public static JsonObject Version(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        return Core.AppVersion;
      }
    }
  }
}

/*
 * Exposes login and logout as API handlers with the same delegate shape as the other API methods.
 * Neither handler checks for an existing login first.
 */
using System.Net;

namespace Ralroro.SyslogServer.Core
{
  public static partial class API
  {
    /// <summary>
    /// Methods relating to authentication
    /// </summary>
    public static class Auth
    {
      public static JsonObject Login(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        // Credentials arrive under the short keys "u" and "p", and whatever Core.PerformLogin
        // returns is passed back unchanged.
        return Core.PerformLogin(context, request, (string)data["u"], (string)data["p"]);
      }

      public static JsonObject Logout(string document, JsonObject data, HttpListenerContext context, HttpListenerRequest request, HttpListenerResponse response)
      {
        Core.PerformLogout(context, request);
        // Reports true whatever PerformLogout did.
        return true;
      }
    }
  }
}

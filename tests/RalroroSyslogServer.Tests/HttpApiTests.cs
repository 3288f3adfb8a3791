/*
 * Drives the HTTP API and file serving against a core started with given settings, through the
 * Call helper and a WebClient. The tests cover login with its cookie, and adding, renaming,
 * enabling, disabling and deleting sources. They also cover setting and reading ports and global
 * settings, downloading a log file, CORS headers, serving an override folder, and the 404 answers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Ralroro.SyslogServer.Core;
using Xunit;
using static Ralroro.SyslogServer.Tests.RunningCore;

namespace Ralroro.SyslogServer.Tests
{
	public class HttpApiTests
	{
		[Fact]
		public void AuthAnswers401UntilLoginAndAgainAfterLogout()
		{
			using (new RunningCore("{\"InitConfigured\":true,\"AuthEnabled\":true,\"Ports\":[15181],\"Sources\":[]}"))
			{
				HttpStatusCode status;
				var cookies = new CookieContainer();
				// With AuthEnabled, calls made before login are answered with 401.
				Call("Sources/List", null, out status, cookies);
				Assert.Equal(HttpStatusCode.Unauthorized, status);

				// A wrong password gives an empty string and sets no cookie. The right one for
				// admin gives a token equal to the t cookie.
				Assert.Equal("", (string)Call("Auth/Login", "{\"u\":\"admin\",\"p\":\"wrong\"}", cookies));
				Assert.Equal(0, cookies.Count);
				var token = (string)Call("Auth/Login", "{\"u\":\"admin\",\"p\":\"admin\"}", cookies);
				Assert.Equal(token, cookies.GetCookies(new Uri(Api + "Auth/Login"))["t"].Value);
				// The cookie is set for the login's folder; a page sends it to the whole API.
				cookies.Add(new Cookie("t", token, "/", "127.0.0.1"));
				Assert.Equal("[]", Call("Sources/List", null, cookies).Stringify());

				Assert.True((bool)Call("Auth/Logout", "{}", cookies));
				Call("Sources/List", null, out status, cookies);
				Assert.Equal(HttpStatusCode.Unauthorized, status);
			}
		}

		[Fact]
		public void SourcesAreAddedListedEnabledDisabledAndDeleted()
		{
			using (new RunningCore())
			{
				Assert.True((bool)Call("Sources/Add", "{\"displayName\":\"router\",\"sourceHost\":\"10.9.8.7\",\"port\":15182}"));
				// The id is the one the server assigned to the source just added.
				var id = "{\"id\":\"" + (string)Call("Sources/List")[0]["id"] + "\"}";
				// Add with an existing id updates that source instead of adding a new one, so the
				// list still holds a single renamed source.
				Assert.True((bool)Call("Sources/Add", id.Replace("}", ",\"displayName\":\"renamed\",\"sourceHost\":\"10.9.8.7\"}")));
				Assert.True((bool)Call("Sources/Disable", id));
				var listed = Call("Sources/List");
				Assert.Equal(1, (int)listed["length"]);
				Assert.Equal("renamed", (string)listed[0]["displayName"]);
				Assert.False((bool)listed[0]["enabled"]);

				Assert.True((bool)Call("Sources/Enable", id));
				Assert.True((bool)Call("Sources/List")[0]["enabled"]);
				Assert.True((bool)Call("Sources/Delete", id));
				Assert.Equal("[]", Call("Sources/List").Stringify());
				// An unknown id gives a message text instead of true or false.
				Assert.Equal("Source nope does not exist", (string)Call("Sources/Enable", "{\"id\":\"nope\"}"));
			}
		}

		[Fact]
		public void SettingsAreSetAndReadBack()
		{
			using (var core = new RunningCore())
			{
				Assert.False((bool)Call("Settings/GetInitConfigured"));
				Assert.True((bool)Call("Settings/SetInitConfigured", "{\"initConfigured\":true}"));
				Assert.True((bool)Call("Settings/GetInitConfigured"));

				// An empty list and port 0 are both refused with false before a valid pair is
				// stored.
				Assert.False((bool)Call("Settings/SetPorts", "[]"));
				Assert.False((bool)Call("Settings/SetPorts", "[0]"));
				Assert.True((bool)Call("Settings/SetPorts", "[15183,15184]"));
				Assert.Equal("[15183,15184]", Call("Settings/Ports").Stringify());

				var global = JsonObject.NewObject()
					.Append("defaultLogPath", Path.Combine(core.DataPath, "OtherLogs"))
					.Append("defaultArchivePath", Path.Combine(core.DataPath, "OtherArchive"))
					.Append("autoDiscover", true)
					.Append("authEnabled", false)
					.Append("authUsername", "root");
				// With no password the stored one stays.
				Assert.True((bool)Call("Settings/SetGlobalSettings", global.Stringify()));
				// The settings come back exactly as sent, member order included, and the new log
				// folder has been created.
				Assert.Equal(global.Stringify(), Call("Settings/GlobalSettings").Stringify());
				Assert.True(Directory.Exists(Path.Combine(core.DataPath, "OtherLogs")));
				// The password is kept as a hash, here still that of admin.
				Assert.Equal(Core.Core.HashPassword("admin"), Core.Core.Settings.AuthPassword);
			}
		}

		[Fact]
		public void FilesDownloadRoutesCorsAndResourceOverride()
		{
			// Prepares the data folder before start: a site folder holding index.html, and
			// settings with a CORS origin, one local source and ResourceOverride pointing at that
			// folder.
			Action<string> site = data =>
			{
				Directory.CreateDirectory(Path.Combine(data, "site"));
				File.WriteAllText(Path.Combine(data, "site", "index.html"), "<p>ui</p>");
				File.WriteAllText(Path.Combine(data, "Settings.json"), "{\"InitConfigured\":true,\"CorsAllowOrigin\":\"https://ui.example\",\"ResourceOverride\":"
					+ JsonObject.Convert(Path.Combine(data, "site")).Stringify() + ",\"Ports\":[15185],\"Sources\":[" + LocalSource(15185) + "]}");
			};
			using (new RunningCore(null, site))
			using (var web = new WebClient())
			{
				SendUdp(15185, "<14>download me");
				var text = WaitForLog("download me");
				// The file name of the local source's only log file.
				var name = Path.GetFileName(Core.Core.LogMetadata.GetSource("local").Logs.Keys.Single());

				// GetFile answers with the log text as an attachment and the configured CORS
				// origin; a file the source does not have gives false.
				Assert.Equal(text, web.DownloadString(Api + "Sources/GetFile?id=local&file=" + name));
				Assert.Equal("attachment; filename=\"" + name + "\"", web.ResponseHeaders["Content-Disposition"]);
				Assert.Equal("https://ui.example", web.ResponseHeaders["Access-Control-Allow-Origin"]);
				Assert.False((bool)Call("Sources/GetFile", "{\"id\":\"local\",\"file\":\"missing.log\"}"));
				// The root path serves index.html from the override folder.
				Assert.Equal("<p>ui</p>", web.DownloadString("http://127.0.0.1:8514/"));

				HttpStatusCode status;
				// An unknown class, an unknown method, a missing file and a path escaping the
				// override folder each give 404.
				foreach (var missing in new[] { "Nope/List", "Sources/Nope", "http://127.0.0.1:8514/missing.html", "http://127.0.0.1:8514/..%2FSettings.json" })
				{
					Call(missing, null, out status);
					Assert.Equal(HttpStatusCode.NotFound, status);
				}
			}
		}
	}
}

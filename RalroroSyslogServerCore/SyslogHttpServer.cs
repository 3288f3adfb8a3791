/*
 * Runs an HTTP listener on port 8514 whose accepting thread hands each request to the thread pool.
 * Handle adds any configured CORS headers and answers OPTIONS at once. It sends /api/ paths to a
 * public static method found by reflection and every other path to the file lookup. Each path ends
 * in Respond, which sets the status and length, writes the body and closes the response, unless a
 * handler returns APIOverrideResponseToken after writing its own. Start first stops any earlier
 * listener, so it can be called again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Ralroro.SyslogServer.Core
{
	/// <summary>
	/// Serves the handlers of API over HTTP: /api/{Class}/{Method} calls API.{Class}.{Method}, and
	/// other paths are files under Settings.ResourceOverride.
	/// </summary>
	public class SyslogHttpServer
	{
		public const string Prefix = "http://*:8514/";

		/// <summary>
		/// Returned by a handler that has written the response itself.
		/// </summary>
		public static readonly JsonObject APIOverrideResponseToken = JsonObject.NewObject();

		/// <summary>
		/// Maps file extensions, ignoring case, to content types for served files; any other
		/// extension goes out as application/octet-stream.
		/// </summary>
		private static readonly Dictionary<string, string> contentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ ".html", "text/html" }, { ".htm", "text/html" }, { ".js", "application/javascript" }, { ".css", "text/css" },
			{ ".json", "application/json" }, { ".png", "image/png" }, { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" },
		};

		private HttpListener listener;
		private Thread thread;

		public void Start()
		{
			Stop();
			listener = new HttpListener();
			listener.Prefixes.Add(Prefix);
			listener.Start();
			thread = new Thread(Run);
			thread.Start(listener);
			Log.Notice("HTTP server listening on {0}", Prefix);
		}

		public void Stop()
		{
			var httpListener = listener;
			// The field is cleared before Close because GetContext throws once the listener
			// closes. Run then sees a different listener and does not log that as an error.
			listener = null;
			if (httpListener != null)
				httpListener.Close();
			if (thread != null)
			{
				// Waits at most one second for the accepting thread.
				thread.Join(1000);
				thread = null;
			}
		}

		private void Run(object state)
		{
			var httpListener = (HttpListener)state;
			try
			{
				while (httpListener.IsListening)
				{
					var context = httpListener.GetContext();
					// Handling on pool threads lets the loop go straight back to GetContext, so
					// several requests can run at once.
					ThreadPool.QueueUserWorkItem(c => Handle((HttpListenerContext)c), context);
				}
			}
			catch (Exception ex)
			{
				if (listener == httpListener)
					Log.Error("HTTP server stopped on error: {0}", ex);
			}
		}

		private void Handle(HttpListenerContext context)
		{
			var request = context.Request;
			var response = context.Response;
			try
			{
				var settings = Core.Settings;
				AddHeader(response, "Access-Control-Allow-Origin", settings.CorsAllowOrigin);
				AddHeader(response, "Access-Control-Allow-Headers", settings.CorsAllowHeaders);
				AddHeader(response, "Access-Control-Allow-Methods", settings.CorsAllowMethods);
				AddHeader(response, "Access-Control-Allow-Credentials", settings.CorsAllowCredentials);

				var document = request.Url.AbsolutePath;
				// A preflight request gets 200 with an empty body plus the CORS headers added
				// above.
				if (request.HttpMethod == "OPTIONS")
					Respond(response, 200, null, null);
				else if (document.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
					HandleApi(context, document);
				else
					HandleResource(response, document);
			}
			catch (Exception ex)
			{
				Log.Error("HTTP server: error while handling {0}: {1}", request.Url, ex);
				// Respond may already have closed the response when the error comes, so a failure
				// to send the 500 is ignored.
				try
				{
					Respond(response, 500, null, null);
				}
				catch { }
			}
		}

		private static void AddHeader(HttpListenerResponse response, string name, string value)
		{
			if (!string.IsNullOrEmpty(value))
				response.AddHeader(name, value);
		}

		private static void HandleApi(HttpListenerContext context, string document)
		{
			// /api/Sources/List splits into api, Sources and List. Any other count of parts, an
			// unknown nested class of API or no matching public static method gives 404.
			var parts = document.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			var type = parts.Length == 3 ? typeof(API).GetNestedType(parts[1], BindingFlags.Public | BindingFlags.IgnoreCase) : null;
			var method = type != null ? type.GetMethod(parts[2], BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase) : null;
			if (method == null)
			{
				Respond(context.Response, 404, null, null);
				return;
			}

			var request = context.Request;
			string body;
			using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
				body = reader.ReadToEnd();

			JsonObject data;
			// A non-empty body must be JSON, and a parse failure ends in the 500 from Handle.
			// Without a body, the query string becomes an object of string members, and entries
			// with no key are skipped.
			if (body.Trim() != "")
				data = JsonObject.Parse(body);
			else
			{
				data = JsonObject.NewObject();
				foreach (var key in request.QueryString.AllKeys)
					if (key != null)
						data[key] = request.QueryString[key];
			}

			JsonObject result;
			try
			{
				// Handlers receive the path, the data, the context, the request and the response,
				// in this order.
				result = (JsonObject)method.Invoke(null, new object[] { document, data, context, request, context.Response });
			}
			catch (TargetInvocationException ex)
			{
				// Rethrows the handler's own exception, so Handle logs it rather than the
				// reflection wrapper.
				throw ex.InnerException;
			}

			// Compared by reference, so only that shared instance means the handler already wrote
			// the response. A null result means 401.
			if (result == APIOverrideResponseToken)
				context.Response.Close();
			else if (result == null)
				Respond(context.Response, 401, null, null);
			else
				Respond(context.Response, 200, "application/json", Encoding.UTF8.GetBytes(result.Stringify()));
		}

		/// <summary>
		/// Serves a file under ResourceOverride, never one outside it; a folder gives its index.html.
		/// </summary>
		private static void HandleResource(HttpListenerResponse response, string document)
		{
			var root = Core.Settings.ResourceOverride;
			if (root != null)
			{
				// A single trailing separator on the root makes the prefix test below reject
				// sibling folders whose names begin with the root's name.
				root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
				// The path is unescaped and its leading slash trimmed so Combine does not treat it
				// as rooted. GetFullPath then resolves "..", so /..%2FSettings.json lands outside
				// the root and gets 404.
				var file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(document).TrimStart('/')));
				if (document.EndsWith("/"))
					file = Path.Combine(file, "index.html");
				if (file.StartsWith(root) && File.Exists(file))
				{
					string contentType;
					if (!contentTypes.TryGetValue(Path.GetExtension(file), out contentType))
						contentType = "application/octet-stream";
					Respond(response, 200, contentType, File.ReadAllBytes(file));
					return;
				}
			}
			Respond(response, 404, null, null);
		}

		private static void Respond(HttpListenerResponse response, int status, string contentType, byte[] body)
		{
			response.StatusCode = status;
			if (contentType != null)
				response.ContentType = contentType;
			// The length is set before the body is written; with no body the length is 0.
			response.ContentLength64 = body != null ? body.Length : 0;
			if (body != null)
				response.OutputStream.Write(body, 0, body.Length);
			response.Close();
		}
	}
}

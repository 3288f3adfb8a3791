using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Ralroro.SyslogServer.Core
{
	public static class Support
	{
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Lowercase hex of the MD5 of the text's UTF-8 bytes.
		/// </summary>
		public static string CalculateMD5Hash(string input)
		{
			using (var md5 = MD5.Create())
				return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
		}

		/// <summary>
		/// Returns the value under key, first creating it from args through its constructor when it
		/// is missing.
		/// </summary>
		public static TValue Force<TKey, TValue>(IDictionary<TKey, TValue> dictionary, TKey key, params object[] args)
		{
			TValue value;
			if (!dictionary.TryGetValue(key, out value))
				dictionary[key] = value = (TValue)Activator.CreateInstance(typeof(TValue), args);
			return value;
		}

		public static string Format<T>(IEnumerable<T> items, Func<T, string> format, string separator)
		{
			return string.Join(separator, items.Select(format));
		}

		public static void Pipe(Stream from, Stream to)
		{
			from.CopyTo(to);
		}

		/// <summary>
		/// The member's attribute of type T, or null when it has none.
		/// </summary>
		public static T GetAttribute<T>(MemberInfo member) where T : Attribute
		{
			return (T)Attribute.GetCustomAttribute(member, typeof(T));
		}

		/// <summary>
		/// Milliseconds since 1970, counted in UTC: a local time is converted first.
		/// </summary>
		public static long ToUnixEpochUTC(DateTime time)
		{
			return (long)(time.ToUniversalTime() - Epoch).TotalMilliseconds;
		}

		/// <summary>
		/// Milliseconds since 1970, the time taken as it stands.
		/// </summary>
		public static long ToUnixEpoch(DateTime time)
		{
			return (long)(new DateTime(time.Ticks, DateTimeKind.Utc) - Epoch).TotalMilliseconds;
		}

		/// <summary>
		/// Rounds down to a whole multiple of span, e.g. 10:14 with 15 minutes gives 10:00.
		/// </summary>
		public static DateTime Quantise(this DateTime time, TimeSpan span)
		{
			return new DateTime(time.Ticks - time.Ticks % span.Ticks, time.Kind);
		}
	}
}

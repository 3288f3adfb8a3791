/*
 * Builds, reads, parses and writes JSON values in one class whose type field decides which storage
 * is used: ordered names and a member dictionary for objects, an item list for arrays, and one
 * boxed value for strings, numbers and booleans. Convert and the implicit operators turn .NET
 * values into JSON, and the explicit operators turn them back. Parse and Stringify move between
 * JSON text and these values. Parse walks the text with one position passed by reference through
 * ParseValue, ParseString, Expect and SkipWhite, and each leaves it just after what it consumed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;

namespace Ralroro.SyslogServer.Core
{
	/// <summary>
	/// A JSON value: an object whose members keep the order in which they were added, an array, a
	/// string, a number, a boolean or null.
	/// </summary>
	public class JsonObject : IEnumerable<JsonObject>
	{
		/// <summary>
		/// Midnight on 1 January 1970 UTC, the zero of the millisecond counts read back by the
		/// DateTime operator.
		/// </summary>
		private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		private readonly JsonType type;
		private readonly object value;
		/// <summary>
		/// Member names in the order they were first added, which Stringify and GetMembers follow,
		/// while the dictionary holds the values. Both exist only for an object, items only for an
		/// array, and value only for a string, number or boolean.
		/// </summary>
		private readonly List<string> names;
		private readonly Dictionary<string, JsonObject> members;
		private readonly List<JsonObject> items;

		/// <summary>
		/// Private, so every value comes from the factories, Convert, the operators or Parse. Only
		/// Object and Array get their collections, so member and item access on other types finds
		/// null collections.
		/// </summary>
		private JsonObject(JsonType type, object value = null)
		{
			this.type = type;
			this.value = value;
			if (type == JsonType.Object)
			{
				names = new List<string>();
				members = new Dictionary<string, JsonObject>();
			}
			else if (type == JsonType.Array)
				items = new List<JsonObject>();
		}

		public static JsonObject NewObject() { return new JsonObject(JsonType.Object); }
		public static JsonObject NewArray() { return new JsonObject(JsonType.Array); }
		/// <summary>
		/// A new Null value on each read, so two nulls are never the same reference.
		/// </summary>
		public static JsonObject Null { get { return new JsonObject(JsonType.Null); } }

		#region Conversion

		/// <summary>
		/// Turns a value into JSON: an enum gives its name, a DateTime the number JsonSupport writes
		/// for it, an IEnumerable an array of its converted items.
		/// </summary>
		public static JsonObject Convert(object o)
		{
			if (o == null)
				return Null;
			if (o is JsonObject)
				return (JsonObject)o;
			// The order of checks matters: string and IJsonObjectConvertible are tested before
			// IEnumerable, or a string would become an array of its characters.
			if (o is string || o is Enum || o is IPAddress)
				return new JsonObject(JsonType.String, o.ToString());
			if (o is bool)
				return new JsonObject(JsonType.Boolean, o);
			// int and long are both stored as long, so Stringify and the integer casts see a
			// single type.
			if (o is int || o is long)
				return new JsonObject(JsonType.Number, System.Convert.ToInt64(o));
			if (o is double || o is float)
				return new JsonObject(JsonType.Number, System.Convert.ToDouble(o));
			// The text JsonSupport.ToJsonValue gives for the time is parsed back into a long, so
			// the time is held as a plain Number.
			if (o is DateTime)
				return new JsonObject(JsonType.Number, long.Parse(JsonSupport.ToJsonValue(o), CultureInfo.InvariantCulture));
			if (o is IJsonObjectConvertible)
				return ((IJsonObjectConvertible)o).ToJsonObject();
			if (o is IEnumerable)
			{
				var array = NewArray();
				foreach (var item in (IEnumerable)o)
					array.items.Add(Convert(item));
				return array;
			}
			// Any type not matched above, such as a decimal or a plain object, throws.
			throw new ArgumentException("Cannot convert " + o.GetType().Name + " to JSON");
		}

		public static implicit operator JsonObject(string value) { return Convert(value); }
		public static implicit operator JsonObject(bool value) { return Convert(value); }
		public static implicit operator JsonObject(int value) { return Convert(value); }
		public static implicit operator JsonObject(long value) { return Convert(value); }
		public static implicit operator JsonObject(DateTime value) { return Convert(value); }
		public static implicit operator JsonObject(Array value) { return Convert(value); }

		public static explicit operator string(JsonObject json)
		{
			// A missing value and a JSON null both give a null string. A string gives its text and
			// anything else its JSON, so the number 7 gives "7".
			return json == null || json.type == JsonType.Null ? null : json.ToString();
		}

		/// <summary>
		/// These casts need a scalar: an object, an array, a null or a missing member throws
		/// InvalidCastException through ValueOf. A number parsed from "7" holds a long, which
		/// ToInt32 narrows.
		/// </summary>
		public static explicit operator bool(JsonObject json) { return System.Convert.ToBoolean(ValueOf(json), CultureInfo.InvariantCulture); }
		public static explicit operator int(JsonObject json) { return System.Convert.ToInt32(ValueOf(json), CultureInfo.InvariantCulture); }
		public static explicit operator long(JsonObject json) { return System.Convert.ToInt64(ValueOf(json), CultureInfo.InvariantCulture); }

		/// <summary>
		/// Reads back the milliseconds since 1970 that JsonSupport.ToJsonValue wrote, as local time.
		/// </summary>
		public static explicit operator DateTime(JsonObject json)
		{
			var ms = (long)json;
			// With UseUTC the count is taken as UTC and shifted into local time; otherwise the
			// same clock reading is labelled Local without any shift.
			if (JsonSupport.UseUTC)
				return Epoch.AddMilliseconds(ms).ToLocalTime();
			return DateTime.SpecifyKind(Epoch.AddMilliseconds(ms), DateTimeKind.Local);
		}

		private static object ValueOf(JsonObject json)
		{
			if (json == null || json.value == null)
				throw new InvalidCastException("Not a JSON value: " + (json == null ? "(missing)" : json.Stringify()));
			return json.value;
		}

		#endregion
		#region Members and items

		public JsonObject Append(string name, object value)
		{
			// Replacing an existing name keeps its first position, since the setter adds a name
			// only once.
			this[name] = Convert(value);
			return this;
		}

		public JsonObject AppendIf(bool condition, string name, object value)
		{
			return condition ? Append(name, value) : this;
		}

		public void Push(JsonObject value)
		{
			// Works only on an array. A null item is stored as a JSON null, so Stringify never
			// meets a C# null.
			items.Add(value ?? Null);
		}

		/// <summary>
		/// A member that is not there gives null; on an array, "length" gives its count.
		/// </summary>
		public JsonObject this[string name]
		{
			get
			{
				// Checked before the members, so "length" on an array gives the count; on an
				// object it is an ordinary name.
				if (type == JsonType.Array && name == "length")
					return items.Count;
				JsonObject member = null;
				// Strings, numbers, booleans and null have no members, so any name on them gives
				// null.
				if (members != null)
					members.TryGetValue(name, out member);
				return member;
			}
			set
			{
				// The setter needs an object, the only type with names and members.
				if (!members.ContainsKey(name))
					names.Add(name);
				members[name] = value ?? Null;
			}
		}

		public JsonObject this[int index]
		{
			get { return items[index]; }
		}

		public JsonObject GetDefault(string name, JsonObject defaultValue)
		{
			return this[name] ?? defaultValue;
		}

		public IEnumerable<string> GetMembers()
		{
			// A copy, so adding members while a caller enumerates the result does not disturb it.
			return names.ToArray();
		}

		public IEnumerator<JsonObject> GetEnumerator()
		{
			// Enumeration is for arrays only; objects and scalars throw instead of giving nothing.
			if (items == null)
				throw new InvalidOperationException("Not a JSON array");
			return items.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		#endregion
		#region Text

		public string Stringify()
		{
			switch (type)
			{
				case JsonType.Object:
					// Members are written in the order of names, so text that is parsed and
					// written again keeps its member order.
					return "{" + string.Join(",", names.Select(n => "\"" + n.JsonEscape() + "\":" + members[n].Stringify())) + "}";
				case JsonType.Array:
					return "[" + string.Join(",", items.Select(i => i.Stringify())) + "]";
				case JsonType.Number:
					return JsonSupport.SafeNumericToJson(value);
				case JsonType.String:
				case JsonType.Boolean:
					return JsonSupport.ToJsonValue(value);
				default:
					return "null";
			}
		}

		/// <summary>
		/// A string value gives its plain text, anything else its JSON.
		/// </summary>
		public override string ToString()
		{
			return type == JsonType.String ? (string)value : Stringify();
		}

		/// <summary>
		/// Parses JSON text; text that is not JSON throws a FormatException.
		/// </summary>
		public static JsonObject Parse(string text)
		{
			var pos = 0;
			var result = ParseValue(text, ref pos);
			// Trailing whitespace is allowed, but anything else after the first value, as in "{}
			// x", throws.
			SkipWhite(text, ref pos);
			if (pos < text.Length)
				throw new FormatException("Unexpected text after JSON at " + pos);
			return result;
		}

		private static void SkipWhite(string text, ref int pos)
		{
			while (pos < text.Length && char.IsWhiteSpace(text[pos]))
				pos++;
		}

		private static void Expect(string text, ref int pos, char c)
		{
			SkipWhite(text, ref pos);
			// Whitespace before the expected character is skipped, so "a" : 1 passes as well as
			// "a":1.
			if (pos >= text.Length || text[pos] != c)
				throw new FormatException("Expected '" + c + "' at " + pos);
			pos++;
		}

		private static JsonObject ParseValue(string text, ref int pos)
		{
			SkipWhite(text, ref pos);
			if (pos >= text.Length)
				throw new FormatException("Unexpected end of JSON");

			var c = text[pos];
			if (c == '{')
			{
				var json = NewObject();
				pos++;
				SkipWhite(text, ref pos);
				// An empty object or array is handled here, because the loop below always demands
				// a member or item.
				if (pos < text.Length && text[pos] == '}')
				{
					pos++;
					return json;
				}
				// Each pass reads one member and repeats only on a comma; ++pos > 0 steps past
				// that comma and is always true. With no comma Expect must find the closing brace,
				// so "[1 2]" fails there and "[1,]" fails when ParseValue meets ']'.
				do
				{
					SkipWhite(text, ref pos);
					var name = ParseString(text, ref pos);
					Expect(text, ref pos, ':');
					json[name] = ParseValue(text, ref pos);
					SkipWhite(text, ref pos);
				}
				while (pos < text.Length && text[pos] == ',' && ++pos > 0);
				Expect(text, ref pos, '}');
				return json;
			}
			if (c == '[')
			{
				var json = NewArray();
				pos++;
				SkipWhite(text, ref pos);
				if (pos < text.Length && text[pos] == ']')
				{
					pos++;
					return json;
				}
				do
				{
					json.items.Add(ParseValue(text, ref pos));
					SkipWhite(text, ref pos);
				}
				while (pos < text.Length && text[pos] == ',' && ++pos > 0);
				Expect(text, ref pos, ']');
				return json;
			}
			if (c == '"')
				return new JsonObject(JsonType.String, ParseString(text, ref pos));
			foreach (var literal in new[] { "true", "false", "null" })
			{
				// Matches the literal's whole length at pos by ordinal comparison. "tru" matches
				// none of them and falls through to the number scan.
				if (string.CompareOrdinal(text, pos, literal, 0, literal.Length) == 0)
				{
					pos += literal.Length;
					return literal == "null" ? Null : new JsonObject(JsonType.Boolean, literal == "true");
				}
			}

			// Collects the run of sign, digit, point and exponent characters. A whole number stays
			// a long, so 1 is written back as 1, while "-2.5" fails the long parse and becomes a
			// double. An empty or malformed run, as for "tru", fails both and throws naming the
			// first character.
			var start = pos;
			while (pos < text.Length && "+-0123456789.eE".IndexOf(text[pos]) > -1)
				pos++;
			var number = text.Substring(start, pos - start);
			long l;
			double d;
			if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out l))
				return new JsonObject(JsonType.Number, l);
			if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
				return new JsonObject(JsonType.Number, d);
			throw new FormatException("Unexpected character '" + c + "' at " + start);
		}

		private static string ParseString(string text, ref int pos)
		{
			if (pos >= text.Length || text[pos] != '"')
				throw new FormatException("Expected a string at " + pos);
			var start = ++pos;
			while (pos < text.Length && text[pos] != '"')
				pos += text[pos] == '\\' ? 2 : 1;
			if (pos >= text.Length)
				throw new FormatException("Unterminated string at " + start);
			// pos++ steps past the closing quote after the length has been taken.
			return text.Substring(start, pos++ - start).JsonUnescape();
		}

		#endregion
	}
}

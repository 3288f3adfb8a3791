/*
 * Hand-written JSON support. ToJson serializes any object by reflection, ToJsonValue renders
 * scalars, JsonEscape and JsonUnescape convert string content, and Format re-indents JSON text
 * with tabs. JsonBuilder assembles JSON piece by piece: each append adds a trailing comma, and the
 * last comma is trimmed when a block, an array or the whole text closes. UseUTC is read on every
 * DateTime conversion, so changing it affects all later output.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

namespace Ralroro.SyslogServer.Core
{
	public static class JsonSupport
	{
		private static bool useUTC = true;

		public static bool UseUTC
		{
			get { return useUTC; }
			set { useUTC = value; }
		}

		/// <summary>
		/// Converts any object in to a JSON string to be returned as a response from web methods.
		/// </summary>
		public static string ToJson(this object o)
		{
			// Null and the types IsJsonValueType accepts return a bare value. Anything else is
			// wrapped in braces: arrays and other enumerables become an Items array,
			// IJsonSerializable objects insert their own text, and other objects list public
			// properties and then public fields. For example, int[] {1, 2} gives {"Items": [1,2]}.
			var sb = new StringBuilder();
			var t = (o == null ? null : o.GetType());
			if (IsJsonValueType(t))
				return ToJsonValue(o);
			else
			{
				sb.Append('{');
				if (o is Array)
				{
					var arr = (Array)o;
					sb.Append("\"Items\": [");
					for (var i = 0; i < arr.Length; i++)
					{
						var elem = arr.GetValue(i);
						if (IsJsonValueType(elem == null ? null : elem.GetType()))
							sb.Append(ToJsonValue(elem));
						else
							sb.Append(ToJson(elem));
						sb.Append(',');
					}
					// Drops the trailing comma only when at least one element was written; an
					// empty array leaves the '[' in place.
					if (sb[sb.Length - 1] != '[')
						sb.Length--;
					sb.Append(']');
				}
				else if (o is IJsonSerializable)
					sb.Append(((IJsonSerializable)o).ToJson());
				else if (IsJsonValueType(t))
				{
					sb.Append("\"Value\": " + ToJsonValue(o));
				}
				else if (o is IEnumerable)
				{
					var arr = (IEnumerable)o;
					sb.Append("\"Items\": [");
					foreach (var elem in arr)
					{
						if (IsJsonValueType(elem == null ? null : elem.GetType()))
							sb.Append(ToJsonValue(elem));
						else
							sb.Append(ToJson(elem));
						sb.Append(',');
					}
					if (sb[sb.Length - 1] != '[')
						sb.Length--;
					sb.Append(']');
				}
				else
				{
					//	Get properties
					var count = 0;
					var props = t.GetProperties();
					var fields = t.GetFields();
					foreach (var p in props)
					{
						// Skips indexers, delegate-typed members and members marked XmlIgnore.
						if (p.GetIndexParameters().Length == 0 && !p.PropertyType.IsSubclassOf(typeof(Delegate)) && Support.GetAttribute<XmlIgnoreAttribute>(p) == null)
						{
							sb.Append('"');
							sb.Append(p.Name);
							sb.Append("\": ");
							if (IsJsonValueType(p.PropertyType))
								sb.Append(ToJsonValue(p.GetGetMethod().Invoke(o, new object[] { })));
							else if (p.PropertyType.IsArray && p.GetValue(o, null) != null)
							{
								var arr = (Array)p.GetValue(o, null);
								sb.Append('[');
								for (var i = 0; i < arr.Length; i++)
								{
									sb.Append(ToJson(arr.GetValue(i)));
									if (i < arr.Length - 1)
										sb.Append(',');
								}
								sb.Append(']');
							}
							else
							{
								var val = p.GetValue(o, null);
								sb.Append(val == null ? "null" : ToJson(val));
							}
							sb.Append(',');
							count++;
						}
					}
					foreach (var f in fields)
					{
						if (!f.FieldType.IsSubclassOf(typeof(Delegate)) && Support.GetAttribute<XmlIgnoreAttribute>(f) == null)
						{
							sb.Append('"');
							sb.Append(f.Name);
							sb.Append("\": ");
							if (IsJsonValueType(f.FieldType))
								sb.Append(ToJsonValue(f.GetValue(o)));
							else
							{
								var val = f.GetValue(o);
								sb.Append(val == null ? "null" : ToJson(val));
							}
							sb.Append(',');
							count++;
						}
					}
					// count shows whether any member was written, so the trailing comma is removed
					// only then, and an object with no members yields {}.
					if (count > 0)
						sb.Remove(sb.Length - 1, 1);
				}
				sb.Append('}');
			}
			return sb.ToString();
		}

		public static string JsonEscape(this string input)
		{
			var sb = new StringBuilder();
			for (var i = 0; i < input.Length; i++)
			{
				var c = input[i];
				if (!char.IsControl(c))
				{
					if (((int)c) > 127)
						sb.Append("\\u" + ((int)c).ToString("x4"));
					else if (c == '\\')
						sb.Append("\\\\");
					else if (c == '"')
						sb.Append("\\\"");
					else
						sb.Append(c);
					continue;
				}
				switch ((int)c)
				{
					case 9:
						{
							sb.Append("\\t");
							break;
						}
					case 10:
						{
							sb.Append("\\n");
							break;
						}
					case 13:
						{
							sb.Append("\\r");
							break;
						}
					default:
						{
							sb.Append("\\u" + ((int)c).ToString("x4"));
							break;
						}
				}
			}
			return sb.ToString();
		}

		public static string JsonUnescape(this string input)
		{
			var sb = new StringBuilder();
			for (var i = 0; i < input.Length; i++)
			{
				var c = input[i];
				if (c == '\\')
				{
					var n = input[++i];
					if (n == '\\')
						sb.Append('\\');
					else if (n == '\"')
						sb.Append('\"');
					else if (n == 'n')
						sb.Append('\n');
					else if (n == 'r')
						sb.Append('\r');
					else if (n == 't')
						sb.Append('\t');
					else if (n == 'u')
					{
						var hex = input.Substring(i + 1, 4);
						i += 4;
						var code = Int32.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
						sb.Append((char)code);
					}
				}
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		private static bool IsJsonValueType(Type t)
		{
			// Null counts as a value, so it prints as null. Every struct counts, including
			// DateTime, TimeSpan, enums and Guid.
			return t == null || (t.IsValueType || t == typeof(string) || t == typeof(System.Net.IPAddress) || t == typeof(System.Net.IPEndPoint) || t == typeof(Type) || t == typeof(Guid) || t.IsSubclassOf(typeof(Type)));
		}

		/// <summary>
		/// Enums are caught before any numeric branch and print their name in quotes. Types print
		/// their Name and Guids the 32-digit N form. TimeSpans print truncated whole milliseconds,
		/// so 1.5 s gives 1500. Bools print lowercase, and DateTimes print a Unix epoch from
		/// Support, in UTC when UseUTC is set. Other reference types print ToString in quotes, and
		/// anything unmatched prints plain ToString.
		/// </summary>
		public static string ToJsonValue(object o)
		{
			if (o == null)
				return "null";
			var t = o.GetType();
			if (!IsJsonValueType(t))
				return "\"" + o.ToString() + "\"";
			else if (t.IsEnum)
				return "\"" + o.ToString() + "\"";
			else if (t == typeof(Type) || t.IsSubclassOf(typeof(Type)))
				return "\"" + ((Type)o).Name + "\"";
			else if (t == typeof(string))
				return "\"" + JsonEscape((string)o) + "\"";
			else if (t == typeof(Guid))
				return "\"" + JsonEscape(((Guid)o).ToString("N")) + "\"";
			else if (t == typeof(TimeSpan))
				return ((long)((TimeSpan)o).TotalMilliseconds).ToString(CultureInfo.InvariantCulture);
			else if (t == typeof(System.Net.IPAddress))
				return "\"" + o.ToString() + "\"";
			else if (t == typeof(System.Net.IPEndPoint))
				return "\"" + o.ToString() + "\"";
			else if (t == typeof(bool))
			{
				if (((bool)o) == false)
					return "false";
				return "true";
			}
			else if (t == typeof(DateTime))
				return (UseUTC ? Support.ToUnixEpochUTC((DateTime)o) : Support.ToUnixEpoch((DateTime)o)).ToString(CultureInfo.InvariantCulture);
			else if (t == typeof(float) || t == typeof(double))
				return SafeNumericToJson(o);
			else if (t == typeof(decimal))
				return ((decimal)o).ToString(CultureInfo.InvariantCulture);
			return o.ToString();
		}

		/// <summary>
		/// NaN and infinities become 0 because JSON has no literal for them. Invariant culture
		/// keeps the decimal point, so 1.5 never prints as 1,5. Unlisted types also give 0.
		/// </summary>
		public static string SafeNumericToJson(object o)
		{
			if (o is int)
				return ((int)o).ToString(CultureInfo.InvariantCulture);
			else if (o is long)
				return ((long)o).ToString(CultureInfo.InvariantCulture);
			else if (o is float)
			{
				var f = (float)o;
				if (float.IsNaN(f) || float.IsInfinity(f))
					return "0";
				return f.ToString(CultureInfo.InvariantCulture);
			}
			else if (o is double)
			{
				var d = (double)o;
				if (double.IsNaN(d) || double.IsInfinity(d))
					return "0";
				return d.ToString(CultureInfo.InvariantCulture);
			}
			return "0";
		}

		/// <summary>
		/// After { or [ and after each comma outside a string, starts a new line indented one tab
		/// per open level; before } or ] it drops a level first. Either quote opens a string, only
		/// the same quote closes it, and a backslash inside a string also copies the next
		/// character, so an escaped quote does not end the string. For example, {"a":[1,2]} becomes
		/// {, then "a":[ at one tab, 1, and 2 at two tabs, ] at one tab, and }.
		/// </summary>
		public static string Format(string input)
		{
			var result = new StringBuilder();
			var indentLevel = 0;
			var inString = false;
			var startChar = '\0';
			Func<bool> DoIndent = () =>
			{
				for (var i = 0; i < indentLevel; i++)
					result.Append('\t');
				return true;
			};
			Func<bool> NextLine = () =>
			{
				result.Append('\n');
				DoIndent();
				return true;
			};
			for (var i = 0; i < input.Length; i++)
			{
				if (!inString && (input[i] == '{' || input[i] == '['))
				{
					result.Append(input[i]);
					indentLevel++;
					NextLine();
				}
				else if (!inString && (input[i] == '}' || input[i] == ']'))
				{
					indentLevel--;
					NextLine();
					result.Append(input[i]);
				}
				else if (inString && input[i] == '\\' && i + 1 < input.Length)
				{
					result.Append(input[i]);
					result.Append(input[++i]);
				}
				else if (input[i] == '\'' || input[i] == '\"')
				{
					if (inString)
					{
						if (startChar == input[i])
							inString = false;
					}
					else
					{
						startChar = input[i];
						inString = true;
					}
					result.Append(input[i]);
				}
				else if (input[i] == ',' && !inString)
				{
					result.Append(input[i]);
					NextLine();
				}
				else
					result.Append(input[i]);
			}
			return result.ToString();
		}
	}

	/// <summary>
	/// Worked example: OpenBlock, AppendValue("a", 1) and CloseBlock build {"a": 1}, and ToString
	/// returns {"a": 1}.
	/// </summary>
	public class JsonBuilder
	{
		private StringBuilder builder = new StringBuilder();

		public JsonBuilder()
		{
		}

		/// <summary>
		/// Appends open brace.
		/// </summary>
		public void OpenBlock()
		{
			builder.Append("{");
		}

		/// <summary>
		/// Appends "name": {
		/// </summary>
		public void OpenBlock(string name)
		{
			builder.Append('\"');
			builder.Append(name);
			builder.Append("\": {");
		}

		/// <summary>
		/// Appends close brace, removing previous "," if there is one
		/// </summary>
		public void CloseBlock()
		{
			// Assumes the last character is a comma from an earlier append. After an empty block
			// the '{' stays, giving {},.
			if (builder.Length > 0 && builder[builder.Length - 1] != '{')
				builder.Length--;
			builder.Append("},");
		}

		/// <summary>
		/// Appends "name": [
		/// </summary>
		public void OpenArray(string name)
		{
			builder.Append('\"');
			builder.Append(name);
			builder.Append("\": [");
		}

		/// <summary>
		/// Appends a value as a JSON element in an array, followed by ","
		/// </summary>
		public void AppendArrayElement(object element)
		{
			builder.Append(JsonSupport.ToJson(element));
			builder.Append(',');
		}

		/// <summary>
		/// Appends value followed by ","
		/// </summary>
		public void AppendArrayValue(object value)
		{
			builder.Append(JsonSupport.ToJsonValue(value));
			builder.Append(',');
		}

		/// <summary>
		/// Appends "]," removing previous "," if there is one.
		/// </summary>
		public void CloseArray()
		{
			if (builder.Length > 0 && builder[builder.Length - 1] != '[')
				builder.Length--;
			builder.Append("],");
		}

		/// <summary>
		/// Appends "name": value,
		/// ToJson() is called on value, to transform into a JSON value or an object/array
		/// </summary>
		public void Append(string name, object o)
		{
			builder.Append('\"');
			builder.Append(name);
			builder.Append("\": ");
			builder.Append(JsonSupport.ToJson(o));
			builder.Append(',');
		}

		/// <summary>
		/// Appends "name": value,
		/// </summary>
		public void AppendValue(string name, object value)
		{
			builder.Append('\"');
			builder.Append(name);
			builder.Append("\": ");
			builder.Append(JsonSupport.ToJsonValue(value));
			builder.Append(',');
		}

		/// <summary>
		/// Returns string, removing final "," if there is one
		/// </summary>
		public override string ToString()
		{
			// Strips the last character whatever it is, which matches the comma left by the final
			// Close or Append call.
			var result = builder.ToString();
			if (result.Length > 0)
				result = result.Substring(0, result.Length - 1);
			return result;
		}
	}
}

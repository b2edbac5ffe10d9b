/*
 * Turns a value tree into JSON text in one recursive walk that appends to a single StringBuilder.
 * Write picks a form from the runtime type, recursing into dictionary values and sequence items,
 * and WriteString quotes and escapes every string and key. The type checks run in order and the
 * first match wins. Strings are caught before the IEnumerable branch, which would otherwise write
 * them as arrays of chars. A string-keyed generic dictionary is caught before the non-generic one,
 * and both before the general sequence branch.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Saga.JsonUtils
{
	/// <summary>
	/// Writes JsonObject / JsonArray trees (and the plain values inside them) as JSON text.
	/// </summary>
	public static class CustomJson
	{
		/// <summary>
		/// The value as JSON: dictionaries as objects, other collections as arrays, strings,
		/// numbers, booleans and null as themselves; any other object through LitJson.
		/// </summary>
		public static string SerializeObject(object value)
		{
			StringBuilder sb = new StringBuilder();
			Write(sb, value);
			return sb.ToString();
		}

		static void Write(StringBuilder sb, object value)
		{
			if (value == null)
			{
				sb.Append("null");
			}
			else if (value is string)
			{
				WriteString(sb, (string)value);
			}
			else if (value is bool)
			{
				sb.Append((bool)value ? "true" : "false");
			}
			else if (value is char)
			{
				WriteString(sb, value.ToString());
			}
			else if (value is Enum)
			{
				// Enums are written as their underlying number, not their name; a member valued 3
				// gives 3.
				sb.Append(Convert.ToInt64(value).ToString(CultureInfo.InvariantCulture));
			}
			else if (value is float || value is double || value is decimal)
			{
				// The "R" format with invariant culture keeps a dot as the decimal separator and
				// full precision. A decimal goes through double first, so it can lose digits.
				sb.Append(Convert.ToDouble(value).ToString("R", CultureInfo.InvariantCulture));
			}
			else if (value is IConvertible && value.GetType().IsPrimitive)
			{
				// The other primitives, such as int, long and byte, are written in invariant form,
				// so they never get group separators.
				sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
			}
			else if (value is IDictionary<string, object>)
			{
				sb.Append('{');
				bool first = true;
				foreach (KeyValuePair<string, object> pair in (IDictionary<string, object>)value)
				{
					if (!first) sb.Append(',');
					first = false;
					WriteString(sb, pair.Key);
					sb.Append(':');
					Write(sb, pair.Value);
				}
				sb.Append('}');
			}
			else if (value is IDictionary)
			{
				sb.Append('{');
				bool first = true;
				foreach (DictionaryEntry pair in (IDictionary)value)
				{
					if (!first) sb.Append(',');
					first = false;
					// Non-string keys become their invariant text, so key 5 is written as "5".
					WriteString(sb, Convert.ToString(pair.Key, CultureInfo.InvariantCulture));
					sb.Append(':');
					Write(sb, pair.Value);
				}
				sb.Append('}');
			}
			else if (value is IEnumerable)
			{
				sb.Append('[');
				bool first = true;
				foreach (object item in (IEnumerable)value)
				{
					if (!first) sb.Append(',');
					first = false;
					Write(sb, item);
				}
				sb.Append(']');
			}
			else
			{
				// Anything else, such as a plain class, is left to LitJson's own mapper.
				sb.Append(LitJson.JsonMapper.ToJson(value));
			}
		}

		static void WriteString(StringBuilder sb, string text)
		{
			sb.Append('"');
			foreach (char c in text)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					case '\n': sb.Append("\\n"); break;
					case '\r': sb.Append("\\r"); break;
					case '\t': sb.Append("\\t"); break;
					case '\b': sb.Append("\\b"); break;
					case '\f': sb.Append("\\f"); break;
					default:
						if (c < ' ')
						{
							sb.Append("\\u").Append(((int)c).ToString("x4"));
						}
						else
						{
							sb.Append(c);
						}
						break;
				}
			}
			sb.Append('"');
		}
	}
}

// Stand-in for SimpleJSON (the variant with JSONClass): parse JSON text into nodes read by key.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace SimpleJSON
{
	public class JSONNode
	{
		/// <summary>A missing key gives null, so callers can test the result with != null.</summary>
		public virtual JSONNode this[string key]
		{
			get { return null; }
			set { }
		}

		public virtual string Value
		{
			get { return string.Empty; }
		}

		/// <summary>0 when the value is not a number.</summary>
		public int AsInt
		{
			get
			{
				int i;
				if (int.TryParse(Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)) return i;
				double d;
				if (double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (int)d;
				return 0;
			}
		}

		/// <summary>Null when the node is not an object.</summary>
		public JSONClass AsObject
		{
			get { return this as JSONClass; }
		}

		public static implicit operator JSONNode(string s)
		{
			return new JSONData(s);
		}

		public override string ToString()
		{
			// Gives the bare value, and an empty string for objects and arrays; SimpleJSON's
			// ToString writes JSON text, with quotes around a string.
			return Value;
		}
	}

	/// <summary>A single value (string, number, true, false or null), kept as its text.</summary>
	public class JSONData : JSONNode
	{
		string m_value;

		public JSONData(string value)
		{
			m_value = value;
		}

		public override string Value
		{
			get { return m_value; }
		}
	}

	public class JSONClass : JSONNode
	{
		Dictionary<string, JSONNode> m_dict = new Dictionary<string, JSONNode>();
		List<string> m_keys = new List<string>();

		public override JSONNode this[string key]
		{
			get
			{
				JSONNode node;
				// A missing key gives a real null, unlike SimpleJSON, whose placeholder only
				// compares equal to null. A chained lookup such as node["a"]["b"] with "a" missing
				// therefore throws here.
				return m_dict.TryGetValue(key, out node) ? node : null;
			}
			set
			{
				if (!m_dict.ContainsKey(key)) m_keys.Add(key);
				m_dict[key] = value;
			}
		}

		/// <summary>The keys in the order they appear in the text.</summary>
		public List<string> GetKeys()
		{
			return new List<string>(m_keys);
		}
	}

	public class JSONArray : JSONNode
	{
		List<JSONNode> m_list = new List<JSONNode>();

		/// <summary>An array keeps the value only; the key is ignored.</summary>
		public void Add(string key, JSONNode value)
		{
			m_list.Add(value);
		}
	}

	public static class JSON
	{
		/// <summary>Null when the text holds no object or array.</summary>
		public static JSONNode Parse(string text)
		{
			if (string.IsNullOrEmpty(text)) return null;
			int start = text.IndexOfAny(new char[] { '{', '[' });
			if (start < 0) return null;
			int pos = start;
			try
			{
				return ParseValue(text, ref pos);
			}
			catch (FormatException)
			{
				// Malformed text gives null here, whereas SimpleJSON throws on errors it detects,
				// such as an extra closing bracket.
				return null;
			}
		}

		static void SkipSpace(string s, ref int pos)
		{
			while (pos < s.Length && char.IsWhiteSpace(s[pos])) pos++;
		}

		static JSONNode ParseValue(string s, ref int pos)
		{
			SkipSpace(s, ref pos);
			if (pos >= s.Length) throw new FormatException();
			char c = s[pos];
			if (c == '{')
			{
				JSONClass obj = new JSONClass();
				pos++;
				SkipSpace(s, ref pos);
				if (pos < s.Length && s[pos] == '}') { pos++; return obj; }
				while (true)
				{
					SkipSpace(s, ref pos);
					if (pos >= s.Length || s[pos] != '"') throw new FormatException();
					string key = ParseString(s, ref pos);
					SkipSpace(s, ref pos);
					if (pos >= s.Length || s[pos] != ':') throw new FormatException();
					pos++;
					obj[key] = ParseValue(s, ref pos);
					SkipSpace(s, ref pos);
					if (pos >= s.Length) throw new FormatException();
					if (s[pos] == ',') { pos++; continue; }
					if (s[pos] == '}') { pos++; return obj; }
					throw new FormatException();
				}
			}
			if (c == '[')
			{
				JSONArray arr = new JSONArray();
				pos++;
				SkipSpace(s, ref pos);
				if (pos < s.Length && s[pos] == ']') { pos++; return arr; }
				while (true)
				{
					arr.Add(null, ParseValue(s, ref pos));
					SkipSpace(s, ref pos);
					if (pos >= s.Length) throw new FormatException();
					if (s[pos] == ',') { pos++; continue; }
					if (s[pos] == ']') { pos++; return arr; }
					throw new FormatException();
				}
			}
			if (c == '"')
			{
				return new JSONData(ParseString(s, ref pos));
			}
			int begin = pos;
			while (pos < s.Length && ",}] \t\r\n".IndexOf(s[pos]) < 0) pos++;
			if (pos == begin) throw new FormatException();
			return new JSONData(s.Substring(begin, pos - begin));
		}

		static string ParseString(string s, ref int pos)
		{
			StringBuilder sb = new StringBuilder();
			pos++;
			while (pos < s.Length)
			{
				char c = s[pos++];
				if (c == '"') return sb.ToString();
				if (c != '\\') { sb.Append(c); continue; }
				if (pos >= s.Length) break;
				char e = s[pos++];
				switch (e)
				{
					case 'n': sb.Append('\n'); break;
					case 't': sb.Append('\t'); break;
					case 'r': sb.Append('\r'); break;
					case 'b': sb.Append('\b'); break;
					case 'f': sb.Append('\f'); break;
					case 'u':
						if (pos + 4 > s.Length) throw new FormatException();
						sb.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber));
						pos += 4;
						break;
					default: sb.Append(e); break;
				}
			}
			throw new FormatException();
		}
	}
}

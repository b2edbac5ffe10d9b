// Stand-in for the Unity engine (UnityEngine): asset types (TextAsset, Texture, Texture2D, Shader, Material, AudioClip, AnimationClip, GUISkin), kept as plain values.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		internal byte[] m_bytes = new byte[0];

		public TextAsset() { }

		internal TextAsset(string name, byte[] bytes) { this.name = name; m_bytes = bytes; }

		public string text
		{
			get
			{
				// A UTF-8 byte order mark is not part of the text.
				if (m_bytes.Length >= 3 && m_bytes[0] == 0xEF && m_bytes[1] == 0xBB && m_bytes[2] == 0xBF)
					return Encoding.UTF8.GetString(m_bytes, 3, m_bytes.Length - 3);
				return Encoding.UTF8.GetString(m_bytes);
			}
		}

		public byte[] bytes { get { return m_bytes; } }
	}

	public class Texture : Object
	{
		internal int m_width;
		internal int m_height;

		public int width { get { return m_width; } }
		public int height { get { return m_height; } }
	}

	public class Texture2D : Texture
	{
		public Texture2D() { }

		public Texture2D(int width, int height) { m_width = width; m_height = height; }

		// Reads the size from a PNG or JPEG header; the pixels themselves are not decoded.
		internal static Texture2D FromBytes(string name, byte[] data)
		{
			Texture2D tex = new Texture2D();
			tex.name = name;
			if (data == null) return tex;
			if (data.Length >= 24 && data[0] == 0x89 && data[1] == 0x50)
			{
				tex.m_width = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
				tex.m_height = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
			}
			else if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
			{
				int i = 2;
				while (i + 9 < data.Length && data[i] == 0xFF)
				{
					byte marker = data[i + 1];
					int len = (data[i + 2] << 8) | data[i + 3];
					if (marker >= 0xC0 && marker <= 0xC3)
					{
						tex.m_height = (data[i + 5] << 8) | data[i + 6];
						tex.m_width = (data[i + 7] << 8) | data[i + 8];
						break;
					}
					i += 2 + len;
				}
			}
			return tex;
		}
	}

	public class Shader : Object
	{
		/// <summary>
		/// Returns a new shader for any name, never null, where Unity returns null for a shader it
		/// cannot find.
		/// </summary>
		public static Shader Find(string name)
		{
			Shader s = new Shader();
			s.name = name;
			return s;
		}
	}

	public class Material : Object
	{
		readonly Dictionary<string, object> m_properties = new Dictionary<string, object>();

		public Material() { }

		public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }

		public Shader shader { get; set; }
		public Color color { get; set; } = Color.white;
		public Texture mainTexture { get; set; }
		public Vector2 mainTextureScale { get; set; } = Vector2.one;

		/// <summary>
		/// Values are only stored, so setting "_Color" leaves color unchanged, where in Unity it
		/// changes it.
		/// </summary>
		public void SetColor(string propertyName, Color color) { m_properties[propertyName] = color; }
		public void SetFloat(string propertyName, float value) { m_properties[propertyName] = value; }
		public void SetTextureOffset(string propertyName, Vector2 offset) { m_properties[propertyName + "_Offset"] = offset; }
	}

	public class AudioClip : Object
	{
	}

	public class AnimationClip : Object
	{
		public float length { get; set; } = 1f;
	}

	public class GUISkin : Object { }
}

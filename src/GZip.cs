using System;
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>
/// Compression of text sent to the server: the battle log of a retreat goes up as
/// "=" + CompressString(log).
/// </summary>
public static class GZip
{
	/// <summary>
	/// GZip of the UTF-8 text, as base64.
	/// </summary>
	public static string CompressString(string text)
	{
		byte[] plain = Encoding.UTF8.GetBytes(text ?? string.Empty);
		using (MemoryStream output = new MemoryStream())
		{
			using (GZipStream gzip = new GZipStream(output, CompressionMode.Compress))
			{
				gzip.Write(plain, 0, plain.Length);
			}
			return Convert.ToBase64String(output.ToArray());
		}
	}
}

using System.Collections.Generic;

/// <summary>
/// The asset-bundle list: BundleList.json on the file server, and the same list kept (encrypted)
/// in the local bundle cache for the bundles already downloaded.
/// e.g. {"bundles":[{"URL":"Unit_3003.dalneriaAssetBundle","newCRC":"1c291ca3","PreDownload":true}]}
/// </summary>
public class BundleList
{
	public class URLVersionPair
	{
		/// <summary>File name of the bundle, relative to the bundle folder.</summary>
		public string URL;
		/// <summary>CRC32 of the bundle file, as DeEncode.GetCRC32Hash writes it.</summary>
		public string newCRC;
		/// <summary>Downloaded at the start, before the title.</summary>
		public bool PreDownload;
	}

	public List<URLVersionPair> bundles = new List<URLVersionPair>();

	/// <summary>
	/// The entry for the bundle file name, or null.
	/// </summary>
	public URLVersionPair SearchURL(string url)
	{
		if (bundles == null)
		{
			return null;
		}
		foreach (URLVersionPair pair in bundles)
		{
			if (pair != null && pair.URL == url)
			{
				return pair;
			}
		}
		return null;
	}
}

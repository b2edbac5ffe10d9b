/*
 * Manages loading-screen images described by a JSON list. Setup parses the list and creates a
 * cache folder under the persistent data path. DownloadAndCacheAll runs as a coroutine and loads
 * each entry, and GetCachedImg returns one image by URL or one picked at random. Entries that are
 * not http URLs come from Resources. An http entry is read from a disk copy named after the URL's
 * hash code when one exists; otherwise it is downloaded and written there. Calling Setup again
 * with a matching list keeps the loaded textures and makes the next download pass return at once.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using LitJson;

public class WebImgList {
  public string cachePath;
  public bool purgeDir;
  public List<WebImgListEntry> imgs;
}

public class WebImgListEntry {
  public string url;
  public bool forceDL = false;
}

public class WebImgCache {

  private WebImgList list;
  private bool skip = false;

  private Dictionary<string, Texture2D> cachedImg = new Dictionary<string, Texture2D>();
  /// <summary>
  /// Without an accepted list the path falls back to /loadScr/. A list's path is appended directly,
  /// so it needs its own leading separator.
  /// </summary>
  public string cachePath {
    get {
      if (list != null) {
        return Application.persistentDataPath + list.cachePath;
      }

      return Application.persistentDataPath + "/loadScr/";
    }
  }

  public string cachePathWWW {
    get {
      return "file:///" + cachePath;
    }
  }

  public void Setup(string jsonStr) {
    var l = JsonMapper.ToObject<WebImgList>(jsonStr);
    Setup(l);
  }

  /// <summary>
  /// Entries are compared only when a list is already set, a new one is given and textures are
  /// loaded. A matching list sets skip and returns; a different one first destroys and clears every
  /// cached texture.
  /// </summary>
  public void Setup(WebImgList l) {
    if (list != null && l != null && cachedImg.Count > 0) {
      skip = list.imgs != null && l.imgs != null && list.imgs.Count == l.imgs.Count;
      for (int i = 0; skip && i < list.imgs.Count; i++) {
        if (list.imgs[i].Equals(l.imgs[i])) {
          continue;
        }
        skip = false;
        break;
      }

      if (skip)
        return;

      foreach(KeyValuePair<string,Texture2D> pair in cachedImg) {
        Object.Destroy(pair.Value);
      }

      cachedImg.Clear();
    }
    
    list = l;
    
    if (list==null || string.IsNullOrEmpty(list.cachePath)) {
      Debug.LogError("Bad list!");
      return;
    }

    // Rejects paths that resolve outside the persistent data folder, such as one climbing out with
    // ../. The list is dropped, so a later download pass logs No list.
    if (!IsUnderDataPath(list.cachePath)) {
      Debug.LogError("Bad list!");
      list = null;
      return;
    }

    if (!Directory.Exists(cachePath)) {
      Directory.CreateDirectory(cachePath);
    }
  }

  public bool IsEmpty() {
    return list == null || cachedImg == null || cachedImg.Count == 0;
  }

  /// <summary>
  /// Both paths go through GetFullPath and end with exactly one separator, so a sibling folder
  /// whose name only begins with the base name fails the prefix test. Any exception during path
  /// resolution counts as outside.
  /// </summary>
  private static bool IsUnderDataPath(string relPath) {
    try {
      char[] seps = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
      string baseDir = Path.GetFullPath(Application.persistentDataPath).TrimEnd(seps) + Path.DirectorySeparatorChar;
      string fullDir = Path.GetFullPath(Application.persistentDataPath + relPath).TrimEnd(seps) + Path.DirectorySeparatorChar;
      return fullDir.StartsWith(baseDir, System.StringComparison.Ordinal);
    } catch (System.Exception) {
      return false;
    }
  }

  public void AssignEntry(string url, Texture2D tex) {
    if (string.IsNullOrEmpty(url) || tex == null) {
      return;
    }

    if (cachedImg == null) {
      cachedImg = new Dictionary<string, Texture2D>();
    }

    cachedImg[url] = tex;
  }

  public IEnumerator DownloadAndCacheAll() {

    if (list == null) {
      Debug.LogError("No list!");
      yield break;
    }

    if (list.imgs == null || list.imgs.Count == 0) {
      Debug.Log("Empty list!");
      yield break;
    }

    if (skip) {
      yield break;
    }

    // Filled only when purgeDir is set, with the hash name of each http entry. Files in the cache
    // folder not named here are deleted at the end.
    HashSet<string> fileHashCodes = null;
    if (list.purgeDir) {
      fileHashCodes = new HashSet<string>();
    }

    bool needSave = true;

    for (int i = 0; i < list.imgs.Count; i++) {
      var entry = list.imgs[i];
      if (entry == null)
        continue;

      var url = entry.url;

      // A URL not starting with http is treated as a Resources path and is never written to disk.
      if (!url.StartsWith("http")) {
        // load from Resources
        Texture2D tex = Resources.Load<Texture2D>(url);

        if (tex != null) {
          cachedImg[url] = tex;
        }

        continue;
      }

      // check existing
      var urlCode = url.GetHashCode().ToString(); 
      if (list.purgeDir) {
        fileHashCodes.Add(urlCode);
      }

      needSave = true;
      WWW downloader = new WWW(url);
      // forceDL ignores an existing disk copy and downloads again, overwriting the file.
      if (File.Exists(cachePath + urlCode) && !entry.forceDL) {
        downloader = new WWW(cachePathWWW + urlCode);
        needSave = false;
      } else {
        downloader = new WWW(url);
      }

      yield return downloader;

      if (string.IsNullOrEmpty(downloader.error)) {
        var tex = downloader.texture;
        // A URL already in the dictionary keeps its earlier texture.
        if (!cachedImg.ContainsKey(url)) {
          cachedImg.Add(url, tex);
        }

        if (needSave) {
          BinaryWriter writer = new BinaryWriter(File.Create(cachePath + urlCode));
          writer.Write(downloader.bytes);
          writer.Flush();
          writer.Close();
        }
      } else {
        Debug.LogWarning("download img failed! url: "+url);
      }
    }

    // delete old cache files
    if (list.purgeDir) {
      var files = Directory.GetFiles(cachePath);
      for (int i = 0; i < files.Length; i++) {
        // Strips the folder prefix so that the bare file name can be matched against the hash
        // names.
        var f = files[i].Substring(cachePath.Length);
        if (fileHashCodes.Contains(f)) {
          continue;
        }
        File.Delete(files[i]);
      }
    }
  }


  // Return cached image by URL, or return one random image cached.
  public Texture2D GetCachedImg(string url = null) {
    // Random.Range with int bounds excludes the upper bound, so index runs from 0 to Count - 1 and
    // the loop below always reaches a key.
    if (url==null) { // random
      if (cachedImg == null || cachedImg.Count == 0) {
        return null;
      }

      int index = Random.Range(0, cachedImg.Count);
      int count = 0;

      foreach(KeyValuePair<string,Texture2D> pair in cachedImg) {
        if (count++ == index) {
          url = pair.Key;
          break;
        }
      }
    }

    Texture2D value;
    // A URL that is not cached logs an error and returns null.
    if (!cachedImg.TryGetValue(url, out value)) {
      Debug.LogError(url+" not found!");
    }

    return value;
  }
}

// Stand-in for the Unity engine (UnityEngine): WWW; http(s) GET (or POST with post data) through HttpClient, file:// from disk. The player loop waits for each
// request before the next frame, so a request is always done one frame after it starts.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWW : IDisposable
	{
		static readonly HttpClient s_client = NewClient();

		// Each request on a connection of its own: a kept-alive connection the server has meanwhile
		// closed fails the next request written to it ("Broken pipe").
		static HttpClient NewClient()
		{
			HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
			client.DefaultRequestHeaders.ConnectionClose = true;
			return client;
		}

		readonly string m_url;
		readonly byte[] m_postData;
		readonly Task m_task;
		byte[] m_bytes;
		string m_error;
		Texture2D m_texture;
		AssetBundle m_assetBundle;

		public WWW(string url) : this(url, null) { }

		public WWW(string url, byte[] postData)
		{
			m_url = url;
			m_postData = postData;
			m_task = Task.Run(() => Fetch());
			EngineHost.TrackRequest(this);
		}

		async Task Fetch()
		{
			try
			{
				if (m_url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
				{
					string path = m_url.Substring("file://".Length);
					if (File.Exists(path)) m_bytes = File.ReadAllBytes(path);
					else m_error = "Couldn't open file " + path;
					return;
				}
				using (HttpResponseMessage response = await (m_postData != null
					? s_client.PostAsync(m_url, new ByteArrayContent(m_postData)) : s_client.GetAsync(m_url)).ConfigureAwait(false))
				{
					m_bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
					if (!response.IsSuccessStatusCode)
						m_error = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
			}
			catch (Exception e)
			{
				Exception inner = e.InnerException ?? e;
				m_error = inner.Message;
			}
		}

		internal void Wait(int timeoutMs)
		{
			try { m_task.Wait(timeoutMs); }
			catch (AggregateException) { }
		}

		public string url { get { return m_url; } }

		public bool isDone { get { return m_task.IsCompleted; } }

		public float progress { get { return isDone ? 1f : 0f; } }

		public string error { get { return isDone ? m_error : null; } }

		public byte[] bytes { get { return isDone && m_bytes != null ? m_bytes : new byte[0]; } }

		public string text
		{
			get
			{
				byte[] b = bytes;
				if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return Encoding.UTF8.GetString(b, 3, b.Length - 3);
				return Encoding.UTF8.GetString(b);
			}
		}

		public Texture2D texture
		{
			get
			{
				if (m_texture == null) m_texture = Texture2D.FromBytes(Path.GetFileName(m_url), bytes);
				return m_texture;
			}
		}

		public AssetBundle assetBundle
		{
			get
			{
				if (m_assetBundle == null && isDone && m_error == null) m_assetBundle = AssetBundle.CreateFromMemoryImmediate(bytes);
				return m_assetBundle;
			}
		}

		public void Dispose() { }
	}
}

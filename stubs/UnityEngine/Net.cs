// Plain stand-in for Unity 4's WWW, WWWForm and AssetBundle, not Unity: real HTTP through
// HttpClient (GET, form POST, multipart upload). No asset bundles exist here: assetBundle is null.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWWForm
	{
		readonly List<KeyValuePair<string, string>> fields = new List<KeyValuePair<string, string>>();
		readonly List<Tuple<string, byte[], string, string>> files = new List<Tuple<string, byte[], string, string>>();

		public WWWForm()
		{
		}

		public void AddField(string fieldName, string value)
		{
			fields.Add(new KeyValuePair<string, string>(fieldName, value ?? string.Empty));
		}

		public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType)
		{
			files.Add(Tuple.Create(fieldName, contents, fileName, mimeType));
		}

		/// <summary>Url-encoded without binary data, multipart/form-data with it, as Unity sends.</summary>
		internal HttpContent Content()
		{
			if (files.Count == 0)
			{
				return new FormUrlEncodedContent(fields);
			}
			MultipartFormDataContent multipart = new MultipartFormDataContent();
			foreach (KeyValuePair<string, string> f in fields)
			{
				multipart.Add(new StringContent(f.Value, Encoding.UTF8), f.Key);
			}
			foreach (Tuple<string, byte[], string, string> f in files)
			{
				ByteArrayContent c = new ByteArrayContent(f.Item2);
				c.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(f.Item4 ?? "application/octet-stream");
				multipart.Add(c, f.Item1, f.Item3 ?? f.Item1 + ".dat");
			}
			return multipart;
		}
	}

	public class WWW
	{
		static readonly HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
		static readonly Dictionary<string, byte[]> cache = new Dictionary<string, byte[]>();

		readonly Task task;
		byte[] body;
		string failure;
		volatile bool done;

		public WWW(string url)
		{
			task = Run(url, null, null);
		}

		public WWW(string url, WWWForm form)
		{
			task = Run(url, form, null);
		}

		WWW(string url, string cacheKey)
		{
			task = Run(url, null, cacheKey);
		}

		/// <summary>Downloads once per url and version; later calls get the kept bytes.</summary>
		public static WWW LoadFromCacheOrDownload(string url, int version)
		{
			// Entries live only in this process's memory, keyed by url and version, whereas Unity
			// keeps its download cache on disk across runs.
			return new WWW(url, url + "#" + version);
		}

		async Task Run(string url, WWWForm form, string cacheKey)
		{
			try
			{
				byte[] kept = null;
				if (cacheKey != null)
				{
					lock (cache)
					{
						cache.TryGetValue(cacheKey, out kept);
					}
				}
				if (kept != null)
				{
					body = kept;
					return;
				}
				HttpResponseMessage response = form == null
					? await client.GetAsync(url).ConfigureAwait(false)
					: await client.PostAsync(url, form.Content()).ConfigureAwait(false);
				body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
				if (!response.IsSuccessStatusCode)
				{
					failure = (int)response.StatusCode + " " + response.ReasonPhrase;
				}
				else if (cacheKey != null)
				{
					lock (cache)
					{
						cache[cacheKey] = body;
					}
				}
			}
			catch (Exception e)
			{
				failure = e.GetBaseException().Message;
			}
			finally
			{
				done = true;
			}
		}

		public bool isDone
		{
			get { return done; }
		}

		public float progress
		{
			// Jumps from 0 to 1 only when the request ends, whereas Unity reports fractional
			// progress during the transfer.
			get { return done ? 1f : 0f; }
		}

		public string error
		{
			get { return done ? failure : null; }
		}

		public byte[] bytes
		{
			get { return done && body != null ? body : new byte[0]; }
		}

		public int size
		{
			get { return bytes.Length; }
		}

		public string text
		{
			get { return Encoding.UTF8.GetString(bytes); }
		}

		public AssetBundle assetBundle
		{
			// Always null here, whereas Unity gives the loaded bundle when the download was an
			// asset bundle.
			get { return null; }
		}
	}

	/// <summary>Never made here (no bundles are downloaded in the editor); present for the scripts' fields.</summary>
	public class AssetBundle : Object
	{
		internal AssetBundle()
		{
		}

		public Object Load(string name)
		{
			return null;
		}

		public Object Load(string name, Type type)
		{
			return null;
		}

		public void Unload(bool unloadAllLoadedObjects)
		{
		}
	}
}

/*
 * Keeps a persistent table of downloadable resource files, each flagged when it needs fetching,
 * together with a version number, stored in resources.dat through KPersist. Upgrade reads a server
 * manifest: it deletes listed files, flags new ones and records their sizes. The download
 * coroutines then fetch each flagged or missing file that passes a filter into a cache folder,
 * clear its flag and save the table periodically while driving a progress UI. Other members load
 * the cached files back as JSON, asset bundles or textures. Upgrade(JsonData) must run before a
 * download, since the download reads the sizes it creates.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KResManager
{
	const string RES_DATA_FILE = "resources.dat";
	/// <summary>
	/// Resolved once from Unity's temporary cache folder; every downloaded file lives below it.
	/// </summary>
	readonly static string DOWNLOAD_DIR = Path.Combine(Application.temporaryCachePath, "download");

	class ResInfo
	{
		/// <summary>
		/// Maps a relative file name to a pending flag: true means the file must be downloaded
		/// again, false means the last download succeeded.
		/// </summary>
		public Dictionary<string, bool> res;
		public int version;
	}

	static string smBaseUrl;
	static ResInfo smRes;
	static string smFileProtocol = "file://";

	/// <summary>
	/// Byte sizes per file from the last manifest, used to total the progress bar; null until
	/// Upgrade(JsonData) runs.
	/// </summary>
	public static Dictionary<string, int> sizes;

	static KResManager()
	{
		switch (Application.platform) {
		case RuntimePlatform.WindowsPlayer:
		case RuntimePlatform.WindowsWebPlayer:
		case RuntimePlatform.WindowsEditor:
			smFileProtocol += "/";
			break;
		}

		// A missing or unreadable table starts fresh at version 0 with no entries.
		smRes = KPersist.Load<ResInfo>(RES_DATA_FILE);
		if (smRes == null) {
			smRes = new ResInfo();
			smRes.version = 0;
		}

		if (smRes.res == null)
		{
			smRes.res = new Dictionary<string, bool>();
		}

		KDebug.Log("DOWNLOAD_DIR: " + DOWNLOAD_DIR);
		try {
			Directory.CreateDirectory(DOWNLOAD_DIR);
		}
		catch (Exception e) {
			KDebug.LogWarning("can't create download dir:" + e);
		}
	}
	
	static void SaveRes()
	{
		if (smRes != null)
			KPersist.Save(smRes, RES_DATA_FILE);
	}
	
	public static int GetVersion()
	{
		return smRes.version;
	}
	
	public static void SetBaseUrl(string url)
	{
		smBaseUrl = url;
		// The trailing slash lets GetFileUrl append relative paths directly.
		if (!smBaseUrl.EndsWith("/"))
			smBaseUrl += "/";
	}
	
	public static void Upgrade(JsonData data)
	{
		// Reset on every manifest, even one that lists no resources.
		sizes = new Dictionary<string, int>();
		// The manifest holds "delete" and "resources" arrays of relative names, a "version", and
		// an optional "filesize" array parallel to "resources".
		if (data["delete"].IsArray && data["delete"].Count > 0) {
			DeleteFile(data["delete"]);
		}
		
		if (!data["resources"].IsArray)
		{
			return;
		}
		
		int len = data["resources"].Count;
		if (len == 0)
		{
			return;
		}
		
		string[] files = new string[len];
		for (int i = 0; i < len; i++)
			files[i] = (string) data["resources"][i];
		
		int version = data["version"].AsInt();
		Upgrade(version, files);
		
		// Sizes are matched by index, so a shorter filesize array leaves the remaining files
		// without a size.
		if (data.ContainsKey("filesize") && data["filesize"].IsArray) {
			for (int i = 0; i < len; i++) {
				if (i < data["filesize"].Count) {
					sizes [files [i]] = data ["filesize"] [i].AsInt ();
				}
			}
		}
	}
	
	static void DeleteFile(JsonData files)
	{
		for (int i = 0; i < files.Count; ++i) {
			string file = (string)files [i];
			// Removing the entry first means the file is dropped from the table even when deleting
			// it fails.
			smRes.res.Remove (file);
			try {
				string path = GetFilePath (file);
				// Only paths that resolve inside the download folder are deleted, so a name such
				// as "../x" is ignored.
				if (IsInDownloadDir (path))
					File.Delete (path);
			} catch (Exception) {
			}
		}
		// Saved once, after the whole batch.
		SaveRes ();
	}
	
	public static void Upgrade(int version, string[] files)
	{
		// The version only moves forward, but an older manifest still flags its files.
		if (version > smRes.version)
			smRes.version = version;
		
		foreach(string file in files) {
			// Marks each file pending, whether it is new or already present.
			smRes.res[file] = true;
		}
		
		SaveRes();
	}
	
	static string GetFileUrl(string file)
	{
		// Only the file name is URL-escaped and directory parts are kept as they are, so "cfg/a
		// b.json" becomes base + "cfg/" + the escaped "a b.json".
		string path = Path.GetDirectoryName(file);
		if (path.Length > 0)
			path += "/";
		
		string name = Path.GetFileName(file);
		return smBaseUrl + path + WWW.EscapeURL(name);
	}

	public static string GetFilePath(string file)
	{
		return Path.Combine(DOWNLOAD_DIR, file);
	}

	static bool IsFileExist(string path)
	{
		return File.Exists(path);
	}

	static bool IsInDownloadDir(string path)
	{
		try {
			// The trailing separator keeps a sibling such as "download2" from matching the
			// "download" prefix, and GetFullPath resolves ".." segments before the check.
			string root = Path.GetFullPath(DOWNLOAD_DIR).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return Path.GetFullPath(path).StartsWith(root, StringComparison.Ordinal);
		}
		catch (Exception) {
			// Paths that can't be resolved count as outside.
			return false;
		}
	}

	static bool ensureDirectory(string path)
	{
		string dir = Path.GetDirectoryName(path);
		if (dir.Length > 0 && !Directory.Exists(dir)) {
			try {
				Directory.CreateDirectory(dir);
			}
			catch (Exception e) {
				KDebug.LogWarning("can't create dir:" + e);
				// A false result makes download skip that file.
				return false;
			}
		}
		return true;
	}

	delegate bool NeedDownload(string file);
	
	/// <summary>
	/// Works in two passes. The first collects the files that pass the filter and are flagged or
	/// missing, and totals their known sizes. The second fetches them one at a time, updating
	/// progress after each file whether or not it succeeded.
	/// </summary>
	static IEnumerator download(NeedDownload need)
	{
		KMainUI.Instance().uiDownload.Open();
		KMainUI.Instance().uiDownload.progress.text = "Checking files..";
		// Lets the UI draw the checking message before the scan runs.
		yield return null;
		
		List<string> files = new List<string>(smRes.res.Keys);
		List<string> filesNeedDL = new List<string>();
		int maxSize = 0;
		foreach (string file in files) {
			string path = GetFilePath (file);
			if (need (file)) {
				// A file whose flag is cleared is still downloaded again if it is gone from disk.
				if (smRes.res [file] || !IsFileExist (path)) {
					filesNeedDL.Add (file);
					if (sizes.ContainsKey (file)) {
						maxSize += sizes [file];
					}
				}
			}
		}
		
		if (filesNeedDL.Count == 0) {
			KMainUI.Instance().uiDownload.Close();
			yield break;
		}
		
		KMainUI.HidePageTitle();
		KMainUI.Instance().uiDownload.ShowBg();

		int all = filesNeedDL.Count;
		int count = 0;
		int downloaded = 0;
		int dlSize = 0;
		KMainUI.Instance().uiDownload.UpdateProgress(count, all, dlSize, maxSize);
		yield return null;
		
		foreach (string file in filesNeedDL) {
			string path = GetFilePath (file);
			if (need (file)) {
				if (smRes.res [file] || !IsFileExist (path)) {
					// Files outside the download folder, or whose folder can't be created, are
					// skipped but still counted.
					if (IsInDownloadDir (path) && ensureDirectory (path)) {
						string url = GetFileUrl (file);
						WWW www = new WWW (url);
						yield return www;
						// A failed request leaves the flag set, so the next run tries the file
						// again.
						if (!string.IsNullOrEmpty (www.error)) {
							KDebug.Log (url + " " + www.error);
						} else if (KPersist.WriteFile (path, www.bytes)) {
							KDebug.Log ("download " + url);
							// The flag is cleared only after the bytes are on disk.
							smRes.res [file] = false;
							downloaded += www.bytesDownloaded;
							if (downloaded > 204800) {	// 每下載200k更新一次資料
								SaveRes ();
								downloaded = 0;
							}
							dlSize += www.bytesDownloaded;
						}
						www.Dispose ();
					}
				}
			}
			
			count ++;
			KMainUI.Instance().uiDownload.UpdateProgress(count, all, dlSize, maxSize);
		}
		
		if (downloaded > 0) {
			// Saves any flag changes the periodic save has not yet written.
			SaveRes ();
		}
		
		KMainUI.Instance().uiDownload.Close();
		KMainUI.ShowPageTitle ();
		KAssetLoader.ClearCache();
	}

	/// <summary>
	/// Each public entry point differs only in the filter that decides which table entries are
	/// considered.
	/// </summary>
	public static Coroutine DownloadAllConfig()
	{
		return KRoutine.Start(download(delegate(string x) { return x.EndsWith(".json"); }));
	}
	
	public static Coroutine DownloadAllAssetBundle()
	{
		return KRoutine.Start(download(delegate(string x) { return x.EndsWith(".unity3d") || x.EndsWith(".bytes"); }));
	}	

	public static Coroutine DownloadAll()
	{
		return KRoutine.Start(download(delegate(string x) { return KConfig.ShouldUploadFile(x); }));
	}	
	
	public static string LoadJson(string file)
	{
		// GetFilePath already returns an absolute path, hence isFullPath; KPersist.Load applies
		// its default decrypt and inflate steps, so downloaded files must be in Serialize format.
		return KPersist.Load(GetFilePath(file), true);
	}
	
	public static JsonData LoadJsonData(string file)
	{
		return KPersist.ToObject(LoadJson(file));
	}
	
	public static AssetBundleCreateRequest LoadAssetBundleAsync(string file)
	{
		string path = GetFilePath(file);
		if (!IsFileExist(path))
			return null;
		
		byte[] data = KPersist.ReadFile(path);

		// Returns null when the file is absent; otherwise the whole file is read into memory and
		// Unity builds the bundle from those bytes asynchronously.
		return AssetBundle.CreateFromMemory(data);
	}

	public static IEnumerator LoadImgToTextureWithCache(string fileName, 
	                                                    EventDelegate callback)
	{
		string url = null;
		bool update = false;

		// A cached copy is read through a file URL; otherwise the image comes from
		// KConfig.bannerURL and is cached after a successful fetch.
		if (IsFileExist(GetFilePath(fileName)))
		{
			url = smFileProtocol + Path.Combine(DOWNLOAD_DIR, fileName);
		} else {
			update = true;
			if(! string.IsNullOrEmpty(KConfig.bannerURL))
			{
				url = KConfig.bannerURL + fileName;
			}
		}

		if (url != null)
		{
			KDebug.Log(url);
			WWW www = new WWW(url);
			yield return www;
			
			if (!string.IsNullOrEmpty(www.error))
			{
				KDebug.Log("Failed loading banner: " + fileName + " " + www.error);
			} else if (update && IsInDownloadDir(GetFilePath(fileName))) {
				KPersist.WriteFile(GetFilePath(fileName), www.bytes);
			}
			
			if (callback != null)
			{
				// The callback must already hold two parameters, which receive the file name and
				// the texture; the texture is null on failure.
				callback.parameters[0] = new EventDelegate.Parameter(fileName);
				callback.parameters[1] = new EventDelegate.Parameter(string.IsNullOrEmpty(www.error) 
				                                                     ?  (object)www.texture : (object)null);
				callback.Execute();
			}
		}
		else
		{
			if (callback != null)
			{
				callback.parameters[0] = new EventDelegate.Parameter(fileName);
				// With no cached file and no banner URL, the callback still runs with a null
				// texture.
				callback.parameters[1] = new EventDelegate.Parameter(null);
				callback.Execute();
			}
		}
	}

	public static string LocalDLFileURL(string file)
	{
		// Uses the same file URL form as the cached-image path.
		return smFileProtocol + Path.Combine(DOWNLOAD_DIR, file);
	}
}

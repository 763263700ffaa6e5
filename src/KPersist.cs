/*
 * Turns objects into stored bytes and back. Serialize converts an object to JSON (strings pass
 * through), can zlib-compress it, then encrypts it with Rijndael when a key delegate is available;
 * Unserialize undoes these steps in reverse order. Save and Load add file writes and reads under
 * the app's persistent data folder. The static constructor gets a default key and IV from a native
 * call before any member runs, and the Key and IV setters replace those providers. JsonData
 * extensions loosely coerce int, long, bool, double and string values.
 */
using UnityEngine;
using System.Collections;
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using LitJson;
using CryptoNet;

public static class KPersist
{

    /// <summary>
    /// Supplies key or IV bytes on demand; Encrypt and Decrypt invoke it once per call, so a
    /// replacement may return different bytes each time.
    /// </summary>
    public delegate byte[] Code();
	
    [DllImport("native", EntryPoint="initk")]
	static extern void initk(byte[] k, byte[] i);	// init k & v for rijandel

	/// <summary>
	/// Default providers used when a call passes none; a null smKey also turns encryption off in
	/// Serialize and Unserialize.
	/// </summary>
	static Code smKey;
	static Code smIV;
	
	public static int AsInt(this JsonData data){
		if (data.IsInt) {
			return (int)data;
		} else if (data.IsString) {
			int i = 0;
			// Unparseable strings yield 0, because TryParse sets its output to 0 on failure.
			int.TryParse((string)data, out i);
			return i;
		} else if (data.IsLong) {
			return (int)(long)data;
		} else if (data.IsBoolean) {
			return ((bool)data) ? 1 : 0;
		} else if (data.IsDouble) {
			// Truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
			return (int)(double)data;
		} else {
			throw new System.ArgumentException("invalid int data");
		}
	}
	
	public static long AsLong(this JsonData data){
		if (data.IsInt) {
			return (int)data;
		} else if (data.IsString) {
			long i = 0;
			long.TryParse((string)data, out i);
			return i;
		} else if (data.IsLong) {
			return (long)data;
		} else if (data.IsBoolean) {
			return ((bool)data) ? 1 : 0;
		} else if (data.IsDouble) {
			return (long)(double)data;
		} else {
			throw new System.ArgumentException("invalid long data");
		}
	}
	
	public static bool AsBool(this JsonData data){
		if (data.IsBoolean) {
			return (bool)data;
		} else if (data.IsInt) {
			return (int)data != 0;
		} else if (data.IsLong) {
			return (long)data != 0;
		} else if (data.IsString) {
			bool i = false;
			// bool.TryParse accepts only "true" or "false", ignoring case; any other text returns
			// false.
			bool.TryParse((string)data, out i);
			return i;
		} else {
			throw new System.ArgumentException("invalid bool data");
		}
	}
	
	public static double AsDouble(this JsonData data){
		if (data.IsDouble) {
			return (double)data;
		} else if (data.IsInt) {
			return (int)data;
		} else if (data.IsLong) {
			return (long)data;
		} else if (data.IsString) {
			double i = 0;
			double.TryParse((string)data, out i);
			return i;
		} else {
			throw new System.ArgumentException("invalid double data");
		}
	}
	
	public static float AsFloat(this JsonData data){
		return (float)AsDouble(data);
	}
	
	public static bool ContainsKey(this JsonData data, object key){
		return ((System.Collections.IDictionary)data).Contains(key);
	}
	
	/// <summary>
	/// Runs before any KPersist member is used, so the default key and IV exist before the first
	/// Serialize or Load.
	/// </summary>
	static KPersist()
	{
		byte[] iv = new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
			0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

		byte[] key = new byte[32];
		initk(key, iv);
		// The delegates capture these arrays, so every call returns the same buffer objects.
		smKey = delegate() { return key; };
		smIV = delegate() { return iv; };

		// Registered once here, so every ToJson call, including those made by Serialize, writes
		// DateTime values as this text.
		JsonMapper.RegisterExporter<System.DateTime>((System.DateTime obj, JsonWriter writer)=>{
			writer.Write(obj.ToString("yyyy-MM-dd HH:mm:ss"));
		});
	}

	public static string ToJson(object o)
	{
		return JsonMapper.ToJson(o);
	}

	public static T ToObject<T>(string json)
	{
		return JsonMapper.ToObject<T>(json);
	}
	
	public static JsonData ToObject(string json)
	{
		return JsonMapper.ToObject(json);
	}

	public static Code Key{
		set{ smKey = value; }
	}

	public static Code IV{
		set{ smIV = value; }
	}
	
	public static byte[] Encrypt(byte[] data, int offset, int length, Code key = null, Code iv = null)
	{
		using (RijndaelOpen RMCrypto = new RijndaelOpen())
		{
			// Per-call delegates take priority over the defaults.
			ICryptoTransform ict = RMCrypto.CreateEncryptor((key??smKey)(), (iv??smIV)());
			using (MemoryStream msDecrypt = new MemoryStream())
			{
				// The CryptoStream must be disposed before ToArray so the final padded block is
				// flushed into msDecrypt.
				using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, ict, CryptoStreamMode.Write))
				{
					csDecrypt.Write(data, offset, length);
				}
				
				return msDecrypt.ToArray();
			}
		}
	}
	
	public static byte[] Decrypt(byte[] data, int offset, int length, Code key = null, Code iv = null)
	{
		if (key == null)
			key = smKey;
		
		if (iv == null)
			iv = smIV;
		
		using (RijndaelOpen RMCrypto = new RijndaelOpen())
		{
			ICryptoTransform ict = RMCrypto.CreateDecryptor((key??smKey)(), (iv??smIV)());
			using (MemoryStream msDecrypt = new MemoryStream(data, offset, length, false))
			{
				using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, ict, CryptoStreamMode.Read))
				{
					using (BinaryReader srDecrypt = new BinaryReader(csDecrypt))
					{
						// Decrypted output is never longer than the ciphertext, so asking for
						// data.Length bytes reads to the end of the stream.
						return srDecrypt.ReadBytes(data.Length);
					}
				}
			}
		}
	}

	// serialize an object to bytes
	// object will be converted to json
	// object be compressed by zlib
	public static byte[] Serialize(object o, bool compress = true, Code key = null, Code iv = null)
	{
		string str;
		// Strings are stored as given rather than JSON-quoted, so Unserialize returns the same
		// text.
		if (o is string)
		{
			str = (string) o;
		}
		else
			str = ToJson(o);

		byte[] data;
		if (compress)
		{
			using(MemoryStream ms = new MemoryStream())
			{
				using (Ionic.Zlib.ZlibStream zip = new Ionic.Zlib.ZlibStream(ms, Ionic.Zlib.CompressionMode.Compress))
				{
					// Disposing the writer flushes it and closes the zlib stream, which writes the
					// compressed trailer; only then is ms complete for ToArray.
					using (StreamWriter writer = new StreamWriter(zip))
					{
						writer.Write(str);
					}
				}

				data = ms.ToArray();
			}
		}
		else
		{
			data = Encoding.UTF8.GetBytes(str);
		}

		// Encryption is skipped only when there is neither a per-call key nor a default key.
		if (key == null && smKey == null)
			return data;

		return Encrypt(data, 0, data.Length, key, iv);
	}

	
	/// <summary>
	/// Reverses Serialize by decrypting first when a key is available, then inflating or decoding
	/// UTF-8. The decompress flag and the key must match those used when serializing.
	/// </summary>
	public static string Unserialize(byte[] data, int offset, int length, bool decompress = true, Code key = null, Code iv = null)
	{
		if (key != null || smKey != null)
		{
			data = Decrypt(data, offset, length, key, iv);
			// Decrypt returns a new array, so the window now covers all of it.
			offset = 0;
			length = data.Length;
		}


		if (decompress)
		{
			using(MemoryStream ms = new MemoryStream(data, offset, length))
			{
				using (Ionic.Zlib.ZlibStream zip = new Ionic.Zlib.ZlibStream(ms, Ionic.Zlib.CompressionMode.Decompress))
				{
					using (StreamReader reader = new StreamReader(zip))
					{
						return reader.ReadToEnd();
					}
				}
			}
		}
		else
		{
			return Encoding.UTF8.GetString(data);
		}
	}


	public static T Unserialize<T>(byte[] data, int offset, int length, bool decompress = true, Code key = null, Code iv = null)
	{
		string json = Unserialize(data, offset, length, decompress, key, iv);
		return JsonMapper.ToObject<T>(json);
	}
	
	static string GetFullPath(string path)
	{
		// A leading slash marks an absolute path; any other path is placed under
		// persistentDataPath, so "a.dat" becomes persistentDataPath + "/a.dat".
		if (path.StartsWith("/"))
			return path;

		return Application.persistentDataPath + "/" + path;
	}
	
	public static bool Save(object o, string path)
	{
		path = GetFullPath(path);
		KDebug.Log("save to " + path);
		// Uses the Serialize defaults: the data is compressed, and encrypted when a default key
		// exists.
		return WriteFile(path, Serialize(o));
	}

	public static bool WriteFile(string path, byte[] data)
	{
		FileStream fos = null;
		
		try {
			// FileMode.Create overwrites any existing file.
			fos = new FileStream(path, FileMode.Create);
			fos.Write(data, 0, data.Length);
		}
		catch (System.Exception e) {
			KDebug.LogWarning(e);
			// Failures are logged and reported as false instead of thrown.
			return false;
		}
		finally {
			if (fos != null)
				fos.Close();
		}
		
		return true;
	}
	
	public static byte[] ReadFile(string path)
	{
		FileStream fs = null;
		byte[] data = null;
		try {
			fs = new FileStream(path, FileMode.Open, FileAccess.Read);
			data = new byte[fs.Length];
			// Reads the whole file in one call into a buffer sized from the file length.
			fs.Read(data, 0, (int) (fs.Length));
		}
		catch (System.Exception e) {
			KDebug.LogWarning(e);
			// Any failure, including a missing file, returns null.
			return null;
		}
		finally {
			if (fs != null)
				fs.Close();
		}

		return data;
	}

	public static string Load(string path, bool isFullPath = false)
	{
		// Callers that already hold an absolute path pass isFullPath true to skip the
		// persistentDataPath prefix.
		if (!isFullPath)
			path = GetFullPath(path);

		KDebug.Log("load from " + path);
		byte[] data = ReadFile(path);
		if (data != null)
			return Unserialize(data, 0, data.Length);
		else
			return null;
	}
	
	public static T Load<T>(string path) where T: class
	{
		var json = Load(path);
		// A missing or unreadable file yields null rather than an exception.
		if (json == null)
			return null;
		
		return ToObject<T>(json);
	}
}

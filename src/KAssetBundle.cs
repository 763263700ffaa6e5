using UnityEngine;
using System.Collections;
using System.IO;
public class KAssetBundle : MonoBehaviour {
	public string pathAssetBundle;
	
	// Use this for initialization
	void Start () {
		
	}
	/// <summary>
	/// 从网络加载所有物体并输出控制台
	/// </summary>
	/// <returns>
	/// The all from web.
	/// </returns>
	IEnumerator LoadAllFromWeb()
	{
		WWW www = new WWW("http://assets.example/resources/AssetBundle1.unity3d");		
		yield return www;
		//如果做Load的话，他是可以实例化你的东西（Instantiate）不过这是瞬时的加载，也就是会造成游戏卡顿，所以最好是用异步来做（LoadAsync）
		Object[] content;
		
		// LoadAll loads everything at once; the comment above suggests LoadAsync to avoid a frame
		// stall.
		content = www.assetBundle.LoadAll();
		Debug.Log("total objects =" + content.Length);
		
		for(int i=0;i<content.Length;i++)
		{
			//check the type
			
			System.Type objType = content[i].GetType();
			//not all objects have a prescribed name.
			System.Reflection.PropertyInfo objProperty = objType.GetProperty("name");
			
			string objName = "<error>";
			try
			{
				objName = (string) objProperty.GetValue(content[i], null);
			} catch (System.Exception) {	
			}
			
			Debug.Log("obj[" + i + "] : type=" + objType.Name + ", name=" + objName);
		}
		
		// Unload(false) frees the bundle but keeps the objects already loaded from it.
		www.assetBundle.Unload(false);
		www.Dispose();
		
	}
	
	/// <summary>
	/// 从网络异步加载
	/// </summary>
	/// <returns>
	/// The async from web.
	/// </returns>
	IEnumerator LoadAsyncFromWeb()
	{
		WWW www = new WWW("http://assets.example/resources/AssetBundle1.unity3d");		
		yield return www;
		//异步处理AssetBundle，用LoadAsync这个方法可以让他异步处理AssetBundle里东西
		AssetBundleRequest request = www.assetBundle.LoadAsync("AssetBundle1",typeof(GameObject));
		//显示加载的进度
		Debug.Log("request progress    " + request.progress);
		
		//如果加载完成之后
		yield return request;
		GameObject test = request.asset as GameObject;
		GameObject myTestObject = Instantiate(test) as GameObject;
		
		www.assetBundle.Unload(false);
		www.Dispose();
		
	}
	
	
	/// <summary>
	/// 保存到本地
	/// </summary>
	/// <returns>
	/// The asset to local.
	/// </returns>
	/// <param name='url'>
	/// URL.
	/// </param>
	IEnumerator SaveAssetToLocal(string url)
	{
		WWW w = new WWW(url);
		yield return w;
		
		// isDone is also true after a failed download, so the bytes may be empty.
		if(w.isDone)
		{
			//获取数据 
			byte[] model = w.bytes;
			//获取长度  
			int length = model.Length;
			//创建本地文件  
			CreateModelFile(Application.persistentDataPath,"AssetBundle1.unity3d", model, length);
			
		}
		
	}
	
	/// <summary>
	/// 在指定目录下创建文件
	/// </summary>
	/// <param name='path'>
	/// 路径
	/// </param>
	/// <param name='name'>
	/// 文件名
	/// </param>
	/// <param name='info'>
	/// 文件信息
	/// </param>
	/// <param name='length'>
	/// 长度
	/// </param>
	void CreateModelFile(string path, string name, byte[] info, int length)
	{
		//文件流信息
		Stream sw;
		// The path is joined with "//"; the same string is written to pathAssetBundle before the
		// existence check.
		FileInfo t = new FileInfo(path + "//" + name);
		
		string fullPath = path + "//" + name;
		Debug.Log("保存到   " + fullPath);
		this.pathAssetBundle = fullPath;
		
		// An existing file is never overwritten, so a newer download with the same name is
		// dropped.
		if(!t.Exists )
		{
			//如果此文件不存在则创建
			sw = t.Create();
		}
		else
		{
			return;
		}
		sw.Write(info,0,length);
		//关闭流
		sw.Close();
		//销毁流
		sw.Dispose();
	}
	/// <summary>
	/// 加载本地资源
	/// </summary>
	/// <returns>
	/// The asset from local.
	/// </returns>
	/// <param name='name'>
	/// Name.
	/// </param>
	public IEnumerator LoadAssetFromLocal(string name)
	{
		// Reads the bundle from persistentDataPath, where SaveAssetToLocal writes it.
		WWW w = new WWW("file://" + Application.persistentDataPath + "/" + name);
		yield return w;
		Object[] content;
		
		content = w.assetBundle.LoadAll();
		Debug.Log("total objects =" + content.Length);
		
		for(int i=0;i<content.Length;i++)
		{
			//check the type
			
			System.Type objType = content[i].GetType();
			//not all objects have a prescribed name.
			System.Reflection.PropertyInfo objProperty = objType.GetProperty("name");
			
			string objName = "<error>";
			try
			{
				objName = (string) objProperty.GetValue(content[i], null);
			} catch (System.Exception) {	
			}
			
			Debug.Log("obj[" + i + "] : type=" + objType.Name + ", name=" + objName);
		}
		
		//卸载
		w.assetBundle.Unload(false);
		w.Dispose();
	}
	
	
	
	
	
}

/*
 * Lazily attaches one KUITools component to the object returned by KClient.ToolsClient. It passes
 * clipboard and URL requests to the Android activity held by KIAPManager, and skips the call when
 * that activity is null.
 */
using UnityEngine;

/// <summary>
/// 一些UI效果和前端计算方法
/// </summary>
public class KUITools : MonoBehaviour
{
	static private KUITools _mTools = null;
	
	/// <summary>
	/// 获取工具方法的接口
	/// </summary>
	/// <returns>工具Tools</returns>
	static public KUITools ShareTools()
	{
		if( _mTools == null)
		{
			_mTools = KClient.ToolsClient().AddComponent<KUITools>();
		}
		return _mTools;
	}
	
	/// <summary>
	/// 登出之后清理
	/// </summary>
	static public void CleanWithLogout()
	{
			
	}
	
	public void CopyTotClipboard(string text)
	{
		if(KIAPManager.k3AActivity != null){
			KIAPManager.k3AActivity.Call("copyToClipboard",text);	
		}
	}
	
	public static void GoToAndroidUrl (string url)
	{
		if(KIAPManager.k3AActivity != null){
			KIAPManager.k3AActivity.Call("openUrl", url);	
		}
	}
}

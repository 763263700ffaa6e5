/*
 * Decides whether a server API, keyed by route string, is due to be called again. It uses static
 * tables of per-key refresh intervals, daily refresh points and the server time each key was last
 * fetched. Callers go through the static wrappers, which reach the one component ShareManager
 * creates on first use; the tables are static, so every path shares them. A caller records a fetch
 * with SetUpdateServerTimeWithApiKey and later asks GetIsTimeUpWithApiKey. CleanWithLogout empties
 * the recorded times, so every key reads as never fetched.
 */
using UnityEngine;
using System.Collections.Generic;
public class KAPITimeManager : MonoBehaviour {
	/// <summary>
	/// Seconds of local time between CheckNeedCallApi runs in Update.
	/// </summary>
	private const int CheckAPIInterval = 60;
	private static Dictionary<string, int> _apiIntervals;
	/// <summary>
	/// Keys refreshed at fixed points in the day rather than by interval; GetApiIntervalWithApiKey
	/// reports these keys as -1.
	/// </summary>
	private static Dictionary<string, List<int>> _apiUpdateTimePoint;
	private static Dictionary<string, int> _apiLastUpdateTimes;
	private static Dictionary<string, int> _apiLastUpdateServerTimes;//上次更新api时服务器时间
	
	private bool _mRunning = false;//是否在运行.
	private int _mLastCheckTime = 0;
	
	private static KAPITimeManager _mManager = null;
	public static KAPITimeManager ShareManager()
	{
		if (_mManager == null)
		{
			// The component is added to whatever KClient.ToolsClient returns, and the field keeps
			// it for every later call.
			_mManager = KClient.ToolsClient().AddComponent<KAPITimeManager>();
		}
		return _mManager;
	}
	
	public static void CleanWithLogout()
	{
		if (_apiLastUpdateTimes != null)
		{
			_apiLastUpdateTimes.Clear();
		}
		if (_apiLastUpdateServerTimes != null)
		{
			_apiLastUpdateServerTimes.Clear();
		}
	}
	
	public static void UpdateApiIntervals()
	{
		ShareManager().DoUpdateApiIntervals();
	}
	public static bool GetIsTimeUpWithApiKey(string aKey)
	{
		return ShareManager().DoGetIsTimeUpWithApiKey(aKey);
	}
	public static void SetUpdateTimeWithApiKey(string aKey , int nowTime)
	{
		ShareManager().DoSetUpdateTimeWithApiKey(aKey , nowTime);
	}

    public static void SetUpdateServerTimeWithApiKey(string aKey, int nowTime)
    {
        ShareManager().DoSetUpdateServerTimeWithApiKey(aKey, nowTime);
    }

	/// <summary>
	/// Uses Dictionary.Add, so it must run only once per process: a second call throws on the first
	/// key already present. GetApiIntervalWithApiKey calls it only while a table is still null.
	/// </summary>
	private void DoUpdateApiIntervals()
	{
		if(_apiIntervals == null)
		{
			_apiIntervals = new Dictionary<string, int>();
		}
		
		_apiIntervals.Add("logic.friendHandler.friendCount" , 300);
		_apiIntervals.Add("logic.friendHandler.listFriend" , 300);
		_apiIntervals.Add("logic.friendHandler.listRequest" , 300);
		_apiIntervals.Add("logic.mailHandler.list" , 180);
		_apiIntervals.Add("gacha.gachaHandler.listInfo", 180);
		_apiIntervals.Add("logic.helperHandler.list" , 300);
		_apiIntervals.Add("logic.sagaHandler.statusTip" , 300);

		if(_apiUpdateTimePoint== null)
		{
			_apiUpdateTimePoint = new Dictionary<string, List<int>>();
		}
		
		List<int> tTimePoints = new List<int>();
		tTimePoints.Add(75600);
		
		_apiUpdateTimePoint.Add("logic.shopHandler.listGoods" , tTimePoints);
		_apiUpdateTimePoint.Add("logic.arenaShopHandler.listGoods" , tTimePoints);
		_apiUpdateTimePoint.Add("logic.guildShopHandler.listGoods" , tTimePoints);
	}
	
	private Dictionary<string, int> GetApiLastUpdateTimes()
	{
		if(_apiLastUpdateTimes == null)
		{
			_apiLastUpdateTimes = new Dictionary<string, int>();
		}
		return _apiLastUpdateTimes;
	}

	private Dictionary<string, int> GetApiLastUpdateServerTimes()
	{
		if(_apiLastUpdateServerTimes == null)
		{
			_apiLastUpdateServerTimes = new Dictionary<string, int>();
		}
		return _apiLastUpdateServerTimes;
	}

	private void DoSetUpdateTimeWithApiKey(string aKey ,int nowTime)
	{
		GetApiLastUpdateTimes()[aKey] = nowTime;
	}

	private void DoSetUpdateServerTimeWithApiKey(string aKey ,int nowTime)
	{
		GetApiLastUpdateServerTimes()[aKey] = nowTime;
	}

	private int GetApiIntervalWithApiKey(string aKey)
	{
		if(_apiIntervals == null || _apiUpdateTimePoint == null)
		{
			UpdateApiIntervals();
		}
		
		// Result codes: positive seconds for interval keys, -1 for time-point keys, and 0 for any
		// other key, which makes an unknown key due on every check.
		if(_apiIntervals.ContainsKey(aKey))
		{
			return _apiIntervals[aKey];
		}
		else if(_apiUpdateTimePoint.ContainsKey(aKey))
		{
			return -1;
		}
		else
		{
			return 0;
		}
	}
	
	private List<int> GetApiUpdateTimePointWithApiKey(string aKey)
	{
		if(_apiUpdateTimePoint.ContainsKey(aKey))
		{
			return _apiUpdateTimePoint[aKey];
		}
		else
		{
			return new List<int>();
		}
	}
	
	private int GetApiLastUpdateTimeWithApiKey(string aKey)
	{
		if(GetApiLastUpdateTimes().ContainsKey(aKey))
		{
			return GetApiLastUpdateTimes()[aKey];
		}
		else
		{
			return 0;
		}
	}

	private int GetApiLastUpdateServerTimeWithApiKey(string aKey)
	{
		if(GetApiLastUpdateServerTimes().ContainsKey(aKey))
		{
			return GetApiLastUpdateServerTimes()[aKey];
		}
		else
		{
			return 0;
		}
	}

	private bool DoGetIsTimeUpWithApiKey(string aKey)
	{
		// Example with interval 300: last server fetch at 1000 and now 1250 gives 250, so it is
		// not yet due; at 1300 it is due. A key never recorded has last time 0, so it is due at
		// once.
		int tTimeInterval = GetApiIntervalWithApiKey(aKey);
		int tApiLastUpdateServerTime = GetApiLastUpdateServerTimeWithApiKey(aKey);
		int tNowTime = KUtil.NowServerTimestamp();
		
		if(tTimeInterval >= 0 && tNowTime - tApiLastUpdateServerTime >= tTimeInterval)
		{
			return true;
		}
		else if(tTimeInterval < 0)
		{
			List<int> tTimePoints = GetApiUpdateTimePointWithApiKey(aKey);
			
			int tTodayTime = KUtil.TodayServerTimestamp();
			int tTimeZoneOffset = KUtil.GetServerTimezoneOffset();
			for(int i = 0 ; i < tTimePoints.Count ; i++)
			{
				int tPoint = tTimePoints[i];
				
				KDebug.Log("now point h = "+((tNowTime - tTodayTime)/3600));
				KDebug.Log("now point m = "+((tNowTime - tTodayTime)%3600/60));
				KDebug.Log("t point h = "+(tPoint/3600));
				KDebug.Log("t point m = "+(tPoint%3600/60));

				// Each point is a count of seconds added to tTodayTime and the timezone offset; a
				// point of 75600 logs as h = 21, m = 0. The key is due when today's point has
				// passed and the last fetch came before it.
				if(tTodayTime + tPoint + tTimeZoneOffset <= tNowTime && tTodayTime + tPoint + tTimeZoneOffset > tApiLastUpdateServerTime)
				{
					return true;
				}
				// Before today's point, yesterday's point is due if the last fetch came before it.
				else if(tTodayTime + tPoint + tTimeZoneOffset > tNowTime && tTodayTime + tPoint + tTimeZoneOffset - 86400 > tApiLastUpdateServerTime)
				{
					return true;
				}
			}
		}
		return false;
	}
	
	
	public void StartUpdate()
	{
		_mRunning = true;
	}

	public void PauseUpdate()
	{
		_mRunning = false;
	}

	public void Update()
	{
		if(!_mRunning)
		{
			return;
		}
		
		int tCurrentTime = KUtil.NowTimestamp();
		// _mLastCheckTime starts at 0, so the first running frame checks at once instead of
		// waiting 60 seconds.
		if(tCurrentTime - _mLastCheckTime >= CheckAPIInterval || _mLastCheckTime == 0)
		{
			_mLastCheckTime = tCurrentTime;
			CheckNeedCallApi();
		}
	}
	
	public void CheckNeedCallApi()
	{

	}
}

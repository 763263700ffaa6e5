/*
 * Prefixes Unity log messages with the time of day and drops them unless mDebug, which defaults to
 * whether this is a development build, is set.
 */
using UnityEngine;
using System;

public class KDebug {
	public static bool mDebug = Debug.isDebugBuild;
	public static void Log(object message) {
		if (mDebug)
			Debug.Log(DateTime.Now.ToString("[HH:mm:ss.ffff]") + message);
	}
	public static void LogWarning(object message) {
		if (mDebug)
			Debug.LogWarning(DateTime.Now.ToString("[HH:mm:ss.ffff]") + message);
	}
	public static void BattleDebugLog(object message) {
		if (KConfig.enableBattleDebugLog) {
			Log(message);
		}
	}
}

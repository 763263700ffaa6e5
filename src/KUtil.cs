/*
 * Assorted game helpers. The time functions keep the offset between the device clock and the last
 * server timestamp, so server time is device time plus that offset. A separate server time-zone
 * offset is applied when converting to and from DateTime. The other members map numeric codes to
 * localized text through KConfig.Txt, pick colors by rarity or rank, build label color markup,
 * format countdowns and clean user input.
 */
using UnityEngine;
using System;
using System.Text.RegularExpressions;

public class KUtil
{
	private static int _mNowServerTimestamp = 0;

	/// <summary>
	/// Server time minus device time at the last update, in seconds.
	/// </summary>
	private static int _mTimestampOffset = 0;

    /// <summary>
    /// Server time-zone shift in seconds; it is subtracted when turning server timestamps into
    /// DateTime and added in the reverse direction.
    /// </summary>
    private static int _mServerTimezoneOffset = 0;

    private static readonly Color[] colors = new Color[]{
        new Color(1, 1, 1),
        new Color(0x87/255.0f, 0xCF/255.0f, 0x3A/255.0f),
        new Color(0x3A/255.0f, 0x8B/255.0f, 0xCF/255.0f),
        new Color(0xF2/255.0f, 0xB2/255.0f, 0x2A/255.0f),
        new Color(0xD9/255.0f, 0x53/255.0f, 0xFF/255.0f),
        new Color(0xFD/255.0f, 0x47/255.0f, 0x47/255.0f)
    };

    private static readonly Color[] frameColors = new Color[]{
        new Color(1, 1, 1),
        new Color(0x8E/255.0f, 1, 0x80/255.0f),
        new Color(0x44/255.0f, 0xC1/255.0f, 1),
        new Color(0xd4/255.0f, 0xa6/255.0f, 0x43/255.0f),
        new Color(0xf3/255.0f, 0x7a/255.0f, 1),
        new Color(1, 0x60/255.0f, 0x63/255.0f)
    };

    private static readonly Color[] heroRarityFrameColors = new Color[]{
        new Color(1, 0x90 / 255.0f, 0x2b / 255.0f),
        new Color(1, 1, 1),
        new Color(1, 0xD6 / 255.0f, 0x2d / 255.0f)
    };

    public static void UpdateNowServerTimestamp (int stamp)
	{
		_mNowServerTimestamp = stamp;
		// For example, a server time of 1000 while the device reads 990 gives an offset of 10, so
		// a later device reading of 1050 yields a server time of 1060.
		_mTimestampOffset = _mNowServerTimestamp - NowTimestamp ();
	}

	public static int NowServerTimestamp ()
	{
		return NowTimestamp () + TimestampOffset ();
	}

	public static int TodayServerTimestamp(){
		// Floors to a multiple of 86400, so 90000 becomes 86400.
		return NowServerTimestamp() - NowServerTimestamp()%86400;
	}

	public static int NowTimestamp ()
	{
		// Both sides are local time, so the difference is the number of seconds since the Unix
		// epoch.
		return(int)(System.DateTime.Now - new System.DateTime (1970, 1, 1).ToLocalTime ()).TotalSeconds;
	}

	public static int TodayTimestamp ()
	{
		// Uses the same base, but counts from local midnight today.
		return(int)(System.DateTime.Today - new System.DateTime (1970, 1, 1).ToLocalTime ()).TotalSeconds;
	}

	public static int TimestampOffset ()
	{
		return _mTimestampOffset;
	}

	public static string CountDownString (int secs, bool withHour = true)
	{
		int h = 0;
		if (withHour) {
			// Hours are split off only when withHour is true, otherwise minutes can exceed 59:
			// 3725 gives "1:02:05" with hours and "62:05" without.
			h = secs / 3600;
			secs = secs - h * 3600;
		}
		int m = secs / 60;
		secs = secs - m * 60;
		
		string result = string.Empty;
		if (withHour) {
			result += h.ToString () + ":";
		}
		
		result += m.ToString ("D2") + ":" + secs.ToString ("D2");
		
		return result;
	}
	
	public static string CountDownDayString(int secs, string color = null)
	{
		string formatString;
		// With a color, each number is wrapped as color + n + "[-]" and followed by its unit text;
		// for example, 90061 seconds gives 1 day, 1 hour and 1 minute.
		if (color == null)
			formatString = "{0}{1}{2}{3}{4}{5}";
		else
			formatString = color + "{0}[-]{1}" + color + "{2}[-]{3}" + color + "{4}[-]{5}";
	
		return string.Format(formatString,
			(secs / 86400).ToString(),
			KConfig.Txt("42_dy"),
			secs % 86400 / 3600,
			KConfig.Txt("40_hr"),
			secs % 3600 / 60,
			KConfig.Txt("41_mi"));
	}
	
	public static DateTime UnixTimestampToDateTime(int timestamp)
	{
		// No time-zone offset is applied here, unlike NowServerDateTime.
		return new DateTime(1970, 1, 1).AddSeconds(timestamp);
	}

	public static int DateTimeToServerUnixTimestamp(DateTime dt)
	{
		DateTime theFirstDate = new DateTime(1970, 1, 1);

		// Adds the server zone offset, the inverse of ModifyTimeWithServerTimezoneOffset.
		return (int)(dt - theFirstDate).TotalSeconds + _mServerTimezoneOffset;
	}
	
	public static DateTime NowServerDateTime()
	{
		// The server timestamp is shifted back by the zone offset before it is converted.
		return new DateTime(1970, 1, 1).AddSeconds(ModifyTimeWithServerTimezoneOffset(NowServerTimestamp()));
	}

    public static void SetServerTimezoneOffset(int offset){
        _mServerTimezoneOffset = offset;
    }

    public static int GetServerTimezoneOffset(){
        return _mServerTimezoneOffset;
    }

    public static int ModifyTimeWithServerTimezoneOffset(int t){
        return t - _mServerTimezoneOffset;
    }

	public static string GetSpecialAttrText(int attribute){
		string txt = null;
		// Codes 0 to 4 map to text keys; any other code returns null.
		switch (attribute) {
		case 0:
			txt = KConfig.Txt ("ui_speq_1");
			break;
		case 1:
			txt = KConfig.Txt ("ui_speq_2");
			break;
		case 2:
			txt = KConfig.Txt ("ui_speq_3");
			break;
		case 3:
			txt = KConfig.Txt ("ui_speq_4");
			break;
		case 4:
			txt = KConfig.Txt ("ui_speq_5");
			break;
		}

		return txt;
	}

	public static string GetAttributeKeyText(int attribute){
		string txt = null;
		// Codes 0 to 19 map to text keys; any other code returns null.
		switch (attribute) {
		case 0:
			txt = KConfig.Txt ("12_phyAtk");
			break;
		case 1:
			txt = KConfig.Txt ("14_magAtk");
			break;
		case 2:
			txt = KConfig.Txt ("13_phyDef");
			break;
		case 3:
			txt = KConfig.Txt ("15_magDef");
			break;
		case 4:
			txt = KConfig.Txt ("11_hp");
			break;
		case 5:
			txt = KConfig.Txt ("16_hit");
			break;
		case 6:
			txt = KConfig.Txt ("17_dodge");
			break;
		case 7:
			txt = KConfig.Txt ("18_critical");
			break;
		case 8:
			txt = KConfig.Txt ("21_parry");
			break;
		case 9:
			txt = KConfig.Txt ("19_criDmg");
			break;
		case 10:
			txt = KConfig.Txt ("20_antiCri");
			break;
		case 11:
			txt = KConfig.Txt ("22_antiPar");
			break;

		case 12:
			txt = KConfig.Txt ("ui_bag_15");
			break;
		case 13:
			txt = KConfig.Txt ("ui_bag_16");
            break;
        case 14:
            txt = KConfig.Txt ("ui_bag_17");
            break;
        case 15:
            txt = KConfig.Txt ("ui_bag_18");
            break;
		case 16:
			txt = KConfig.Txt ("ui_bag_19");
            break;
        case 17:
            txt = KConfig.Txt ("ui_bag_20");
            break;
        case 18:
            txt = KConfig.Txt ("ui_bag_21");
            break;
        case 19:
            txt = KConfig.Txt ("ui_bag_22");
            break;
		}
		
		return txt;
	}

	public static Color GetSkillNameColorWithId(int sId){
		// Ids 1 to 20000 and 40001 upward share one color, while 20001 to 30000 and 30001 to 40000
		// each get their own; ids of 0 or less fall into the second branch.
		if (sId > 0 && sId < 20001) {
			return new Color(0f/255f, 255f/255f, 51f/255f);
		} else if (sId < 30001) {
			return new Color(248f/255f, 102f/255f, 187f/255f);
		} else if (sId < 40001) {
			return new Color(246f/255f, 30f/255f, 81f/255f);
		} else if (sId < 50001) {
			return new Color(0f/255f, 255f/255f, 51f/255f);
		} else {
			return new Color(0f/255f, 255f/255f, 51f/255f);
		}
	}

	public static string GetUID () {
		// The id is stored in the local config on the first call, so later calls read the saved
		// value.
		if (string.IsNullOrEmpty (KLocalConfig.Instance ().uuid)) {
            KLocalConfig.Instance().uuid = SystemInfo.deviceUniqueIdentifier;
			KLocalConfig.Instance().Save();
		}
		return KLocalConfig.Instance ().uuid;
	}

	public static Color ColorForRarity(int rarity)
	{
		// Values past the end clamp to the last color, so 9 returns colors[5].
		return colors[Math.Min(rarity, colors.Length - 1)];
	}

	public static Color ColorForFrame(int rank)
	{
		return frameColors[Math.Min(rank, frameColors.Length - 1)];
	}

	public static Color ColorForHeroRarityFrame(int rarity)
	{
		// Offset by 3: rarity 3 maps to index 0 and 5 maps to index 2, and higher values clamp to
		// 2.
		return heroRarityFrameColors[Math.Min(rarity - 3, heroRarityFrameColors.Length - 1)];
	}

    public static string ColorToString(Color color, string str){
        // Builds "[rrggbb]text[-]" markup; each channel is scaled to 0 to 255 and truncated, so
        // 0.5 gives 127, written as "7f".
        return "[" + ((int)(255.0f * color.r)).ToString("x2") + ((int)(255.0f * color.g)).ToString("x2") + 
            ((int)(255.0f * color.b)).ToString("x2") + "]" + str + "[-]";
    }

    public static string ReplaceUserName (string txt) {
        return txt.Replace ("<username>", KPlayer.Instance().name);
    }

    public static int InputLength(string str){
        return str.Length;
    }

    public static string MyEscapeURL (string url)
    {
        return WWW.EscapeURL (url).Replace ("+", "%20");
    }

	public static void HilightLabel(UILabel label)
	{
		label.color = new Color(255f/255f, 228f/255f, 116f/255f);
	}

    public static void OnInputChange(UIInput input)
    {
        var v = input.value;
        // Strips Unicode category C characters: control, format, private-use, unassigned and
        // surrogate.
        var v2 = Regex.Replace(v, @"\p{C}", string.Empty);
        // Writes back only when something was removed, so unchanged input is left alone.
        if(v.Length > v2.Length)
            input.value = v2;
    }
}

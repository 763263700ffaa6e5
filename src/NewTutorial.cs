/*
 * Data types for news, banners and operational events. KNews copies its fields and links to the
 * KOpEvent in KConfig.opEvents that has a matching id. KBanner is shown between its start and end
 * server timestamps. KOpEvent is built either from config JSON, as a fixed date range or a weekly
 * weekday range with times of day, or from a quest API record. IsAvailableNow works out from
 * server time whether the event is running now and which window applies.
 */
using UnityEngine;
using LitJson;

public class KNews
{
    public int id;
    public string title;
    public string content;
    public KOpEvent opEvent;
    private int startTime;
    private int endTime;
    public System.DateTime recordTime;
    public string banner;
    public KNews(int id, string title, string content, int eventId, int startTimestamp, int endTimestamp, string timeStr, string banner)
    {
        this.id = id;
        this.title = title;
        this.content = content;
        if (KConfig.opEvents != null)
        {
            // The first match wins; when nothing matches, opEvent stays null.
            foreach (KOpEvent e in KConfig.opEvents)
            {
                if (e.id == eventId)
                {
                    this.opEvent = e;
                    break;
                }
            }
        }
        this.startTime = startTimestamp;
        this.endTime = endTimestamp;
        // DateTime.Parse throws FormatException if timeStr cannot be parsed.
        this.recordTime = System.DateTime.Parse(timeStr);
        this.banner = banner;
    }
}

public class KBanner
{
    public string name;
    public int link;
    public int startTime;
    public int endTime;


    public KBanner(string name, int link, int serverStartTime, int serverEndTime)
    {
        this.name = name;
        this.link = link;
        this.startTime = serverStartTime;
        this.endTime = serverEndTime;
    }
    public bool shouldShow()
    {
        int now = KUtil.NowServerTimestamp();
        // Both ends are inclusive.
        if (now >= this.startTime && now <= this.endTime)
        {
            return true;
        }
        return false;
    }
}

public class KOpEvent
{
    public int id;
    public int dateType; // 0 开始结束时间, 1 开始星期几 结束星期几
    public System.DateTime startDT;
    public System.DateTime endDT;
    public int startWeekday;
    public int endWeekday;
    public int[] chapters;
    public string type;
    public JsonData eventParams;

    public KOpEvent(JsonData json)
    {
        this.id = KPersist.AsInt(json["id"]);
        this.type = json["type"].ToString();
        // An integer startDate marks a weekly event. Weekdays follow DayOfWeek numbering, where 0
        // is Sunday and 6 is Saturday.
        if (json["startDate"].IsInt)
        {
            this.dateType = 1;
            this.startWeekday = KPersist.AsInt(json["startDate"]);
            // Values above 6 become 0 (Sunday); negative values are kept as they are.
            if (this.startWeekday > 6) this.startWeekday = 0;
            endWeekday = KPersist.AsInt(json["endDate"]);
            if (this.endWeekday > 6) this.endWeekday = 0;
            // Only the time of day is used later. A failed parse leaves DateTime.MinValue, which
            // reads as midnight.
            System.DateTime.TryParse("1970-01-01 " + json["startTime"].ToString(), out this.startDT);
            System.DateTime.TryParse("1970-01-01 " + json["endTime"].ToString(), out this.endDT);
        }
        else
        {
            this.dateType = 0;
            System.DateTime.TryParse(json["startDate"].ToString() + " " + json["startTime"].ToString(), out this.startDT);
            System.DateTime.TryParse(json["endDate"].ToString() + " " + json["endTime"].ToString(), out this.endDT);
        }

        if (KPersist.ContainsKey(json, "chapterIds"))
        {
            // For example "3,5" gives [3, 5]. An entry that is not a number becomes 0, and an
            // empty string gives the single chapter [0].
            string[] idsStr = json["chapterIds"].ToString().Split(',');
            if (idsStr.Length > 0)
            {
                this.chapters = new int[idsStr.Length];
                for (int i = 0; i < idsStr.Length; i++)
                {
                    int.TryParse(idsStr[i], out this.chapters[i]);
                }
            }
        }
        if (KPersist.ContainsKey(json, "params") && json["params"] != null)
        {
            this.eventParams = json["params"];
        }
    }
    public KOpEvent()
    {
    }
    public void InitAsQuestWithApi(JsonData json)
    {
        this.id = KPersist.AsInt(json["id"]);
        this.type = "quest";
        this.dateType = 0;
        // 限时关卡的时间设置要根据服务器给出的时间进行硬设置，避免JS做转换
        this.startDT = KUtil.UnixTimestampToDateTime(KUtil.ModifyTimeWithServerTimezoneOffset(KPersist.AsInt(json["startTime"])));
        this.endDT = KUtil.UnixTimestampToDateTime(KUtil.ModifyTimeWithServerTimezoneOffset(KPersist.AsInt(json["endTime"])));
        this.chapters = new int[]{
            KPersist.AsInt(json["chapterId"])
        };
    }

    /// <summary>
    /// A weekly event builds this week's window from its weekdays and stored times; a fixed-range
    /// event uses startDT and endDT. The method returns true when now lies inside the window, ends
    /// included. When it returns false, the out values hold the window that was checked, or next
    /// week's window if a weekly one has already ended.
    /// </summary>
    public bool IsAvailableNow(out System.DateTime currentStartDT, out System.DateTime currentEndDT)
    {
        if (this.type != null && this.type == "saga")
            KDebug.Log("Activity " + this.id + " " + this.startDT.ToString() + this.endDT.ToString());
        System.DateTime now = KUtil.NowServerDateTime();
        int weekday = (int)now.DayOfWeek;
        System.DateTime day, sDay, eDay;
        if (this.dateType == 1)
        {
            // startWeekday to endWeekday
            if (this.startWeekday <= this.endWeekday)
            {
                // Example: now is Wednesday (3), start is 1 and end is 5. sDay is now minus 2 days
                // and eDay is now plus 2 days, each at the stored times of day.
                day = now.AddDays(this.startWeekday - weekday);
                sDay = new System.DateTime(day.Year, day.Month, day.Day, startDT.Hour, startDT.Minute, startDT.Second);
                day = now.AddDays(this.endWeekday - weekday);
                eDay = new System.DateTime(day.Year, day.Month, day.Day, endDT.Hour, endDT.Minute, endDT.Second);
            }
            else // startWeekday > endWeekday
            {
                // check forward
                day = now.AddDays(this.startWeekday - weekday - 7);
                // A wrapping range such as Friday (5) to Monday (1) is tried as last week's start
                // up to this week's end. On Sunday (0) the start is now − 2 days and the end is
                // now + 1 day, so it matches.
                sDay = new System.DateTime(day.Year, day.Month, day.Day, startDT.Hour, startDT.Minute, startDT.Second);
                day = now.AddDays(this.endWeekday - weekday);
                eDay = new System.DateTime(day.Year, day.Month, day.Day, endDT.Hour, endDT.Minute, endDT.Second);
                if (now.CompareTo(sDay) >= 0 && now.CompareTo(eDay) <= 0)
                {
                    currentStartDT = sDay;
                    currentEndDT = eDay;
                    return true;
                }
                // check backward
                day = now.AddDays(this.startWeekday - weekday);
                // Second candidate: this week's start up to next week's end. On Saturday (6), the
                // start is now − 1 day and the end is now + 1 − 6 + 7 = now + 2 days (Monday).
                sDay = new System.DateTime(day.Year, day.Month, day.Day, startDT.Hour, startDT.Minute, startDT.Second);
                day = now.AddDays(this.endWeekday - weekday + 7);
                eDay = new System.DateTime(day.Year, day.Month, day.Day, endDT.Hour, endDT.Minute, endDT.Second);
            }
        }
        else
        {
            sDay = this.startDT;
            eDay = this.endDT;
        }
        currentStartDT = sDay;
        currentEndDT = eDay;
        if (now.CompareTo(sDay) >= 0 && now.CompareTo(eDay) <= 0)
        {
            return true;
        }
        // special case
        if (this.dateType == 1 && now.CompareTo(eDay) > 0)
        {
            // The window has passed, so the out values move one week on; a wrapping window's end
            // gets another week so it still follows its start. Example: start 1, end 5, now
            // Saturday (6) gives a start at now + 2 days and an end at now + 6 days. The result
            // stays false.
            day = now.AddDays(this.startWeekday - weekday + 7);
            sDay = new System.DateTime(day.Year, day.Month, day.Day, startDT.Hour, startDT.Minute, startDT.Second);
            currentStartDT = sDay;
            if (this.startWeekday <= this.endWeekday)
            {
                day = now.AddDays(this.endWeekday - weekday + 7);
            }
            else
            {
                day = now.AddDays(this.endWeekday - weekday + 7 + 7);
            }
            eDay = new System.DateTime(day.Year, day.Month, day.Day, endDT.Hour, endDT.Minute, endDT.Second);
            currentEndDT = eDay;
        }
        return false;
    }


}

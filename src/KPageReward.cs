/*
 * Runs a reward page with three tabs: daily tasks with four point boxes, achievements, and a
 * monthly sign-in calendar. InitWithType builds the tab list and calls SwitchType. SwitchType
 * loads the local JSON tables on first use and starts a coroutine that fetches server state; on a
 * 200 response it shows the matching container and rebuilds that grid. Claim clicks post to the
 * server, then update the shared dictionaries, the box arrays and the KPlayer counters, which
 * UpdateTabCount reads for the tab badges. UpdateBoxes relies on boxPoints, which only the daily
 * branch of SwitchType fills.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using LitJson;

public class KPageReward : KUIPage
{
    public enum RewardType
    {
        RewardDaily,
        RewardAchievement,
        RewardSign,
        RewardOther
    }

    /// <summary>
    /// Set true by InitWithType and false again by Init.
    /// </summary>
    public static bool isOpening = false;

    public UIScrollView dailyScroll;
    public UIGrid dailyGrid;
    public UIScrollView achieveScroll;
    public UIGrid achieveGrid;
    public UIGrid signGrid;
    public GameObject dailyContainer;
    public GameObject pfRewardItem;
    public GameObject achieveContainer;
    public GameObject signContainer;
    public JsonData dailyData;
    public JsonData achieveData;
    public UILabel dailyCountLabel;
    public UILabel achCountLabel;
    public UILabel signCountLabel;
    public UILabel otherCountLabel;

    //sign
    public UILabel signDaysLabel;
    public UILabel signTitle;
    public UILabel titleLabel;
    public GameObject pfSignItem;
    public UILabel dailyTabLabel;
    public UILabel achTabLabel;
    public UILabel signTabLabel;
    public UIProgressBar dailyProgress;
    public UILabel currentPointLabel;
    public GameObject effect1;
    public GameObject effect2;
    public GameObject effect3;
    public GameObject effect4;
    public UILabel boxLabel1;
    public UILabel boxLabel2;
    public UILabel boxLabel3;
    public UILabel boxLabel4;
    public GameObject pfRewardPreview;
    public RewardType currentType;
    public JsonData boxData;

    GameObject[] containers;
    /// <summary>
    /// Stays false until Init runs. While false, the first successful tab request calls Open, so
    /// the page opens only once it has data to show.
    /// </summary>
    bool popEnd = false;
    int lastVipLv; //记录最近一次领取奖励时的vip等级

    public override void Init()
    {
        popEnd = true;
        isOpening = false;
        base.Init();
    }

    public void InitWithType(RewardType type)
    {
        isOpening = true;
        // Places the page 2000 units up before any data arrives.
        transform.localPosition = new Vector3(0, 2000, 0);
        // The order daily, achievement, sign matches the tabs array built below.
        containers = new GameObject[]{dailyContainer, achieveContainer, signContainer};

        tabs = new UISprite[]
        {
            dailyTabLabel.transform.parent.GetComponent<UISprite>(),
            achTabLabel.transform.parent.GetComponent<UISprite>(),
            signTabLabel.transform.parent.GetComponent<UISprite>()
        };

        // Badges are drawn from the KPlayer counters already held, before any request returns.
        UpdateTabCount();

        SwitchType(type);

        KLocalConfig.Instance().CheckEnterRecordAndSend(41701);
    }

    void OnEnable()
    {
        // The first enable comes before Init, so nothing loads here; InitWithType does that load.
        // Later enables while the daily tab is current fetch it again.
        if (popEnd && currentType == RewardType.RewardDaily)
        {
            SwitchType(RewardType.RewardDaily);
        }
    }

    UISprite[] tabs;

    /// <summary>
    /// Restyles the tabs and starts the load for the chosen type. RewardOther returns at once, so
    /// the current tab, title and containers stay as they were.
    /// </summary>
    void SwitchType(RewardType type)
    {
        if (type == RewardType.RewardOther)
        {
            return;
        }
        currentType = type;
        dailyTabLabel.color = achTabLabel.color = signTabLabel.color = new Color(1.0f, 1.0f, 1.0f);
        var selectedColor = new Color(1.0f, 228.0f / 255.0f, 116.0f / 255.0f);

        // First resets every tab to the unselected sprite, size and child offsets; the switch
        // below then styles only the chosen one.
        foreach (var tab in tabs)
        {
            tab.GetComponent<UIButton>().normalSprite = "UI_Button_08";
            tab.width = 130;
            tab.height = 68;
            tab.transform.GetChild(0).localPosition = new Vector3(55, 26, 0);
            tab.transform.GetChild(1).localPosition = Vector3.zero;
        }

        UILabel current = null;
        switch (type)
        {
            case RewardType.RewardDaily:
                if (dailyData == null)
                {
                    dailyData = KResManager.LoadJsonData("dailyReward.json");
                }
                // boxData and boxPoints are filled together and only once. UpdateBoxes and the box
                // click handlers depend on both, so the daily tab must have been shown before any
                // box code runs.
                if (boxData == null)
                {
                    boxData = KResManager.LoadJsonData("dailyBoxReward.json");
                    // Holds the point thresholds of boxes 1 to 4 from the "condition" field. For
                    // example, conditions 20, 40, 60 and 100 give labels that start with 20, 40,
                    // 60 and 100.
                    boxPoints = new int[]{
                        KPersist.AsInt(boxData["1"]["condition"]),
                        KPersist.AsInt(boxData["2"]["condition"]),
                        KPersist.AsInt(boxData["3"]["condition"]),
                        KPersist.AsInt(boxData["4"]["condition"])
                    };

                    boxLabel1.text = boxPoints[0] + KConfig.Txt("ui_reward_1");
                    boxLabel2.text = boxPoints[1] + KConfig.Txt("ui_reward_1");
                    boxLabel3.text = boxPoints[2] + KConfig.Txt("ui_reward_1");
                    boxLabel4.text = boxPoints[3] + KConfig.Txt("ui_reward_1");
                }

                StartLoadDailyRewards();
                titleLabel.text = KConfig.Txt("ui_reward_2");
                current = dailyTabLabel;
                break;
            case RewardType.RewardAchievement:
                if (achieveData == null)
                {
                    achieveData = KResManager.LoadJsonData("achReward.json");
                }
                StartLoadAchievement();
                titleLabel.text = KConfig.Txt("ui_reward_3");
                current = achTabLabel;
                break;
            case RewardType.RewardSign:
                // The sign title shows the current local month number before the localized suffix.
                signTitle.text = System.DateTime.Now.Month + KConfig.Txt("ui_reward_5");
                StartLoadSignRewards();

                titleLabel.text = KConfig.Txt("ui_reward_4");
                current = signTabLabel;
                break;
        }

        // current is null only for RewardOther, which has already returned, so one of the three
        // labels is always set here.
        var currentTab = current.transform.parent.GetComponent<UISprite>();
        currentTab.gameObject.GetComponent<UIButton>().normalSprite = "UI_Button_09";
        currentTab.width = 164;
        currentTab.height = 72;
        current.color = selectedColor;
        current.gameObject.transform.localPosition = new Vector3(11, 1, 0);
        currentTab.transform.GetChild(0).localPosition = new Vector3(79, 30, 0);
    }

    int[] boxPoints;

    void StartLoadSignRewards()
    {
        StartCoroutine(RequestSignRewards());
    }

    void StartLoadDailyRewards()
    {
        StartCoroutine(RequestDailyRewards());
    }

    void StartLoadAchievement()
    {
        StartCoroutine(RequestAchievements());
    }

    /// <summary>
    /// Both are keyed by daily reward id. An id is never kept in both, because
    /// UpdateDailyCanReceive drops claimable ids from dailyReceived.
    /// </summary>
    Dictionary<int, bool> dailyCanReceive;
    Dictionary<int, bool> dailyReceived;
    /// <summary>
    /// Maps an achievement id to the highest level already claimed.
    /// </summary>
    Dictionary<int, int> achReceived;
    Dictionary<int, bool> achCanReceive;
    /// <summary>
    /// Progress values keyed either "id" or "id_level"; AddAchItem looks up the level-specific key
    /// first.
    /// </summary>
    Dictionary<string, int> achSt;
    private JsonData dailySt;
    /// <summary>
    /// Daily points used for the progress bar and the box thresholds.
    /// </summary>
    int receivedDailyCount = 0;

    /// <summary>
    /// Replaces dailyReceived only when the server sends an array, but always rebuilds
    /// dailyCanReceive. Any id that arrives in both lists counts only as claimable. hasDailyReward
    /// becomes the length of the canReceive array, or 0 when it is not an array. The grid is then
    /// rebuilt from the new state.
    /// </summary>
    void UpdateDailyCanReceive(JsonData received, JsonData canReceive)
    {
        if (dailyReceived == null)
        {
            dailyReceived = new Dictionary<int, bool>();
        }
        if (dailyCanReceive == null)
        {
            dailyCanReceive = new Dictionary<int, bool>();
        }
        if (received.IsArray)
        {
            dailyReceived.Clear();

            int c = received.Count;
            for (int i = 0; i < c; i++)
            {
                dailyReceived[KPersist.AsInt(received[i])] = true;
            }
        }

        dailyCanReceive.Clear();
        if (canReceive.IsArray)
        {
            int c = canReceive.Count;
            for (int i = 0; i < c; i++)
            {
                var id = KPersist.AsInt(canReceive[i]);
                dailyCanReceive[id] = true;
                if (dailyReceived.ContainsKey(id))
                {
                    dailyReceived.Remove(id);
                }
            }
            KPlayer.Instance().hasDailyReward = canReceive.Count;
        }
        else
        {
            KPlayer.Instance().hasDailyReward = 0;
        }
        UpdateDailyGrid();
    }

    /// <summary>
    /// Merges claimed levels into achReceived and keeps the higher level per id, so the map is
    /// never cleared. A null received skips the merge and the finish-count recount. That recount
    /// sums the levels: {3:2, 5:1} gives 3. The claimable set and the progress map are replaced on
    /// every call.
    /// </summary>
    void UpdateAchievementCanReceive(JsonData received, JsonData canReceive, JsonData acheiveSt)
    {
        if (achReceived == null)
        {
            achReceived = new Dictionary<int, int>();
        }
        if (achCanReceive == null)
        {
            achCanReceive = new Dictionary<int, bool>();
        }
        if (achSt == null)
        {
            achSt = new Dictionary<string, int>();
        }
        if (received != null && received.IsObject)
        {
            foreach (DictionaryEntry recState in (IOrderedDictionary)received)
            {
                int id = int.Parse(recState.Key.ToString());
                int maxlv = KPersist.AsInt((JsonData)recState.Value);
                if (achReceived.ContainsKey(id))
                {
                    achReceived[id] = Math.Max(maxlv, achReceived[id]);
                }
                else
                {
                    achReceived[id] = maxlv;
                }
            }
            // The finish count is recomputed only when received data came in; ReceiveAchReward
            // adjusts it by hand instead.
            KPlayer.Instance().achievementFinishCount = 0;
            foreach(var kv in achReceived){
                KPlayer.Instance().achievementFinishCount += kv.Value;
            }
        }
        achCanReceive.Clear();
        if (canReceive.IsArray)
        {
            int c = canReceive.Count;
            for (int i = 0; i < c; i++)
            {
                achCanReceive[KPersist.AsInt(canReceive[i])] = true;
            }
            KPlayer.Instance().hasAchievementReward = canReceive.Count;
        }
        else
        {
            KPlayer.Instance().hasAchievementReward = 0;
        }
        achSt.Clear();
        if (acheiveSt.IsObject)
        {
            foreach (DictionaryEntry kv in (IOrderedDictionary)acheiveSt)
            {
                achSt[kv.Key.ToString()] = KPersist.AsInt((JsonData)kv.Value);
            }
        }
        UpdateTabCount();
        UpdateAcheiveGrid();
    }

    /// <summary>
    /// Indexed by box id, so slots 1 to 4 are used and slot 0 is not read by the box logic. Both
    /// arrays are replaced only when UpdateBoxes gets data.
    /// </summary>
    bool[] canReceive;
    bool[] received;

    /// <summary>
    /// With data, reloads the point count and the per-box received and claimable flags. Box ids
    /// from the server must be within 0 to 4 to fit the arrays. Without data, it reuses the last
    /// arrays and receivedDailyCount, so a call with data must come first.
    /// </summary>
    void UpdateBoxes(JsonData data = null)
    {
        if (data != null)
        {
            receivedDailyCount = KPersist.AsInt(data["receivedDailyRewardCount"]);
            JsonData r = data["received"];
            JsonData c = data["canReceive"];

            received = new bool[5];
            if (r != null && r.IsArray && r.Count > 0)
            {
                int count = r.Count;
                for (int i = 0; i < count; i++)
                {
                    received[int.Parse(r[i].ToString())] = true;
                }
            }
            canReceive = new bool[5];
            if (c != null && c.IsArray && c.Count > 0)
            {
                int count = c.Count;
                for (int i = 0; i < count; i++)
                {
                    canReceive[int.Parse(c[i].ToString())] = true;
                }
            }
        }
        int maxPoint = boxPoints[3];
        // Fills the bar against the last box threshold. For example, 30 points with boxPoints[3]
        // at 100 gives 0.3.
        dailyProgress.value = (float)receivedDailyCount / (float)maxPoint;

        int boxable = 0;
        bool[] stateCanReceive = new bool[4];
        for (int i = 0; i < 4; i++)
        {
            // Reads as (enough points and not yet received) or flagged claimable by the server.
            // With 45 points, boxPoints[1] at 40 and received[2] false, box 2 lights up.
            stateCanReceive[i] = receivedDailyCount >= boxPoints[i] && !received[i + 1] || canReceive[i + 1];
            if (stateCanReceive[i])
            {
                boxable++;
            }
        }

        // This count is added to hasDailyReward to form the daily tab badge.
        KPlayer.Instance().hasActivityReward = boxable;

        effect1.SetActive(stateCanReceive[0]);
        effect2.SetActive(stateCanReceive[1]);
        effect3.SetActive(stateCanReceive[2]);
        effect4.SetActive(stateCanReceive[3]);

        // A received box gets a disabled button, its first child shown, and a gray label.
        boxLabel1.GetComponentInParent<UIButton>().isEnabled = !received[1];
        boxLabel1.transform.GetChild(0).gameObject.SetActive(received[1]);
        boxLabel1.color = received[1] ? Color.gray : Color.white;

        boxLabel2.GetComponentInParent<UIButton>().isEnabled = !received[2];
        boxLabel2.transform.GetChild(0).gameObject.SetActive(received[2]);
        boxLabel2.color = received[2] ? Color.gray : Color.white;

        boxLabel3.GetComponentInParent<UIButton>().isEnabled = !received[3];
        boxLabel3.transform.GetChild(0).gameObject.SetActive(received[3]);
        boxLabel3.color = received[3] ? Color.gray : Color.white;

        boxLabel4.GetComponentInParent<UIButton>().isEnabled = !received[4];
        boxLabel4.transform.GetChild(0).gameObject.SetActive(received[4]);
        boxLabel4.color = received[4] ? Color.gray : Color.white;

        currentPointLabel.text = receivedDailyCount + "";
    }

    private IEnumerator RequestAchievements()
    {
        // Resets the scroll before the request. A failed response returns silently and leaves the
        // containers as they were.
        achieveScroll.ResetPosition();

        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.rewardHandler.achIndex", null);

        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            yield break;
        }

        dailyContainer.SetActive(false);
        signContainer.SetActive(false);
        achieveContainer.SetActive(true);

        if (!popEnd)
        {
            Open();
        }
        // Keys read: receivedReward is an id-to-level object, newReward an id array and achSt a
        // progress object.
        UpdateAchievementCanReceive(res.data["receivedReward"], res.data["newReward"], res.data["achSt"]);
    }

    private IEnumerator RequestDailyRewards()
    {
        dailyScroll.ResetPosition();

        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.rewardHandler.dailyRewardIndex", null);
        KResponse<JsonData> res = api.LastResponse();

        if (res.code != 200)
        {
            yield break;
        }

        if (!popEnd)
        {
            Open();
        }

        achieveContainer.SetActive(false);
        signContainer.SetActive(false);
        dailyContainer.SetActive(true);

        // dailySt and lastVipLv must be set before UpdateDailyCanReceive, because it rebuilds the
        // grid and AddDailyItem reads both.
        dailySt = res.data["dailyRewardData"]["dailySt"];
        // Runs before UpdateDailyCanReceive so hasActivityReward is current when
        // CheckRewardCountChange compares totals.
        UpdateBoxes(res.data["dailyBoxRewardData"]);

        lastVipLv = KPersist.AsInt(res.data["dailyRewardData"]["receivedVipLv"]);

        UpdateDailyCanReceive(res.data["dailyRewardData"]["received"], res.data["dailyRewardData"]["canReceive"]);
        // Runs before UpdateTabCount touches the badge, so the label still holds the old count to
        // compare against.
        CheckRewardCountChange();
    }

    private IEnumerator RequestSignRewards()
    {
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.rewardHandler.signIndex", null);
        KResponse<JsonData> res = api.LastResponse();

        if (res.code != 200)
        {
            yield break;
        }

        if (!popEnd)
        {
            Open();
        }

        achieveContainer.SetActive(false);
        dailyContainer.SetActive(false);
        signContainer.SetActive(true);

        // A value of 1 here is the only one that lets OnSignClick send a sign request.
        KPlayer.Instance().signTodayLeftCount = KPersist.AsInt(res.data["todaySignLv"]);
        // The sign table is reloaded only when the server names a different bonus file from the
        // one cached on KPlayer.
        if (KPlayer.Instance().signFileName != res.data["bonusFile"].ToString())
        {
            KPlayer.Instance().signFileName = res.data["bonusFile"].ToString();
            KConfig.signData = KResManager.LoadJsonData(KPlayer.Instance().signFileName + ".json");
        }
        KPlayer.Instance().totalSignCount = 0;
        if (res.data["signDays"].IsArray)
        {
            // The total is the number of entries in signDays, and stays 0 if that field is not an
            // array.
            KPlayer.Instance().totalSignCount = res.data["signDays"].Count;
        }
        signDaysLabel.text = KConfig.Txt("ui_reward_11") + "[edc06d]" + KPlayer.Instance().totalSignCount + "[-]";
        UpdateSignGrid();
    }

    /// <summary>
    /// The badge label still holds the earlier total; an empty label counts as 0. If the new server
    /// total is lower, a popup is shown before the badge is redrawn. Label "3" with new totals 1
    /// and 1 gives 3 &gt; 2, so the popup appears.
    /// </summary>
    void CheckRewardCountChange()
    {
        int count = dailyCountLabel.text == string.Empty ? 0 : int.Parse(dailyCountLabel.text);
        if (count > KPlayer.Instance().hasDailyReward + KPlayer.Instance().hasActivityReward)
        {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_reward_6"), false);
        }
        UpdateTabCount();
    }

    void UpdateSignGrid()
    {
        // Slots are indexed by each entry's "day" field. lastDay counts the entries, so day
        // numbers are expected to run from 1 to n without gaps and stay below 40.
        var signDataArray = new JsonData[40];
        int lastDay = 0;
        foreach (DictionaryEntry kv in (IOrderedDictionary)KConfig.signData)
        {
            var d = (JsonData)kv.Value;
            signDataArray[KPersist.AsInt(d["day"])] = d;
            lastDay++;
        }

        int i = 1;
        int idx = 0;
        while (i <= lastDay)
        {
            KUISignRewardItem info = null;
            if (idx < signGrid.transform.childCount)
            {
                info = signGrid.transform.GetChild(idx).GetComponent<KUISignRewardItem>();
            }
            else
            {
                // New sign items have their rect's BoxCollider destroyed; reused items are left as
                // they are.
                info = NGUITools.AddChild(signGrid.gameObject, pfSignItem).GetComponent<KUISignRewardItem>();
                Destroy(info.itemRect.gameObject.GetComponent<BoxCollider>());
            }
            info.InitWithData(signDataArray[i], OnSignClick, KPlayer.Instance().totalSignCount, i);
            i++;
            idx++;
        }

        while (lastDay != signGrid.transform.childCount)
        {
            var go = signGrid.transform.GetChild(signGrid.transform.childCount - 1);
            // Unity defers Destroy to the end of the frame. Detaching first lowers childCount at
            // once, which lets this loop end.
            go.parent = null;
            Destroy(go.gameObject);
        }

        signGrid.Reposition();
    }

    /// <summary>
    /// Fills achievement rows from startIndex, reusing grid children before adding new ones. It
    /// takes only entries whose claimable state equals receive, and returns the next free index.
    /// Progress uses the level-specific key when present: id 7 with level 2 claimed gives next
    /// level 3 and key "7_3", else falls back to "7", else 0.
    /// </summary>
    private int AddAchItem(bool receive, int startIndex)
    {
        int idx = startIndex;
        foreach (DictionaryEntry at in (IOrderedDictionary)achieveData)
        {
            int id = int.Parse(at.Key.ToString());
            bool canReceive = achCanReceive.ContainsKey(id);
            if (receive != canReceive)
            {
                continue;
            }

            var data = (JsonData)at.Value;
            KUIRewardItem item = null;
            if (idx < achieveGrid.transform.childCount)
            {
                item = achieveGrid.transform.GetChild(idx).GetComponent<KUIRewardItem>();
            }
            else
            {
                item = NGUITools.AddChild(achieveGrid.gameObject, pfRewardItem).GetComponent<KUIRewardItem>();
                // Only new rows get the click handler and the scroll binding; reused rows keep
                // theirs from when they were made.
                item.onRewardClick = OnRewardClick;
                item.gameObject.GetComponent<UIDragScrollView>().scrollView = achieveScroll;
            }
            idx++;
            int maxRecLv = achReceived.ContainsKey(id) ? achReceived[id] + 1 : 1;
            int current = 0;
            string key = String.Format("{0}_{1}", id, maxRecLv);
            if (achSt.ContainsKey(key))
            {
                current = achSt[key];
            }
            else if (achSt.ContainsKey(id.ToString()))
            {
                current = achSt[id.ToString()];
            }
            item.UpdateWithAcheiveData(data, canReceive, maxRecLv, id, current);
        }
        return idx;
    }

    private void UpdateAcheiveGrid()
    {
        // The inner call lays out claimable achievements first; the outer call continues at its
        // returned index with the rest.
        int idx = AddAchItem(false, AddAchItem(true, 0));
        achieveGrid.Reposition();
        achieveScroll.ResetPosition();
    }

    /// <summary>
    /// Reads the part of "require" after the first '-' as hours:minutes:seconds. It returns true
    /// only when the offset local time is strictly later that day. With "-14:30:00", 14:31 gives
    /// true and 14:30:00 gives false. Without a '-' it returns false.
    /// </summary>
    bool CheckOverTime(JsonData data)
    {
        if (KPersist.ContainsKey(data, "require"))
        {
            var require = (data["require"].ToString());
            int i = require.IndexOf('-');
            if (i != -1)
            {
                var strt = require.Substring(i + 1);
                var st = strt.Split(':');
                var timeNow = new int[] { int.Parse(st[0]), int.Parse(st[1]), int.Parse(st[2]) };
                // Shifts local time by KUtil.TimestampOffset seconds before comparing.
                var now = System.DateTime.Now.AddSeconds(KUtil.TimestampOffset());
                if (now.Hour > timeNow[0])
                {
                    return true;
                }
                else if (now.Hour == timeNow[0])
                {
                    if (now.Minute > timeNow[1])
                    {
                        return true;
                    }
                    else if (now.Minute == timeNow[1])
                    {
                        if (now.Second > timeNow[2])
                        {
                            return true;
                        }
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Hides entries whose require is "vipLv" while the player's vip level is 0 or lower.
    /// </summary>
    bool CheckVipShow(JsonData data)
    {
        if (data["require"].ToString() == "vipLv" && KPlayer.Instance().vipLv <= 0)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Walks the daily table and skips ids already received. With canReceive true it takes
    /// claimable ids. With false it takes ids that are not claimable, unlocked by player level, not
    /// past their time and passing the vip check. Rows reuse grid children from startIdx, and the
    /// next free index is returned.
    /// </summary>
    private int AddDailyItem(bool canReceive, int startIdx)
    {
        int idx = startIdx;
        foreach (DictionaryEntry at in (IOrderedDictionary)dailyData)
        {
            var data = (JsonData)at.Value;
            var id = KPersist.AsInt(data["id"]);

            if (dailyReceived.ContainsKey(id))
            {
                //此页面暂时不更新‘已领取分栏’
                continue;
            }
            if ((canReceive && dailyCanReceive.ContainsKey(id)) ||
                (!canReceive && KPersist.AsInt(data["requireLv"]) <= KPlayer.Instance().level &&
                    !dailyCanReceive.ContainsKey(id) && !CheckOverTime(data) && CheckVipShow(data)))
            {
                KUIRewardItem item = null;
                if (idx < dailyGrid.transform.childCount)
                {
                    item = dailyGrid.transform.GetChild(idx).GetComponent<KUIRewardItem>();
                }
                else
                {
                    item = NGUITools.AddChild(dailyGrid.gameObject, pfRewardItem).GetComponent<KUIRewardItem>();
                    item.onRewardClick = OnRewardClick;
                    item.gameObject.GetComponent<UIDragScrollView>().scrollView = dailyScroll;
                }
                idx++;

                // Progress comes from dailySt keyed by the id string, or 0 when there is no entry.
                item.UpdateWithDailyData(data, canReceive, lastVipLv, KPersist.ContainsKey(dailySt, data["id"].ToString()) ? KPersist.AsInt(dailySt[data["id"].ToString()]) : 0);
            }
        }
        return idx;
    }

    void UpdateDailyGrid()
    {
        // Claimable rows come first, then unlocked but unfinished ones; children past the returned
        // index are removed below.
        var idx = AddDailyItem(false, AddDailyItem(true, 0));
        // Removes leftover rows from an earlier, longer list; detaching before Destroy lets
        // childCount fall inside the loop.
        while (dailyGrid.transform.childCount > idx)
        {
            var go = dailyGrid.transform.GetChild(dailyGrid.transform.childCount - 1);
            go.parent = null;
            Destroy(go.gameObject);
        }
        dailyGrid.Reposition();
        dailyScroll.ResetPosition();
    }

    void UpdateTabCount()
    {
        // The daily badge adds daily tasks and claimable boxes. An empty label means zero, which
        // CheckRewardCountChange and the claim handlers depend on.
        if (KPlayer.Instance().hasDailyReward + KPlayer.Instance().hasActivityReward > 0)
        {
            dailyCountLabel.gameObject.SetActive(true);
            dailyCountLabel.text = (KPlayer.Instance().hasDailyReward + KPlayer.Instance().hasActivityReward).ToString();
        }
        else
        {
            dailyCountLabel.text = string.Empty;
            dailyCountLabel.gameObject.SetActive(false);
        }

        if (KPlayer.Instance().hasAchievementReward > 0)
        {
            achCountLabel.gameObject.SetActive(true);
            achCountLabel.text = KPlayer.Instance().hasAchievementReward.ToString();
        }
        else
        {
            achCountLabel.gameObject.SetActive(false);
        }

        if (KPlayer.Instance().signTodayLeftCount > 0)
        {
            signCountLabel.text = KPlayer.Instance().signTodayLeftCount.ToString();
            signCountLabel.gameObject.SetActive(true);
        }
        else
        {
            signCountLabel.gameObject.SetActive(false);
        }
    }

    void RefreshReward()
    {
        // Runs the full load of the current tab again.
        SwitchType(currentType);
    }

    private IEnumerator ReceiveDailyReward(int id)
    {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        h["id"] = id;
        yield return api.Request("logic.rewardHandler.receiveDailyReward", h);

        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            // On failure the whole daily tab is fetched again so the list matches the server.
            StartLoadDailyRewards();
            yield break;
        }

        UpdateDailyCanReceive(res.data["received"], res.data["canReceive"]);

        // Level and stamina max are read when the arguments are evaluated, before the bonus
        // applies, so ReceiveBonuse can spot a level-up.
        ReceiveBonuse(res.data["bonusList"], KPlayer.Instance().level, KPlayer.Instance().staminaMax);

        // Takes one off the badge at once; this assumes the label holds a number, meaning at least
        // one reward was pending. For example, 3 becomes 2, and 1 becomes empty.
        int originCount = int.Parse(dailyCountLabel.text);
        dailyCountLabel.text = --originCount == 0 ? string.Empty : originCount.ToString();

        // The point count becomes the length of the received list. UpdateBoxes then redraws using
        // the box arrays from the last full load.
        receivedDailyCount = res.data["received"].IsArray ? res.data["received"].Count : 0;
        UpdateBoxes();
        CheckRewardCountChange();

        KMainUI.CreateFloatMsg(KConfig.Txt("ui_reward_7"),0,0,0);
    }

    private IEnumerator ReceiveAchReward(int id)
    {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        h["achId"] = id;
        yield return api.Request("logic.rewardHandler.receiveAchReward", h);

        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            yield break;
        }

        ReceiveBonuse(res.data["bonusList"], KPlayer.Instance().level, KPlayer.Instance().staminaMax);
        // Stores the level the server reports. Passing null received below keeps this value from
        // being merged over.
        achReceived[id] = KPersist.AsInt(res.data["recivedLv"]);

        UpdateAchievementCanReceive(null, res.data["newReward"], res.data["achSt"]);

        ++KPlayer.Instance().achievementFinishCount;

        KMainUI.CreateFloatMsg(KConfig.Txt("ui_reward_7"), 0, 0, 0);
    }

    /// <summary>
    /// Applies the bonus list. If the player's level went above preLv, it opens the level-up popup
    /// with the earlier level and stamina max.
    /// </summary>
    void ReceiveBonuse(JsonData bonus, int preLv, int preMaxSta)
    {
        KBonusTools.GetBonusWithBonusListJson(bonus);
        if (KPlayer.Instance().level > preLv)
        {
            var lvUpPopup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPlayerLvUp).GetComponent<KPopupPLvUp>();
            lvUpPopup.UpdateData(preLv, preMaxSta);
            lvUpPopup.Open();
        }
    }

    void OnRewardClick(int id)
    {
        if (currentType == RewardType.RewardDaily)
        {
            StartCoroutine(ReceiveDailyReward(id));
        }
        else if (currentType == RewardType.RewardAchievement)
        {
            StartCoroutine(ReceiveAchReward(id));
        }
    }

    void OnSignClick(KUISignRewardItem s)
    {
        // A sign request is sent only when today's count is exactly 1.
        if (KPlayer.Instance().signTodayLeftCount == 1)
        {
            StartCoroutine(Sign(s));
        }
    }

    IEnumerator Sign(KUISignRewardItem s)
    {
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.rewardHandler.sign", null);

        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            yield break;
        }

        KPlayer.Instance().signTodayLeftCount = KPersist.AsInt(res.data["todaySignLv"]);
        ReceiveBonuse(res.data["bonusList"], KPlayer.Instance().level, KPlayer.Instance().staminaMax);

        // Marks the clicked item and bumps the sign total in place, without rebuilding the grid.
        s.receivedSp.gameObject.SetActive(true);
        s.HasReceived = true;

        KPlayer.Instance().totalSignCount++;
        signDaysLabel.text = KConfig.Txt("ui_reward_11") + "[edc06d]" + KPlayer.Instance().totalSignCount + "[-]";

        UpdateTabCount();
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_reward_7"), 0, 0, 0);
    }

    private IEnumerator ReceiveDailyBoxReward(int id)
    {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        h["id"] = id;
        yield return api.Request("logic.rewardHandler.receiveDailyBoxReward", h);

        KResponse<JsonData> res = api.LastResponse();
        if (res.code != 200)
        {
            StartLoadDailyRewards();
            yield break;
        }
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_reward_7"), 0, 0, 0);
        ReceiveBonuse(res.data["bonusList"], KPlayer.Instance().level, KPlayer.Instance().staminaMax);
        // Soul and gold are taken directly from the response after the bonus is applied.
        KPlayer.Instance().soul = KPersist.AsInt(res.data["soul"]);
        KPlayer.Instance().gold = KPersist.AsLong(res.data["gold"]);

        // Passes the whole response so the box arrays and point count are reloaded from it.
        UpdateBoxes(res.data);

        int originCount = int.Parse(dailyCountLabel.text);
        dailyCountLabel.text = --originCount == 0 ? string.Empty : originCount.ToString();
        CheckRewardCountChange();
    }

    /// <summary>
    /// Invoked by name ("OpenBox") from the preview popup with a boxed int box id.
    /// </summary>
    void OpenBox(object obj)
    {
        int boxID = (int) obj;
        StartCoroutine(ReceiveDailyBoxReward(boxID));
    }

    /// <summary>
    /// Ignores received boxes. Otherwise it opens a preview for the boxData entry keyed by index 1
    /// to 4. The preview gets the claimable flag and can call OpenBox on this object.
    /// </summary>
    void BoxClicked(int index, bool canReceive, bool received)
    {
        if (received)
        {
            return;
        }
        var v = NGUITools.AddChild(KMainUI.Instance().gameObject, pfRewardPreview).GetComponent<KPopDailyRewardBox>();

        v.InitWithJson(boxData[index.ToString()],canReceive,this.gameObject,"OpenBox");
        v.Open();
    }

    public void DailyClicked()
    {
        SwitchType(RewardType.RewardDaily);
    }

    public void AchClicked()
    {
        SwitchType(RewardType.RewardAchievement);
    }

    public void SignClicked()
    {
        SwitchType(RewardType.RewardSign);
    }

    public void OtherClicked()
    {
        SwitchType(RewardType.RewardOther);
    }

    public void Box1Clicked()
    {
        // effect1 being active mirrors the claimable state from the last UpdateBoxes, so it serves
        // as the canReceive flag.
        BoxClicked(1, effect1.activeSelf, received[1]);
    }

    public void Box2Clicked()
    {
        BoxClicked(2, effect2.activeSelf, received[2]);
    }

    public void Box3Clicked()
    {
        BoxClicked(3, effect3.activeSelf, received[3]);
    }

    public void Box4Clicked()
    {
        BoxClicked(4, effect4.activeSelf, received[4]);
    }
}

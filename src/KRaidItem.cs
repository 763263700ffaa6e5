/*
 * Drives one row of a raid list. InitWithRaid fills the labels, the boss sprite with its position
 * and the tag text from a KRaid, then UpdateStatus chooses which result badges and buttons show.
 * While the raid runs, Update redraws the countdown each frame and clears expired attack and
 * defence buffs on the shared KRaid. When time runs out, Update starts UpdateRaid once; it fetches
 * the raid and the player's member record, writes them into the same KRaid and reruns
 * UpdateStatus. OnClick opens a detail page on that same KRaid object.
 */
using UnityEngine;
using System.Collections;
using LitJson;

public class KRaidItem : MonoBehaviour
{
    public UILabel nameLabel;
    public UILabel lv;
    public UILabel time;
    public UILabel percent;
    public UIProgressBar progess;
    public GameObject win;
    public GameObject lose;
    public GameObject joining;
    public GameObject unclaimed;
    public UISprite bossSp;
    public KRaid raid;
    public GameObject prefabRaidDetail;
    public GameObject calculating;
    public GameObject viewDetail;
    public GameObject buffSp;
    public UISprite raidTypeSign;
    public UISprite bg;
    public UILabel groupIndex;
    //個數提示
    public UILabel tipCountLabel;
    public UILabel groupLabel;
    /// <summary>
    /// When true, Update stops the countdown. It is set once the raid needs no updates or its time
    /// has run out, and nothing in this class clears it.
    /// </summary>
    private bool isOver;

    /// <summary>
    /// Group raids (groupCount above zero) show the group name, the group index and a count of
    /// unclaimed group wins in place of the boss level. When joined is false, non-Union raids get a
    /// different background.
    /// </summary>
    public void InitWithRaid(KRaid raid, bool joined = false)
    {
        this.raid = raid;
        if(raid.boss.groupCount > 0){
            nameLabel.text = raid.boss.groupName;
        }else{
            nameLabel.text = raid.boss.name;
        }
        tipCountLabel.gameObject.SetActive(false);

        if (raid.boss.groupCount > 0)
        {
            lv.gameObject.SetActive(false);
            groupIndex.gameObject.SetActive(true);
            // The index text shows only while status converts to 0; any other status blanks it.
            if (((int)raid.status) != 0)
            {
                groupIndex.text = string.Empty;
            }
            else
            {
                groupIndex.text = KConfig.Txt("ui_raid_65") + raid.boss.groupIndex + "/" + raid.boss.groupCount;
            }
            //計算成功的群組個數
            int sucessRaidCount = 0;
            // Counts group raids that are over, joined and not yet rewarded. Null entries are
            // skipped, but raid.group itself must not be null.
            foreach (KRaid raidG in raid.group)
            {
                if(raidG != null && raidG.status == KRaid.RaidStat.Over && raidG.joined == true && raidG.isGetBonus == false){
                    sucessRaidCount++;
                }
            }
            if (sucessRaidCount > 0)
            {
                tipCountLabel.gameObject.SetActive(true);
                tipCountLabel.text = sucessRaidCount.ToString();
            }
            else
            {
                tipCountLabel.gameObject.SetActive(false);
            }
        }
        else
        {
            groupIndex.gameObject.SetActive(false);
            lv.gameObject.SetActive(true);
            lv.text = raid.boss.rewardLv.ToString();
        }
        // progress is subtracted from 100 to give the remaining share, so progress 37.5 gives a
        // bar value of 0.625 and the text "62.50%".
        progess.value = (100 - (float)raid.progress) / 100;
        percent.text = string.Format("{0:F2}%", 100 - raid.progress);
        if (KAssetLoader.raidPortraits != null)
        {
            bossSp.atlas = KAssetLoader.raidPortraits;
        }
        if(raid.boss.groupCount>0){
            bossSp.spriteName = raid.boss.groupImgName;
        }else{
            // Non-group bosses use imageId % 1000 as the sprite name, so 1003 gives "3". A name
            // missing from the atlas falls back to "1" just below.
            bossSp.spriteName = (raid.boss.imageId % 1000).ToString();
        }
        if (bossSp.GetAtlasSprite() == null)
            bossSp.spriteName = "1";
        if (raid.boss.type != KRaidBoss.RaidType.Union && !joined)
        {
            bg.spriteName = "UI_GameBg_2";
        }
        
        // Each later check overwrites the earlier text, so the group tag wins over the event tag,
        // which wins over the elite tag.
        groupLabel.gameObject.SetActive(false);
        if (raid.boss.type == KRaidBoss.RaidType.Elite)
        {
            groupLabel.gameObject.SetActive(true);
            groupLabel.text = KConfig.Txt("ui_raid_68");
        }
        if(raid.boss.opEvent != null)
        {
            groupLabel.gameObject.SetActive(true);
            groupLabel.text = KConfig.Txt("ui_raid_69");
        }
        if(raid.boss.groupCount > 0)
        {
            groupLabel.gameObject.SetActive(true);
            groupLabel.text = KConfig.Txt("ui_raid_66");
        }

        //Boss位置
        Vector3 bossPos;
        // A posX of int.MaxValue selects a fixed position keyed by imageId % 1000, so 1003 gives
        // (-333, -59). Values with no case of their own share the position of case 1.
        if (raid.boss.posX != int.MaxValue)
        {
            bossPos = new Vector3((float)raid.boss.posX, (float)raid.boss.posY, 0);
        }
        else
        {
            //固定Pos
            switch (raid.boss.imageId % 1000)
            {
                case 1:
                    bossPos = new Vector3(-340, -122, 0);
                    break;
                case 2:
                    bossPos = new Vector3(-340, -63, 0);
                    break;
                case 3:
                    bossPos = new Vector3(-333, -59, 0);
                    break;
                case 4:
                    bossPos = new Vector3(-333, -59, 0);
                    break;
                case 5:
                    bossPos = new Vector3(-331, -72, 0);
                    break;
                case 6:
                    bossPos = new Vector3(-343, -109, 0);
                    break;
                case 7:
                    bossPos = new Vector3(-336, -91, 0);
                    break;
                case 8:
                    bossPos = new Vector3(-340, -54, 0);
                    break;
                case 9:
                    bossPos = new Vector3(-340, -44, 0);
                    break;
                case 11:
                    bossPos = new Vector3(-340, -54, 0);
                    break;
                default:
                    bossPos = new Vector3(-340, -122, 0);
                    break;
            }
        }
        bossSp.transform.localPosition = bossPos;
        UpdateStatus();

        // A raid that needs no updates skips the countdown in Update entirely.
        if (raid.NeedUpdate == false)
        {
            isOver = true;
        }
    }

    /// <summary>
    /// Runs every frame until isOver is set.
    /// </summary>
    void Update()
    {
        if (raid == null)
        {
            return;
        }

        if (isOver == false)
        {
            int timeLeft = raid.TimeLeft;
            // The first negative reading ends the countdown, hides the joining badge and starts
            // exactly one server refresh. The clock then shows 00:00:00.
            if (timeLeft < 0)
            {
                isOver = true;
                joining.SetActive(false);
                StartCoroutine(UpdateRaid());
                timeLeft = 0;
            }
            else
            {
                joining.SetActive(true);
            }
            // Splits seconds into hours, minutes and seconds, so 3725 gives "01:02:05". Hours are
            // not wrapped at 24.
            time.text = string.Format("{0:D2}:{1:D2}:{2:D2}", timeLeft / 3600, (timeLeft % 3600) / 60, timeLeft % 60);

            // A buff counts only while its end time is later than server time. An expired buff has
            // both its amount and its end time zeroed on the shared KRaid, so it is not checked
            // again.
            bool isBuff = false;
            if (raid.attackMagic > 0)
            {
                if (raid.atkMagicTime > KUtil.NowServerTimestamp())
                {
                    isBuff = true;
                }
                else
                    raid.attackMagic = raid.atkMagicTime = 0;
            }
            if (raid.defenceMagic > 0)
            {
                if (raid.defMagicTime > KUtil.NowServerTimestamp())
                {
                    isBuff = true;
                }
                else
                    raid.defenceMagic = raid.defMagicTime = 0;
            }

            buffSp.SetActive(isBuff);
        }
    }

    /// <summary>
    /// Requests the raid and the player's member record in one multi request keyed by sagaId. A
    /// code other than 200 ends the coroutine without touching the KRaid or the UI. Because isOver
    /// is already true, Update sends no further request.
    /// </summary>
    IEnumerator UpdateRaid()
    {
        KConnectorApi api = new KConnectorApi();
        Hashtable h = new Hashtable();
        Hashtable info = new Hashtable();
        info["sagaId"] = raid.sagaId;
        h["infoSaga"] = info;
        Hashtable member = new Hashtable();
        member["sagaId"] = raid.sagaId;
        h["infoMember"] = member;

        yield return api.Request("logic.sagaHandler.multi", h);
        KResponse<JsonData> rs = api.LastResponse();

        if (rs.code != 200)
        {
            yield break;
        }

        JsonData data = rs.data;
        raid.progress =  KPersist.AsFloat(data["infoSaga"]["progress"]);
        raid.joinedCount = KPersist.AsInt(data["infoSaga"]["joinedCount"]);
        raid.timeEnd = KPersist.AsInt(data["infoSaga"]["deadLine"]);
        raid.status = KPersist.AsInt(data["infoSaga"]["status"]);
        raid.win = KPersist.AsBool(data["infoSaga"]["win"]);
        // Optional fields are copied only when present, so a missing key leaves the earlier value
        // on the KRaid.
        if (KPersist.ContainsKey(data["infoSaga"], "attackMagic"))
        {
            raid.attackMagic = KPersist.AsInt(data["infoSaga"]["attackMagic"]);
            raid.atkMagicTime = KPersist.AsInt(data["infoSaga"]["atkMagicTime"]);
        }
        if (KPersist.ContainsKey(data["infoSaga"], "defenceMagic"))
        {
            raid.defenceMagic = KPersist.AsInt(data["infoSaga"]["defenceMagic"]);
            raid.defMagicTime = KPersist.AsInt(data["infoSaga"]["defMagicTime"]);
        }
        if (KPersist.ContainsKey(data["infoSaga"], "magicRecords") && data["infoSaga"]["magicRecords"].IsArray)
        {
            raid.magicRecords = data["infoSaga"]["magicRecords"];
        }
        if (KPersist.ContainsKey(data["infoSaga"], "mopUpPrice"))
        {
            // mopUpPrice updates a global config value rather than this raid.
            KConfig.raidMopUpPrice = KPersist.AsInt(data["infoSaga"]["mopUpPrice"]);
        }
        if(KPersist.ContainsKey(data["infoSaga"], "groupId") && data["infoSaga"]["groupId"] != null)
        {
            raid.groupId = KPersist.AsInt(data["infoSaga"]["groupId"]);
        }
        if (KPersist.ContainsKey(data["infoSaga"], "boolGroupFinished") && data["infoSaga"]["boolGroupFinished"] != null)
        {
            raid.boolGroupFinished = KPersist.AsInt(data["infoSaga"]["boolGroupFinished"]);
        }

        raid.canStartMagic = KPersist.AsBool(data["infoSaga"]["canStartMagic"]);

        raid.maxDamage = KPersist.AsInt(data["infoMember"]["maxDamage"]);
        raid.totalDamage = KPersist.AsInt(data["infoMember"]["totalDamage"]);
        // Any nonzero value counts as the bonus having been taken.
        raid.isGetBonus = KPersist.AsInt(data["infoMember"]["isGetBonus"]) == 0 ? false : true;
        raid.bonusList = data["infoMember"]["bonusList"];
        raid.myRank = KPersist.AsInt(data["infoMember"]["rankInfo"]["myRank"]);
        raid.totalRank = KPersist.AsInt(data["infoMember"]["rankInfo"]["totalRank"]);

        // Redraws the badges from the fresh data, then has the player refresh raid hint counts,
        // passing whether this raid is not a Union raid.
        UpdateStatus();
        KPlayer.Instance().UpdateRaidHintCount(raid.boss.type != KRaidBoss.RaidType.Union);
    }

    /// <summary>
    /// While time remains, only the joining badge shows. After that, a group raid counts as won
    /// when boolGroupFinished is 1; any other raid uses raid.win. A calculating or shut-down status
    /// shows the calculating badge and goes no further. Otherwise unclaimed shows when a joined
    /// player has not taken the bonus, or, in a group raid, when prevRewardCount is above zero.
    /// viewDetail shows exactly when unclaimed does not.
    /// </summary>
    void UpdateStatus()
    {
        if (raid.TimeLeft > 0)
        {
            lose.SetActive(false);
            win.SetActive(false);
            joining.SetActive(true);
            unclaimed.SetActive(false);
        }
        else
        {
            joining.SetActive(false);
            bool isWin = false;
            if(raid.boss.groupCount >0){
                isWin = raid.boolGroupFinished == 1;
            }else{
                isWin = raid.win;
            }
            if (isWin)
            {
                win.SetActive(true);
                lose.SetActive(false);
                if (raid.status == KRaid.RaidStat.Calculating || raid.status == KRaid.RaidStat.Shutdowned)
                {
                    calculating.SetActive(true);

                }
                else
                {
                    calculating.SetActive(false);
                    if (raid.joined)
                    {// 有參加
                        if(raid.boss.groupCount > 0){
                            unclaimed.SetActive(!raid.isGetBonus || (raid.prevRewardCount > 0));
                        }else{
                            unclaimed.SetActive(!raid.isGetBonus);                            
                        }
                        viewDetail.SetActive(!unclaimed.activeSelf);
                    }
                    else
                    {// 沒有參加
                        if(raid.boss.groupCount > 0)
                        {
                            unclaimed.SetActive((raid.prevRewardCount > 0));
                            viewDetail.SetActive(!unclaimed.activeSelf);
                        }
                        else
                        {
                            viewDetail.SetActive(true);
                            unclaimed.SetActive(false);
                        }
                    }
                }

            }
            else
            {
                lose.SetActive(true);
                // With failReward 0 the status is never checked, so a lost raid of this kind goes
                // straight to the buttons without a calculating badge.
                if (raid.boss.failReward == 0)
                {
                    if (raid.boss.groupCount > 0)
                    {
                        unclaimed.SetActive((raid.prevRewardCount > 0));
                        viewDetail.SetActive(!unclaimed.activeSelf);
                    }
                    else
                    {
                        viewDetail.SetActive(true);
                        unclaimed.SetActive(false);
                    }
                }
                else if (raid.status == KRaid.RaidStat.Calculating || raid.status == KRaid.RaidStat.Shutdowned)
                {
                    calculating.SetActive(true);

                }
                else
                {
                    calculating.SetActive(false);
                    if (raid.joined)
                    {// 有參加
                        if(raid.boss.groupCount > 0){
                            unclaimed.SetActive(!raid.isGetBonus || (raid.prevRewardCount > 0));
                        }else{
                            unclaimed.SetActive(!raid.isGetBonus);
                        }
                        viewDetail.SetActive(!unclaimed.activeSelf);
                    }
                    else
                    {// 沒有參加
                        if(raid.boss.groupCount > 0)
                        {
                            unclaimed.SetActive((raid.prevRewardCount > 0));
                            viewDetail.SetActive(!unclaimed.activeSelf);
                        }
                        else
                        {
                            viewDetail.SetActive(true);
                            unclaimed.SetActive(false);
                        }
                    }
                }
            }
        }

    }

    /// <summary>
    /// Non-group raids that are calculating or shut down ignore clicks; group raids open the detail
    /// page whatever their status.
    /// </summary>
    void OnClick()
    {
        if (raid.boss.groupCount == 0) {
            if(raid.status == KRaid.RaidStat.Calculating || raid.status == KRaid.RaidStat.Shutdowned)
            {
                //calculating
                return;
            }
        }
        // The detail page is added under the main UI root, not under this row, and receives the
        // same KRaid object.
        GameObject child = NGUITools.AddChild(KMainUI.UIRoot().gameObject, prefabRaidDetail);
        KPageRaidDetail detail = child.GetComponent<KPageRaidDetail>();
        detail.InitWithRaid(raid, false);
    }
}

/*
 * Fills one raid boss entry in a list and decides whether it can be summoned. InitWithRaidBoss
 * sets the portrait and labels, builds one icon or label per required material in ShowSummonItems,
 * then calls UpdateStatus, which reads those children back to colour the counts and to set
 * isJoining and enoughMaterial. For event bosses, ActivityBoss stores the event's start and end
 * times and sets notAva, which makes Update show a countdown and rerun UpdateStatus once the start
 * time passes. OnClick checks the same flags in order before passing the item to the onClick
 * callback.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Raids page 召唤的各种boss列表项，内容自动生成
/// </summary>
public class KUIRaidBossItem : MonoBehaviour
{
    private const float XDist = 55f;
    private const float Scale = 0.4f;

    /// <summary>
    /// Receives the clicked entry; OnClick calls it either when the player has already joined or
    /// when every check passes.
    /// </summary>
    public delegate void OnSummonClick(KUIRaidBossItem item);

    public UILabel summonText;//召唤 名字1 名字2 名字3
    public UILabel unlockLv;//LV37
    public KRaidBoss boss;
    public UISprite bossSprite;
    public Transform itemsContainer;
    public OnSummonClick onClick;
    public UILabel titleLabel;
    public UILabel statusLabel;
    public UILabel summonItemLabel;
    public UILabel timeLabel;
    public UILabel groupIndexLabel;

    public UILabel groupLabel;

    private bool isJoining;
    private bool enoughMaterial;

    /// <summary>
    /// Filled by ActivityBoss from the event; Update only reads startTime, and only while notAva is
    /// set.
    /// </summary>
    private DateTime startTime;
    private DateTime endTime;
    /// <summary>
    /// True while the boss's event is not available; it blocks clicks and drives the countdown in
    /// Update.
    /// </summary>
    private bool notAva;

    public void InitWithRaidBoss(KRaidBoss boss, OnSummonClick onClick)
    {
        this.onClick = onClick;
        this.boss = boss;

        if (KAssetLoader.raidPortraits != null)
        {
            bossSprite.atlas = KAssetLoader.raidPortraits;
        }

        if (boss.groupCount > 0)
        {
            bossSprite.spriteName = boss.groupImgName;
        }
        else
        {
            // Without a group, the portrait sprite is named by imageId modulo 1000, so imageId
            // 2015 uses sprite "15".
            bossSprite.spriteName = (boss.imageId % 1000).ToString();
        }

        // The group label is reset and then overwritten in order: elite text, then event text,
        // then the group text further down, so the last matching case wins.
        groupLabel.gameObject.SetActive(false);
        if (boss.type == KRaidBoss.RaidType.Elite)
        {
            groupLabel.gameObject.SetActive(true);
            groupLabel.text = KConfig.Txt("ui_raid_68");
        }
        
        if (boss.opEvent != null)
        {
            groupLabel.gameObject.SetActive(true);
            groupLabel.text = KConfig.Txt("ui_raid_69");
        }

        // Union bosses hide the level label and the summon material label and centre the summon
        // text; their requirement text is set later in UpdateStatus from the guild level.
        if (boss.type == KRaidBoss.RaidType.Union)
        {
            summonText.alignment = NGUIText.Alignment.Center;
            unlockLv.gameObject.SetActive(false);
            summonText.transform.localPosition = new Vector3(0, 0, 0);
            summonItemLabel.gameObject.SetActive(false);
            itemsContainer.gameObject.transform.localPosition = Vector3.zero;
        }
        else
        {
            summonText.text = KConfig.Txt("ui_raid_13");
            unlockLv.text = "LV" + boss.unlockLv.ToString();
            // Green when the player's level meets the unlock level, for example level 40 against
            // LV37.
            unlockLv.color = KPlayer.GetInstance().level >= boss.unlockLv ? Color.green : Color.red;
        }

        titleLabel.text = boss.groupCount > 0 ? boss.groupName : boss.name;

        if (boss.groupCount > 0)
        {
            groupIndexLabel.gameObject.SetActive(true);
            // Starts at 1 of groupCount; UpdateStatus replaces the index once a joined raid in the
            // group is found.
            groupIndexLabel.text = KConfig.Txt("ui_raid_65") + "1/" + boss.groupCount;
            groupLabel.gameObject.SetActive(true);
            groupLabel.text = KConfig.Txt("ui_raid_66");
        }
        else
        {
            groupIndexLabel.gameObject.SetActive(false);
        }

        // Must run before UpdateStatus, which reads the children created here.
        ShowSummonItems();

        UpdateStatus();
    }

    void ShowSummonItems()
    {
        int i = 0;
        bool noItem = false;
        // Key -100 is gold: outside Union bosses it gets a gold icon, but for Union bosses it
        // becomes a plain text label that UpdateStatus fills with the guild gold requirement.
        foreach (KeyValuePair<int, int> item in boss.needItemDict)
        {
            if (item.Key != -100 || boss.type != KRaidBoss.RaidType.Union)
            {
                KUIItemRect rect = NGUITools.AddChild(itemsContainer.gameObject, KPrefabSet.Instance().pfItemIcon).GetComponent<KUIItemRect>();
                rect.transform.localPosition = new Vector3(i * XDist, 0, 0);
                rect.transform.localScale = new Vector3(Scale, Scale, 0);

                if (item.Key == -100)
                {
                    rect.InitWithName("gold", false, false);
                }
                else
                {
                    rect.InitWithItem(KItem.BuildItem(item.Key, null, item.Value), false, false, true);
                }

                rect.ShowClickSp(false);

                if (!KPlayer.GetInstance().items.ContainsKey(item.Key)
                    || KPlayer.GetInstance().items[item.Key].itemCount < item.Value)
                {
                    noItem = true;
                }

                // Added as the last child of the icon; UpdateStatus finds the count label by
                // taking the last child.
                GameObject numObj = NGUITools.AddChild(rect.gameObject);
                numObj.transform.localPosition = new Vector3(0, -65, 0);
                UILabel labelNum = numObj.AddComponent<UILabel>();

                labelNum.width = 110;
                labelNum.height = 40;
                labelNum.fontSize = 33;
                labelNum.trueTypeFont = unlockLv.trueTypeFont;
                labelNum.depth = 10;
            }
            else
            {
                GameObject numObj = NGUITools.AddChild(itemsContainer.gameObject);
                numObj.transform.localPosition = new Vector3(i * XDist, 0, 0);
                UILabel labelNum = numObj.AddComponent<UILabel>();

                labelNum.width = 180;
                labelNum.height = 35;
                labelNum.fontSize = 20;
                labelNum.trueTypeFont = unlockLv.trueTypeFont;
                labelNum.depth = 10;
            }

            i++;
        }
        // Centres the row: with three entries at x = 0, 55 and 110, the container moves to -55 * 2
        // / 2 = -55, so the middle entry sits at zero. With one entry or none the offset is 0.
        itemsContainer.localPosition = new Vector3(-55 * Math.Max(i - 1, 0) / 2f, itemsContainer.localPosition.y, 0);
    }

    public void UpdateStatus()
    {
        isJoining = false;

        // 刷新状态
        foreach (KeyValuePair<int, KRaid> raid in KPlayer.GetInstance().raids)
        {

            // Grouped bosses match raids by event id with status 0. They count as joined when a
            // member of the group is non-null and joined, or for Union bosses when any member is
            // non-null; the index label then shows that raid's groupIndex.
            if (boss.groupCount > 0)
            {
                if (raid.Value.boss.opEvent != null)
                {
                    if ((raid.Value.boss.opEvent.id == boss.opEvent.id) && (raid.Value.status == 0))
                    {
                        foreach (KRaid r in raid.Value.group)
                        {
                            if (r != null && (boss.type == KRaidBoss.RaidType.Union || r.joined))
                            {
                                groupIndexLabel.text = KConfig.Txt("ui_raid_65") + raid.Value.boss.groupIndex + "/" + boss.groupCount;
                                isJoining = true;
                                break;
                            }
                        }

                        if (isJoining == true)
                        {
                            break;
                        }
                    }
                }
            }
            else if (raid.Value.boss == boss
                && !raid.Value.CanSummon)
            {
                // Ungrouped bosses count as joined when a raid holds this same boss object and can
                // no longer be summoned.
                isJoining = true;
                break;
            }
        }
        // 检查材料
        enoughMaterial = true;
        // Each child is either an icon with a count label or the Union guild gold label; a single
        // shortfall clears enoughMaterial.
        for (int i = 0; i < itemsContainer.transform.childCount; i++)
        {
            Transform child = itemsContainer.transform.GetChild(i);

            KUIItemRect rect = child.GetComponent<KUIItemRect>();
            if (rect != null)
            {
                UILabel label = child.GetChild(child.childCount - 1).GetComponent<UILabel>();

                long count;
                long need;
                // An icon without an item is the gold entry, checked against the player's gold.
                if (rect.item != null)
                {
                    KItem item = rect.item;
                    count = KPlayer.GetInstance().items.ContainsKey(item.itemId) ?
                        KPlayer.GetInstance().items[item.itemId].itemCount : 0;

                    need = boss.needItemDict[item.itemId];
                }
                else
                {
                    count = KPlayer.GetInstance().gold;
                    need = boss.needItemDict[-100];
                }

                if (count < need)
                {
                    enoughMaterial = false;
                }

                string color = count >= need ? "[ffffff]" : "[ff0000]";
                // Gold shows only the required amount, while items show owned/needed; for example,
                // 3 owned of 5 shows a red 3 followed by /5.
                label.text = rect.item == null ? color + need + "[-]" : color + count + "[-]/" + need;
            }
            else
            {
                int need1 = boss.needItemDict[-100];

                long count = KPlayer.GetInstance().guild.gold;
                if (count < need1)
                {
                    enoughMaterial = false;
                }
                
                child.gameObject.GetComponent<UILabel>().text = KConfig.Txt("ui_guild_22")+ (count >= need1 ? "[ffffff]" : "[ff0000]") + need1 + "[-]";
            }
        }

        // For Union bosses the summon text shows the guild level requirement, in red while the
        // guild is below it.
        if (boss.type == KRaidBoss.RaidType.Union)
        {
            int unionLv = boss.unlockLv;
            string color = null;

            if (KPlayer.GetInstance().guild.lv < unionLv)
            {
                color = "[ff0000]";
            }
            else
            {
                color = "[ffffff]";
            }

            summonText.text = KConfig.Txt("ui_guild_36") + color + " LV" + unionLv + "[-]";
        }

        // 根据当前状态显示不同状态
        if (isJoining) // 已经参与
        {
            // Joined entries skip the material and level checks and never reach ActivityBoss, so
            // notAva is cleared here.
            statusLabel.gameObject.SetActive(true);
            statusLabel.text = KConfig.Txt("ui_raid_10");
            bossSprite.color = Color.white;
            timeLabel.gameObject.SetActive(false);
            notAva = false;
        }
        else
        {
            // The entry is summonable only with enough materials and the level gate met: player
            // level for normal bosses, guild level for Union bosses. Otherwise the portrait is
            // greyed.
            if (enoughMaterial &&
                ((boss.type != KRaidBoss.RaidType.Union && KPlayer.GetInstance().level >= boss.unlockLv) || 
                (boss.type == KRaidBoss.RaidType.Union && KPlayer.GetInstance().guild.lv >= boss.unlockLv)))
            {
                statusLabel.gameObject.SetActive(true);
                statusLabel.text = KConfig.Txt("ui_raid_11");
                bossSprite.color = Color.white;
            }
            else
            {
                statusLabel.gameObject.SetActive(false);
                statusLabel.text = string.Empty;
                bossSprite.color = Color.gray;
            }

            // Runs after the status above, so an unavailable event can hide the status label
            // again.
            ActivityBoss();
        }

        
    }

    private void ActivityBoss()
    {
        if (boss.opEvent != null)
        {
            // Outside the event window the entry is greyed, and notAva starts the countdown in
            // Update.
            if (!boss.opEvent.IsAvailableNow(out startTime, out endTime))
            {
                statusLabel.text = string.Empty;
                statusLabel.gameObject.SetActive(false);
                bossSprite.color = Color.gray;
                notAva = true;
            }
            else
            {
                notAva = false;
                timeLabel.gameObject.SetActive(false);
            }
        }
        else
        {
            timeLabel.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (notAva)
        {
            DateTime now = KUtil.NowServerDateTime();
            // Seconds until the event starts, truncated, so 90.7 seconds left gives 90. Once this
            // reaches 0 or below, the countdown is hidden and UpdateStatus reruns, which can set
            // notAva again through ActivityBoss.
            int cost = (int) (startTime - now).TotalSeconds;
            if (cost > 0)
            {
                timeLabel.gameObject.SetActive(true);
                // Literal \n sequences in the configured text are turned into line breaks before
                // the countdown is formatted in.
                timeLabel.text = string.Format(KConfig.Txt("ui_raid_55").Replace("\\n", "\n"),
                                               KUtil.CountDownString(cost, true));
            }
            else
            {
                timeLabel.gameObject.SetActive(false);
                notAva = false;
                UpdateStatus();
            }
        }
    }

    void OnClick()
    {
        // Checks run in order: event not available, then materials, then level; each failure shows
        // a message and stops. Joined entries go straight to the callback.
        if (!isJoining)
        {
            if (notAva)
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_raid_51"));
                return;
            }
            
            if (!enoughMaterial)
            {
                if (boss.type == KRaidBoss.RaidType.Union)
                {
                    KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_126"));
                    return;
                }

                KMainUI.CreateFloatMsg(KConfig.Txt("ui_raid_45"));
                return;
            }
            
            if ((boss.type != KRaidBoss.RaidType.Union && KPlayer.GetInstance().level < boss.unlockLv) || 
                (boss.type == KRaidBoss.RaidType.Union && KPlayer.GetInstance().guild.lv < boss.unlockLv))
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_raid_12"));
                return;
            }
        }
        onClick(this);
    }
}

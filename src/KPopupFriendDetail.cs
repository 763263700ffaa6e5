/*
 * Shows another player's profile with two action buttons whose meaning depends on
 * friendDetailPopupType. ShowWithFriendData records the type and detail data, fills labels through
 * UpdateWithFriendData, sets the button texts and opens the popup. UpdateWithFriendData accepts
 * several JSON shapes: fields under "playerInfo" win over top-level keys, and the separate detail
 * data supplies the guild name and stats. The button handlers act on friendId for the current
 * type, then go through Close, which notifies an optional callback object. AssistHeroClicked
 * rebuilds a temporary player from the stored detail data to open a hero view.
 */
using UnityEngine;
using LitJson;
using System;
using System.Collections.Generic;

public class KPopupFriendDetail : KUIPopup
{
    public UILabel button1Text;
    public UILabel button2Text;

    public UILabel lbName;
    public UILabel lvLevel;
    public UILabel lbLastLogin;
    public UILabel lbGuild;

    public UILabel lbHeroCount;
    public UILabel lbQuestCount;
    public UILabel lbBossCount;
    public UILabel lbPVPRank;
    public UILabel lbAchievement;

    public GameObject containerHeroFace;
    public GameObject containerPlayerHead;

    public UIButton closeButton;

    public GameObject pfHeroFace;
    public GameObject pfPlayerHead;

    /// <summary>
    /// Any value outside the listed ones gets confirm/cancel labels and no friend action on either
    /// button.
    /// </summary>
    public int friendDetailPopupType; // 1:default, 2:friendlist 3:friend request 4:duel requester detail info

    public string friendId;
    /// <summary>
    /// Passed as-is to AddFriendRequest when button 2 is pressed on a type 1 popup.
    /// </summary>
    public int addFriendType = 3;

    public bool canOpenHeroDetail = true;

    public GameObject closeCallbackObject;
    public string closeCallbackMethod;
    public GameObject addCallbackObject;
    public string addCallbackMethod;

    /// <summary>
    /// Filled from dData by ShowWithFriendData. When null, AssistHeroClicked does nothing.
    /// </summary>
    public JsonData showDatailData;

    public static KPopupFriendDetail nowShowFriendDetail = null;

    public void ShowWithFriendData(JsonData fData, int type, JsonData dData = null, int aType = 3)
    {
        // The type is set before UpdateWithFriendData because the guild line checks it for type 4.
        // UpdateButtonText runs after, because type 1 checks the friendId that
        // UpdateWithFriendData sets.
        friendDetailPopupType = type;
        showDatailData = dData;
        UpdateWithFriendData(fData, dData);

        UpdateButtonText(friendDetailPopupType);
        // addFriendType is only read by Button2Clicked, so setting it after the button text is
        // harmless.
        addFriendType = aType;

        if (type == 3)
        {
            closeButton.gameObject.SetActive(true);
        }
        else
        {
            closeButton.gameObject.SetActive(false);
        }

        Open();
    }

    public void UpdateWithFriendData(JsonData fData, JsonData dData = null)
    {
        // friendId is taken from playerInfo.id, else playerId, else id. If playerInfo exists
        // without an id, the other keys are not tried and friendId keeps its earlier value.
        if (KPersist.ContainsKey(fData, "playerInfo"))
        {
            if (KPersist.ContainsKey(fData["playerInfo"], "id"))
            {
                this.friendId = fData["playerInfo"]["id"].ToString();
            }
        }
        else if (KPersist.ContainsKey(fData, "playerId"))
        {
            this.friendId = fData["playerId"].ToString();
        }
        else if (KPersist.ContainsKey(fData, "id"))
        {
            this.friendId = fData["id"].ToString();
        }

        // Name, level, avatar and last login use the same precedence as the id. Missing values
        // default to empty or 0.
        string tmpName = string.Empty;
        if (KPersist.ContainsKey(fData, "playerInfo"))
        {
            if (KPersist.ContainsKey(fData["playerInfo"], "name"))
            {
                tmpName = fData["playerInfo"]["name"].ToString();
            }
        }
        else if (KPersist.ContainsKey(fData, "name"))
        {
            tmpName = fData["name"].ToString();
        }

        this.lbName.text = tmpName;

        int tmpLv = 0;
        if (KPersist.ContainsKey(fData, "playerInfo"))
        {
            if (KPersist.ContainsKey(fData["playerInfo"], "level"))
            {
                tmpLv = KPersist.AsInt(fData["playerInfo"]["level"]);
            }
        }
        else if (KPersist.ContainsKey(fData, "level"))
        {
            tmpLv = KPersist.AsInt(fData["level"]);
        }

        // A level of 0, including a missing level, leaves the label empty rather than showing
        // "LV.0".
        if (tmpLv != 0)
        {
            this.lvLevel.text = "LV." + tmpLv.ToString();
        }
        else
        {
            this.lvLevel.text = string.Empty;
        }

        int avatar = 0;
        if (KPersist.ContainsKey(fData, "playerInfo"))
        {
            if (KPersist.ContainsKey(fData["playerInfo"], "avatar"))
            {
                avatar = KPersist.AsInt(fData["playerInfo"]["avatar"]);
            }
        }
        else if (KPersist.ContainsKey(fData, "avatar"))
        {
            avatar = KPersist.AsInt(fData["avatar"]);
        }
        UpdatePlayerHead(avatar);

        int tmpLastLogin = 0;
        if (KPersist.ContainsKey(fData, "playerInfo"))
        {
            if (KPersist.ContainsKey(fData["playerInfo"], "lastLoginTime"))
            {
                tmpLastLogin = KPersist.AsInt(fData["playerInfo"]["lastLoginTime"]);
            }
        }
        else if (KPersist.ContainsKey(fData, "lastLoginTime"))
        {
            tmpLastLogin = KPersist.AsInt(fData["lastLoginTime"]);
        }

        if (tmpLastLogin != 0)
        {
            string tmpLastLoginStr = KConfig.Txt("ui_friend_09");
            int currentTimestamp = KUtil.NowServerTimestamp();
            // Elapsed seconds pick the largest unit that is strictly exceeded, truncated by
            // integer division. For example, 200000 s shows 2 days, 7199 s shows 1 hour, and
            // exactly 86400 s shows 24 hours. Anything up to 60 s shows 1 minute.
            int passTimestamp = currentTimestamp - tmpLastLogin;
            int showTimestampValue = 0;

            if (passTimestamp > 24 * 60 * 60)
            {// day
                showTimestampValue = passTimestamp / (24 * 60 * 60);
                tmpLastLoginStr = tmpLastLoginStr + showTimestampValue.ToString() + KConfig.Txt("42_dy") + KConfig.Txt("43_bf");
            }
            else if (passTimestamp > 60 * 60)
            {// hr
                showTimestampValue = passTimestamp / (60 * 60);
                tmpLastLoginStr = tmpLastLoginStr + showTimestampValue.ToString() + KConfig.Txt("40_hr") + KConfig.Txt("43_bf");
            }
            else if (passTimestamp > 60)
            {// min
                showTimestampValue = passTimestamp / 60;
                tmpLastLoginStr = tmpLastLoginStr + showTimestampValue.ToString() + KConfig.Txt("41_mi") + KConfig.Txt("43_bf");
            }
            else
            {
                tmpLastLoginStr = tmpLastLoginStr + "1" + KConfig.Txt("41_mi") + KConfig.Txt("43_bf");
            }

            this.lbLastLogin.text = tmpLastLoginStr;
        }
        else
        {
            this.lbLastLogin.text = string.Empty;
        }

        // hInfo is preferred. Otherwise the first element of popUpInfo.heroInfo is used, but only
        // when that is an array.
        if (KPersist.ContainsKey(fData, "hInfo"))
        {
            UpdateHeroFace(fData["hInfo"]);
        }
        else if (KPersist.ContainsKey(fData, "popUpInfo")
        		&& KPersist.ContainsKey(fData["popUpInfo"], "heroInfo")
        		&& fData["popUpInfo"]["heroInfo"].IsArray)
        {
            UpdateHeroFace(fData["popUpInfo"]["heroInfo"][0]);
        }

        // -1 means no guild key was found at top level. If playerInfo exists without guildId the
        // value stays 0, which shows the ui_raid_14 text instead of an empty label.
        int guildID = 0;
        if (KPersist.ContainsKey(fData, "playerInfo"))
        {
            if (KPersist.ContainsKey(fData["playerInfo"], "guildId"))
            {
                guildID = KPersist.AsInt(fData["playerInfo"]["guildId"]);
            }
        }
        else if (KPersist.ContainsKey(fData, "guildId"))
        {
            guildID = KPersist.AsInt(fData["guildId"]);
        }
        else
        {
            guildID = -1;
        }

        // Type 4 replaces the guild line with last3DayHonor, shown as 0 when missing.
        if (friendDetailPopupType == 4)
        {
            int honor = 0;
            if (KPersist.ContainsKey(fData, "last3DayHonor"))
            {
                honor = KPersist.AsInt(fData["last3DayHonor"]);
            }

            this.lbGuild.text = KConfig.Txt("ui_guild_44") + honor.ToString();
        }
        else
        {
	        if (guildID == -1)
	        {
	            this.lbGuild.text = string.Empty;
	        }
	        else
	        {
	            // A nonzero guild id shows "**" until dData carries guildInfo.name, which then
	            // overwrites the label.
	            this.lbGuild.text = KConfig.Txt("ui_player_26") + (guildID==0?KConfig.Txt("ui_raid_14"):"**");
	            if (dData != null)
	            {
	                if (KPersist.ContainsKey(dData, "guildInfo"))
	                {
	                    if (KPersist.ContainsKey(dData["guildInfo"], "name"))
	                    {
	                        this.lbGuild.text = KConfig.Txt("ui_player_26") + dData["guildInfo"]["name"].ToString();
	                    }
	                }
	            }
	        }
        }

        // The stats are reset to "**" on every call, so any field absent from
        // dData.playerOtherInfo keeps the placeholder.
        this.lbHeroCount.text = "**";
        this.lbQuestCount.text = "**";
        this.lbBossCount.text = "**";
        this.lbPVPRank.text = "**";
        this.lbAchievement.text = "**";

        if (dData != null)
        {
            if (KPersist.ContainsKey(dData, "playerOtherInfo"))
            {
                if (KPersist.ContainsKey(dData["playerOtherInfo"], "sagaCount"))
                {
                    this.lbBossCount.text = dData["playerOtherInfo"]["sagaCount"].ToString();
                }
                if (KPersist.ContainsKey(dData["playerOtherInfo"], "questCount"))
                {
                    this.lbQuestCount.text = dData["playerOtherInfo"]["questCount"].ToString();
                }
                if (KPersist.ContainsKey(dData["playerOtherInfo"], "heroCount"))
                {
                    this.lbHeroCount.text = dData["playerOtherInfo"]["heroCount"].ToString();
                }
                if (KPersist.ContainsKey(dData["playerOtherInfo"], "finishAchCount"))
                {
                    this.lbAchievement.text = dData["playerOtherInfo"]["finishAchCount"].ToString();
                }
                // The max rank is shown only when it is above 0. Otherwise the rank keeps "**".
                if(KPersist.ContainsKey(dData["playerOtherInfo"], "arenaRank")
                && KPersist.ContainsKey(dData["playerOtherInfo"]["arenaRank"], "maxRank")
                && KPersist.AsInt(dData["playerOtherInfo"]["arenaRank"]["maxRank"]) > 0)
                {
                    this.lbPVPRank.text = dData["playerOtherInfo"]["arenaRank"]["maxRank"].ToString();
                }
            }
        }
    }

    public void UpdatePlayerHead(int hId)
    {
        // A new pfPlayerHead instance is added as a child of containerPlayerHead on each call and
        // given the avatar id.
        KUIPlayerIcon heroFaceObject = NGUITools.AddChild(this.containerPlayerHead, pfPlayerHead).GetComponent<KUIPlayerIcon>();
        heroFaceObject.SetIcon(hId);
    }

    public void UpdateHeroFace(JsonData hInfo)
    {
        // The hero is built from hInfo with InitAsOtherHeadWithJson. The face is then placed at a
        // fixed offset and scaled to 0.8 inside its container.
        KCharacter currentHero = new KCharacter();
        currentHero.InitAsOtherHeadWithJson(hInfo);

        KUIHeroFace heroFaceObject = NGUITools.AddChild(this.containerHeroFace, pfHeroFace).GetComponent<KUIHeroFace>();
        heroFaceObject.transform.localPosition = new Vector3(-15f, 11.0f, 0f);
        heroFaceObject.transform.localScale = new Vector3(0.8f, 0.8f, 1f);
        heroFaceObject.Init(currentHero);
    }

    public void UpdateButtonText(int type)
    {
        if (type == 1)
        {
            UIButton tmpButton = button2Text.GetComponentInParent<UIButton>();
            // With free slots, an existing friend gets the same label but a disabled button. A
            // full list shows ui_friend_33 and disables the button. A null tmpButton only skips
            // the enable change.
            if (KFriendTools.GetCurrentFriendCount() < KFriendTools.GetMaxFriendCount())
            {
                if (KFriendTools.CheckHasFriendWithId(friendId))
                {
                    button2Text.text = KConfig.Txt("34_ap");
                    if (tmpButton != null)
                    {
                        tmpButton.isEnabled = false;
                    }
                }
                else
                {
                    button2Text.text = KConfig.Txt("34_ap");
                    if (tmpButton != null)
                    {
                        tmpButton.isEnabled = true;
                    }
                }
            }
            else
            {
                button2Text.text = KConfig.Txt("ui_friend_33");
                if (tmpButton != null)
                {
                    tmpButton.isEnabled = false;
                }
            }

            button1Text.text = KConfig.Txt("24_cancel");
        }
        else if (type == 2)
        {
            button1Text.text = KConfig.Txt("24_cancel");
            button2Text.text = KConfig.Txt("32_de");
        }
        else if (type == 3)
        {
            // A friend request can be accepted only while the list has room. Otherwise button 2 is
            // disabled with the ui_friend_33 text.
            UIButton tmpButton = button2Text.GetComponentInParent<UIButton>();
            if (KFriendTools.GetCurrentFriendCount() < KFriendTools.GetMaxFriendCount())
            {
                button2Text.text = KConfig.Txt("33_ag");
                if (tmpButton != null)
                {
                    tmpButton.isEnabled = true;
                }
            }
            else
            {
                button2Text.text = KConfig.Txt("ui_friend_33");
                if (tmpButton != null)
                {
                    tmpButton.isEnabled = false;
                }
            }

            button1Text.text = KConfig.Txt("39_dn");
        }
        else if (type == 4)
        {
            button2Text.text = KConfig.Txt("23_confirm");
            // Type 4 moves button 2's parent to x = 0 and hides button 1's parent, leaving a
            // single confirm button.
            Vector3 button2Pos = button2Text.transform.parent.localPosition;
            button2Text.transform.parent.localPosition = new Vector3(0, button2Pos.y, button2Pos.z);

            button1Text.transform.parent.gameObject.SetActive(false);
        }
        else
        {
            button2Text.text = KConfig.Txt("23_confirm");
            button1Text.text = KConfig.Txt("24_cancel");
        }
    }

    public void Button1Clicked()
    {
        // Only type 3 rejects the request. Every type then closes through Close, firing the close
        // callback.
        if (friendDetailPopupType == 3)
        {
            KFriendTools.RejectFriendRequest(this.friendId);
        }

        Close();
    }

    public void Button2Clicked()
    {
        // The friend count is checked again at click time, since it may have changed after the
        // labels were set. A full list shows a floating message instead of sending the request.
        if (friendDetailPopupType == 1)
        {
            if (KFriendTools.GetCurrentFriendCount() < KFriendTools.GetMaxFriendCount())
            {
                KFriendTools.AddFriendRequest(this.addFriendType, this.friendId);
                if (addCallbackObject != null && addCallbackMethod != null)
                {
                    // DontRequireReceiver means a missing method on addCallbackObject raises no
                    // error. The callback fires only when the request was actually sent.
                    addCallbackObject.SendMessage(addCallbackMethod,SendMessageOptions.DontRequireReceiver);
                }
            }
            else
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_friend_31"), 0, 0, 0);
            }
        }
        else if (friendDetailPopupType == 2)
        {
            KFriendTools.DeleteFriendRequest(this.friendId);
        }
        else if (friendDetailPopupType == 3)
        {
            if (KFriendTools.GetCurrentFriendCount() < KFriendTools.GetMaxFriendCount())
            {
                KFriendTools.AcceptFriendRequest(this.friendId);
            }
            else
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_friend_31"), 0, 0, 0);
            }
        }

        // Every type closes here, including type 4, which performs no action of its own.
        Close();
    }

    public void CloseButtonClicked()
    {
        Close();
    }

    public override void Close()
    {
        // The close callback is sent before base.Close, and only when both the object and the
        // method name are set. All three button handlers end up here.
        if (closeCallbackObject != null && closeCallbackMethod != null)
        {
            closeCallbackObject.SendMessage(closeCallbackMethod,SendMessageOptions.DontRequireReceiver);
        }
        base.Close();
    }

    public void AssistHeroClicked()
    {
        if (showDatailData == null || canOpenHeroDetail == false)
        {
            return;
        }

        KPlayer tmpPlayer = new KPlayer();

        Dictionary<int, KCharacter> tmpHeroDictionary = new Dictionary<int, KCharacter>();
        KCharacter assistHero = null;

        if (KPersist.ContainsKey(showDatailData, "heroInfo"))
        {
            if (showDatailData["heroInfo"].IsArray == true)
            {
                KCharacter tmpHero = null;
                // Each hero is rebuilt and refreshed, then keyed by its id. A repeated id makes
                // Dictionary.Add throw. assistHero ends up as the last hero in the array.
                for (int i=0;i<showDatailData["heroInfo"].Count;i++)
                {
                    tmpHero = new KCharacter();
                    tmpHero.InitWithJson(showDatailData["heroInfo"][i]);
                    tmpHero.RefreshData();
                    tmpHeroDictionary.Add(tmpHero.id, tmpHero);
                    assistHero = tmpHero;
                }
            }
        }

        // This stops before assistHero is used when heroInfo is missing, is not an array, or is
        // empty.
        if (tmpHeroDictionary.Count == 0)
        {
            return;
        }

        tmpPlayer.heroes = tmpHeroDictionary;

        SortedDictionary<int, KEquipment> tmpEquipment = new SortedDictionary<int, KEquipment>();
        if (KPersist.ContainsKey(showDatailData, "heroEquipInfo") && showDatailData["heroEquipInfo"] != null)
        {
            // heroEquipInfo is forced to an array before iteration. Each equipment's effect is
            // applied to the temporary player holding the heroes above. A repeated equipment id
            // makes SortedDictionary.Add throw.
            showDatailData["heroEquipInfo"].SetJsonType(JsonType.Array);
            for (int i = 0; i < showDatailData["heroEquipInfo"].Count; i++)
            {
                KEquipment currentEquipment = new KEquipment(showDatailData["heroEquipInfo"][i]);
                tmpEquipment.Add(currentEquipment.id, currentEquipment);

                currentEquipment.ApplyEffect(tmpPlayer);
            }
        }

        // The id is overwritten only after the equipment effects are applied, so the dictionary
        // still holds the hero under its original key.
        assistHero.id = -2;
        KMainUI.OpenHeroWithHero(assistHero);
        Close();
    }
}

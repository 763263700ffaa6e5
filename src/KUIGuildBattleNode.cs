/*
 * Draws one guild battle area on the map and routes clicks on it. UpdateStatus hides the node's
 * shared status objects, then shows the ones that fit battle.statusType (1 sign-up, 2 and 3
 * preparation, 4 battle, 0 finished). What it shows also depends on whether the area is locked or
 * the battle closed, and on whether this is the area the player's guild joined. OnClick follows
 * the same state split and either invokes one of the callbacks given to InitWithBattleAndIndex or
 * shows a float message. InitWithBattleAndIndex must run first, because every other method reads
 * the stored battle and areaId.
 */
using UnityEngine;
public class KUIGuildBattleNode : MonoBehaviour {
    
    // guild area name
    public UILabel nodeName;

    // in sign in
    public GameObject signedLabel;

    // locked area
    public GameObject lockedLabel;

    // guild icon
    public UISprite guildIconSp;

    /// <summary>
    /// Shown during sign-up on each open area, but only while the player's guild has joined no
    /// area.
    /// </summary>
    public GameObject canSignObj;

    /// <summary>
    /// Shown in status 2 on the joined area only.
    /// </summary>
    public GameObject readyObj;

    public GameObject battleObj;

    public GameObject finishObj;

    /// <summary>
    /// Shown instead of the winner label when a finished area has no "top1" guild.
    /// </summary>
    public GameObject battlefinishObj;

    /// <summary>
    /// In status 4 before the final, this is shown on the joined area, while inBattleLabel is shown
    /// on the others.
    /// </summary>
    public GameObject shieldSp;


    /// <summary>
    /// Shows the two finalists while FinalLiveStatus is 1.
    /// </summary>
    public GameObject finalObj;

    /// <summary>
    /// Shown while FinalLiveStatus is 0.
    /// </summary>
    public GameObject beforeFinalObj;


    public UILabel guildGoldLabel;

    public UILabel memberGoldLabel;

    public UILabel rewardLabel;


    public UILabel startTimeLabel;

    public UILabel winnerLabel;

    public UILabel finishTipLabel;

    public UILabel inBattleLabel;

    public UILabel playerGuildLabel;


    public UILabel finalGuildLabel1;
    
    public UILabel finalGuildLabel2;

    public UISprite finalGuildSp1;

    public UISprite finalGuildSp2;


    //battle reward button 
    public GameObject rewardBtn;


    //DATA-----------------------------------------------------------
    bool canSignIn;

    /// <summary>
    /// Key into battle.areaInfo (as a string) and suffix of the localized area name key.
    /// </summary>
    int areaId;

    KGuildBattle battle;

    //callback
    System.Action<int> joinCallback;
    
    /// <summary>
    /// The ready and finish callbacks take no argument; the join and battle callbacks receive
    /// areaId.
    /// </summary>
    System.Action readyCallback;
    
    System.Action<int> battleCallback;
    
    System.Action finishCallback;

    /// <summary>
    /// Stores the battle, area id and four callbacks, then sets the area name and draws the current
    /// status. The *Clicked methods invoke the stored callbacks directly.
    /// </summary>
    public void InitWithBattleAndIndex(KGuildBattle  battle, int areaId, System.Action<int> joinCallback, System.Action readyCallback, System.Action<int> battleCallback, System.Action finishCallback) {

        this.battle = battle;
        this.areaId = areaId;
        this.joinCallback = joinCallback;
        this.readyCallback = readyCallback;
        this.battleCallback = battleCallback;
        this.finishCallback = finishCallback;
        

        //show info and hide
        nodeName.text = KConfig.Txt("ui_guildArea_" + areaId.ToString());
        // Draws the state for the battle's current stage right away, so the node is correct as
        // soon as it appears.
        UpdateStatus();
        
        
    }
    
    /// <summary>
    /// Shows first-place rewards for this area: guild gold from guildBonus.top1 and member gold
    /// from memberBonus.top1. When a key is missing, that label keeps its previous text.
    /// </summary>
    void ShowBonus() {
        rewardLabel.gameObject.SetActive(true);
        LitJson.JsonData bonus = battle.areaInfo[areaId.ToString()]["guildBonus"]["top1"];
        if (KPersist.ContainsKey(bonus, "guildGold")) {
            guildGoldLabel.text = bonus["guildGold"].ToString();
        }
        
        bonus = battle.areaInfo[areaId.ToString()]["memberBonus"]["top1"];
        if (KPersist.ContainsKey(bonus, "gold")) {
            memberGoldLabel.text = bonus["gold"].ToString();
        }
    }
    

    void OnClick() {

        
        // Clicks on locked areas, or on any area once the battle is closed, are ignored.
        if (battle.isClosed || battle.lockedArea.Contains(areaId))
            return;

        if (battle.statusType == 1) { // in signing
            // After the guild has joined one area, tapping a different area during sign-up does
            // nothing.
            if (battle.joinedAreaId == 0) { // not sign in
                JoinClicked();
            }
            else if (battle.joinedAreaId == areaId) {
                System.DateTime dt = battle.NextStatusBeginDateTime;
                // The weekday key is 56 plus DayOfWeek, which starts at Sunday=0, so a Wednesday
                // (3) reads ui_guildbt_59. Hour and minute are passed as raw DateTime fields.
                KMainUI.CreateFloatMsg(string.Format(KConfig.Txt("ui_guildbt_103"), KConfig.Txt("ui_guildbt_" +  (56 + (int)dt.DayOfWeek).ToString()), dt.Hour, dt.Minute));
            }
        }
        else if (battle.statusType == 2) { // in prepare
            // During status 2, the joined area triggers ready; the other areas show one message if
            // no area was joined and another if one was.
            if (areaId == battle.joinedAreaId) {
                ReadyClicked();
            }
            else if (battle.joinedAreaId == 0) {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_106"));
            }
            else {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_88"));
            }
        }
        else {
            // In status 3, 4 or 0, the joined area opens the battle view.
            if (battle.joinedAreaId == areaId) {
                BattleClicked();
            }
            else if (battle.FinalLiveStatus(areaId) > 0 && KPersist.ContainsKey(battle.areaInfo[areaId.ToString()], "finalMatchRoundId") && KPersist.AsInt(battle.areaInfo[areaId.ToString()]["finalMatchRoundId"]) > 0) {
                // Other areas open the battle view only while FinalLiveStatus is positive and the
                // area data has a finalMatchRoundId above 0.
                BattleClicked();
            }
            else {

                // In status 4 or 0, an area with no final match round id shows one message; every
                // other case falls through to the other message.
                if ((battle.statusType == 4 || battle.statusType == 0) && (!KPersist.ContainsKey(battle.areaInfo[areaId.ToString()], "finalMatchRoundId") || KPersist.AsInt(battle.areaInfo[areaId.ToString()]["finalMatchRoundId"]) == 0)) {
                    KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_115"));
                }
                else {
                    KMainUI.CreateFloatMsg(KConfig.Txt("ui_guildbt_107"));
                }
            }
        }   
    }
    
    /// <summary>
    /// Hides the shared status objects first, so a stage change leaves no leftovers, and then shows
    /// the set for the current stage. While battle is null, nothing is changed.
    /// </summary>
    public void UpdateStatus() {
        
        if (battle == null)
            return;

        signedLabel.SetActive(false);
        lockedLabel.SetActive(false);
        canSignObj.SetActive(false);
        readyObj.SetActive(false);
        finishObj.SetActive(false);
        
        rewardLabel.gameObject.SetActive(false);
        
        finishObj.SetActive(false);

        rewardBtn.SetActive(false);
        
        // Locked or closed areas show only the locked label and hide the battle panel.
        if (battle.isClosed || battle.lockedArea.Contains(areaId)) {
            lockedLabel.gameObject.SetActive(true);
            battleObj.SetActive(false);
        }
        else if (battle.statusType == 1) { // in signing period
            battleObj.SetActive(false);
            ShowBonus();
            
            // Once any area is joined, only that area shows the signed label. Until then, every
            // open area shows canSignObj.
            if (battle.joinedAreaId != 0) {
                signedLabel.SetActive(battle.joinedAreaId == areaId);
            }
            else {
                // show icon
                canSignObj.SetActive(true);
            }
        }
        else if (battle.statusType == 2) { // waiting prepare time
            battleObj.SetActive(false);
            if (battle.joinedAreaId != 0 && battle.joinedAreaId == areaId) {
                readyObj.SetActive(true);
            }
        }
        else if (battle.statusType == 3) { // prepare time
            battleObj.SetActive(false);
            // In status 3, only the joined area shows the battle panel. The final and pre-final
            // parts stay hidden, and the panel shows when the next stage begins.
            if (battle.joinedAreaId != 0 && battle.joinedAreaId == areaId) {
                playerGuildLabel.gameObject.SetActive(true);
                battleObj.SetActive(true);
                beforeFinalObj.gameObject.SetActive(false);
                finalObj.gameObject.SetActive(false);
                //show battle time
                System.DateTime dt = battle.NextStatusBeginDateTime;
                startTimeLabel.gameObject.SetActive(true);
                
                startTimeLabel.text = string.Format(KConfig.Txt("ui_guildbt_49"), KConfig.Txt("ui_guildbt_" + (56 + (int)dt.DayOfWeek).ToString()), dt.Hour, dt.Minute);
            }
            else {
                startTimeLabel.gameObject.SetActive(false);
            }
        }
        else if (battle.statusType == 4) { // battle
            startTimeLabel.gameObject.SetActive(false);


            //-----------------------
            // reward show
            int rewardFlag = battle.RewardStatus();
            if (areaId == battle.joinedAreaId)
            {
                if (rewardFlag > 1)
                {
                    rewardBtn.SetActive(true);
                    rewardBtn.GetComponent<UISprite>().spriteName = "UI_Icon04";
                }
                else if (rewardFlag == 1)
                {
                    rewardBtn.SetActive(true);
                    rewardBtn.GetComponent<UISprite>().spriteName = "UI_Icon05";
                }
            }
            //-----------------------


            if (areaId == battle.joinedAreaId) {
                playerGuildLabel.gameObject.SetActive(true);
            }
            else {
                playerGuildLabel.gameObject.SetActive(false);
            }
            // 2 means finished, 1 means the final is running, and 0 means before the final; any
            // other value leaves the final and pre-final panels as they were.
            int liveStatus = battle.FinalLiveStatus(areaId);

            if (liveStatus == 2) {
                // finish
                battleObj.SetActive(true);
                finalObj.SetActive(false);
                beforeFinalObj.SetActive(false);
                finishObj.SetActive(true);
                // While still in status 4, the first child of finishObj stays hidden for every
                // area.
                finishObj.transform.GetChild(0).gameObject.SetActive(false);
                // The winner is "top1" when present. A value of 0 shows battlefinishObj instead of
                // a name and icon.
                int winnerid = KPersist.ContainsKey(battle.areaInfo[areaId.ToString()], "top1")?
                    KPersist.AsInt(battle.areaInfo[areaId.ToString()]["top1"]): 0;

                if (winnerid == 0) {
                    winnerLabel.gameObject.SetActive(false);
                    winnerLabel.text = string.Empty;

                    battlefinishObj.gameObject.SetActive(true);
                }
                else {
                    winnerLabel.gameObject.SetActive(true);
                    battlefinishObj.gameObject.SetActive(false);

                    winnerLabel.text = battle.areaInfo[areaId.ToString()]["guildInfo"][winnerid.ToString()]["name"].ToString();
    				guildIconSp.spriteName = "guildIcon_" + battle.areaInfo[areaId.ToString()]["guildInfo"][winnerid.ToString()]["avatar"].ToString();
                }
                
            }
            else {
                battleObj.SetActive(true);
                if (liveStatus == 0) {
                    // before final
                    finalObj.SetActive(false);
                    beforeFinalObj.SetActive(true);
                    if (areaId == battle.joinedAreaId) {
                        inBattleLabel.gameObject.SetActive(false);
                        shieldSp.gameObject.SetActive(true);
                    }
                    else {
                        inBattleLabel.gameObject.SetActive(true);
                        shieldSp.gameObject.SetActive(false);
                    }
                    
                }
                else if (liveStatus == 1) {
                    // final
                    finalObj.SetActive(true);
                    beforeFinalObj.SetActive(false);

                    int id1 = KPersist.AsInt(battle.areaInfo[areaId.ToString()]["top1"]);
                    int id2 = KPersist.AsInt(battle.areaInfo[areaId.ToString()]["top2"]);

                    // An even finalMatchRoundId swaps the finalists, so round 2 puts top2 in slot
                    // 1 and top1 in slot 2.
                    if (KPersist.AsInt(battle.areaInfo[areaId.ToString()]["finalMatchRoundId"]) % 2 == 0) {
                        int tmp = id2;
                        id2 = id1;
                        id1 = tmp;
                    }


                    finalGuildSp1.spriteName = "guildIcon_" + battle.areaInfo[areaId.ToString()]["guildInfo"][id1.ToString()]["avatar"].ToString();
                    finalGuildLabel1.text = battle.areaInfo[areaId.ToString()]["guildInfo"][id1.ToString()]["name"].ToString();
                    
                    finalGuildSp2.spriteName = "guildIcon_" + battle.areaInfo[areaId.ToString()]["guildInfo"][id2.ToString()]["avatar"].ToString();
                    finalGuildLabel2.text = battle.areaInfo[areaId.ToString()]["guildInfo"][id2.ToString()]["name"].ToString();

                }

                
                
            }
            
        }
        else if (battle.statusType == 0) { // finish
            // In the finished stage, the panel is hidden and finishObj is shown, with its first
            // child visible only on the joined area.
            battleObj.SetActive(false);
            finishObj.SetActive(true);

            //-----------------------
            // reward show
            int rewardFlag = battle.RewardStatus();
            if (areaId == battle.joinedAreaId)
            {
                if (rewardFlag > 1)
                {
                    rewardBtn.SetActive(true);
                    rewardBtn.GetComponent<UISprite>().spriteName = "UI_Icon04";
                }
                else if (rewardFlag == 1)
                {
                    rewardBtn.SetActive(true);
                    rewardBtn.GetComponent<UISprite>().spriteName = "UI_Icon05";
                }
            }
            //-----------------------

            
            
            finishObj.transform.GetChild(0).gameObject.SetActive(areaId == battle.joinedAreaId);
            
            // Same winner handling as the finished-final case: "top1" supplies the winner's name
            // and icon, and its absence shows battlefinishObj.
            int winnerid = KPersist.ContainsKey(battle.areaInfo[areaId.ToString()], "top1")?
                KPersist.AsInt(battle.areaInfo[areaId.ToString()]["top1"]): 0;

            if (winnerid == 0) {
                winnerLabel.gameObject.SetActive(false);
                winnerLabel.text = string.Empty;

                battlefinishObj.gameObject.SetActive(true);
            }
            else {
                winnerLabel.gameObject.SetActive(true);
                battlefinishObj.gameObject.SetActive(false);

                winnerLabel.text = battle.areaInfo[areaId.ToString()]["guildInfo"][winnerid.ToString()]["name"].ToString();
                guildIconSp.spriteName = "guildIcon_" + battle.areaInfo[areaId.ToString()]["guildInfo"][winnerid.ToString()]["avatar"].ToString();
            }
            
        }
    }
    


    /// <summary>
    /// Sends this area's id to the join callback; OnClick calls it during sign-up when no area is
    /// joined yet.
    /// </summary>
    public void JoinClicked() {
        joinCallback (areaId);
    }
    
    public void ReadyClicked() {
        readyCallback();
    }
    
    public void BattleClicked() {
        // Sends this area's id to the battle callback, for the joined area or a live final.
        battleCallback(areaId);
    }
    
    public void FinishClicked() {
        finishCallback();
    }
}

/*
 * Shows the end-of-battle result popup and handles its buttons. One of SetStars, SetShutDown,
 * SetPvp or SetDiscovery chooses which of the star, raid and PVP containers is visible and sets
 * the result sprite. PrepareHeroFaces adds up to five hero faces under heroRoot. Leaving goes
 * through LoadMainUI, which either quits the battle scene or closes the popup and notifies the
 * page on top of the navigator. A repeat raid runs RaidAgain, then the StartRaid and LoadRaidData
 * coroutines, which share the raidStarted and isRaidOver flags; a mop-up either hands off to the
 * raid detail page or runs KPageRaidDetail.MopUp on the battle controller.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class KPopBattleWin : KUIPopup
{
    public enum BattleType
    {
        PVE,
        Raid,
        PVP,
    }
    public UISprite star1;
    public UISprite star2;
    public UISprite star3;
    public UILabel labelLv;
    public UILabel labelGold;
    public UILabel labelExp;
    public UILabel labelPvpP;
    public GameObject heroRoot;
    public GameObject dropRoot;
    public GameObject pfHeroFaceLvUp;
    public GameObject starsContainer;
    public GameObject raidContainer;
    public GameObject pvpContainer;
    public GameObject shutdownBg;
    public UIButton btnConfirm;
    public GameObject btnAddFriend;
    public UIButton btnReplay;
    public UIButton btnShare;
    public GameObject btnAgain;
    public GameObject btnAddInRaid;
    /// <summary>
    /// PrepareHeroFaces fills these three arrays with five slots each; slots beyond the number of
    /// owned heroes stay 0 or null.
    /// </summary>
    public int[] heroIds;
    public KUIHeroFaceLvUp[] heroFaceLvUps;
    public KUIHeroFace[] heroFaces;
    public UISprite effect;
    public UILabel lbPvpResult;
    public Color failColorTop;
    public Color failColorDown;
    public Color failColorEffect;
    
    public UILabel contributeLabel;
    public GameObject gainItems;
    public UILabel guildHonor;
    public UISprite spritePvpResult;
    public UISprite spriteRaidResult;

    public UIButton mopButton;
    /// <summary>
    /// LoadRaidData sets this when the server answers 16006, and StartRaid then shows
    /// raidDeadMessage instead of loading the battle. Nothing in this class sets it back to false.
    /// </summary>
    public bool isRaidOver = false;
    /// <summary>
    /// StartRaid clears this before each request, and LoadRaidData sets it only after a full
    /// successful response, so it tells StartRaid whether the request succeeded.
    /// </summary>
    private bool raidStarted = false;
    
    /// <summary>
    /// Only characters whose id is among the player's own heroes get a slot, in the dictionary's
    /// enumeration order. For example, seven owned characters fill slots 0–4 and the last two are
    /// skipped. Each face is made a child of its level-up widget and scaled down, and the grid is
    /// repositioned once at the end.
    /// </summary>
    public void PrepareHeroFaces(Dictionary<int, KCharacterController> characters)
    {
        heroIds = new int[5];
        heroFaceLvUps = new KUIHeroFaceLvUp[5];
        heroFaces = new KUIHeroFace[5];
		
        int id = 0;
        foreach (KeyValuePair<int, KCharacterController> kvp in characters) 
        {
            if (KPlayer.GetInstance().heroes.ContainsKey(kvp.Value.character.id)) 
            {
                // The limit is checked inside the owned-hero test, so the loop ends when it
                // reaches the sixth owned hero, not the sixth character.
                if(id >= 5) break;
                heroIds[id] = kvp.Value.character.id;
                heroFaceLvUps[id] = NGUITools.AddChild(heroRoot,pfHeroFaceLvUp).GetComponent<KUIHeroFaceLvUp>();
                heroFaces[id] = NGUITools.AddChild(heroFaceLvUps[id].gameObject,KPrefabSet.Instance().pfHeroFace).GetComponent<KUIHeroFace>();
                heroFaces[id].transform.localScale = new Vector3(0.75f,0.75f);
                heroFaceLvUps[id].transform.localScale = new Vector3(0.85f,0.85f);
                id ++;
            }
        }
        heroRoot.GetComponent<UIGrid>().Reposition();
    }
	
    /// <summary>
    /// Star 1 is never hidden. A grade of 2 hides only star 3, and a grade of 1 or less hides stars
    /// 2 and 3. Stars are only ever hidden here, so a later call with a higher grade does not show
    /// them again.
    /// </summary>
    public void SetStars(int grade){
        starsContainer.SetActive(true);
        raidContainer.SetActive(false);
        pvpContainer.SetActive(false);
        if(grade < 3) star3.gameObject.SetActive(false);
        if(grade < 2) star2.gameObject.SetActive(false);
    }

    public void SetShutDown(bool shutdown)
    {
        starsContainer.SetActive(false);
        pvpContainer.SetActive(false);
        raidContainer.SetActive(true);
        // The shutdown flag controls both the background and the sprite: true shows shutdownBg
        // with UI_Success, and false hides it and uses UI_Success2.
        shutdownBg.SetActive(shutdown);
        if(shutdown)
            spriteRaidResult.spriteName = "UI_Success";
        else
            spriteRaidResult.spriteName = "UI_Success2";
    }
    
    public void SetPvp(bool win, bool withDetail)
    {
        starsContainer.SetActive(false);
        pvpContainer.SetActive(true);
        raidContainer.SetActive(false);
        
        // The replay and share buttons are made visible but left disabled; nothing in this class
        // enables them.
        btnReplay.gameObject.SetActive(true);
        btnShare.gameObject.SetActive(true);
        btnReplay.isEnabled = false;
        btnShare.isEnabled = false;
        
        if(win)
            spritePvpResult.spriteName = "UI_Success";
        else
        {
            spritePvpResult.spriteName = "UI_Failure";
            lbPvpResult.gradientTop = failColorTop;
            lbPvpResult.gradientBottom = failColorDown;
        }
        
        // Without detail, the level row (two parents above labelLv) and the PVP points row are
        // hidden.
        if(withDetail){
        }else{
            labelLv.transform.parent.parent.gameObject.SetActive(false);
            labelPvpP.transform.parent.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Uses the PVP container but always hides the PVP points row. A loss shows UI_Success2 rather
    /// than UI_Failure, and the label gradient is left unchanged.
    /// </summary>
    public void SetDiscovery(bool win)
    {
        starsContainer.SetActive(false);
        pvpContainer.SetActive(true);
        raidContainer.SetActive(false);

        if(win)
            spritePvpResult.spriteName = "UI_Success";
        else
            spritePvpResult.spriteName = "UI_Success2";
        
        labelPvpP.transform.parent.gameObject.SetActive(false);
    }
    
    /// <summary>
    /// In the battle scene it only calls Quit on the battle controller and returns without closing
    /// the popup. Otherwise it closes the popup and then lets a PVP page or raid detail page on top
    /// of the navigator react to the result.
    /// </summary>
    public void LoadMainUI()
    {
        if (KBattleController.isInBattleScene())
        {
            KBattleController.instance.Quit();
            return;
        }    
        Close();
        if (KUIPage.navigator.Count > 0)
        {
            if (KUIPage.navigator.Peek() is KPagePVP)
            {
                KPagePVP pageTop = KUIPage.navigator.Peek() as KPagePVP;
                pageTop.UpdateWithBattleWin();
            }else if (KUIPage.navigator.Peek() is KPageRaidDetail)
            {
                KPageRaidDetail pageTop = KUIPage.navigator.Peek() as KPageRaidDetail;
                pageTop.MopResultClosed();
            }
        }
    }
    
    public void AddButtonClicked(){
        KFriendTools.PopupToAddFriend(gameObject,"AddFriendDown");   
    }
    
    public void ContinueButtonClicked(){
        KPageFormation.needAddFriendData = null;
        LoadMainUI();
    }    
    
    /// <summary>
    /// Callback named in AddButtonClicked. When both containers are active, btnAgain is chosen over
    /// btnAddFriend, and each direct child named Button2 in that container is disabled.
    /// </summary>
    public void AddFriendDown(){
        Transform t;
        GameObject btn = null;
        if(btnAddFriend.activeSelf)
            btn = btnAddFriend;
        if(btnAgain.activeSelf)
            btn = btnAgain;
        if(btn == null){
            return;
        }
        for(int i = 0 ; i < btn.transform.childCount; i ++){
            t = btn.transform.GetChild(i);
            switch(t.name){
            case "Button2":
                t.GetComponent<UIButton>().isEnabled = false;
                break;
            }
        }
    }
    
    public void ReplayButtonClicked(){
        KPageFormation.needAddFriendData = null;
        // The popup is closed before the replay starts.
        this.Close();   
        KPagePVP.ReplayPVPBattle();      
    }
    
    /// <summary>
    /// Sharing runs as a chain of named callbacks on this gameObject: the chat login calls
    /// PopupShareInput, and its input popup calls ShareReplay.
    /// </summary>
    public void ShareButtonClicked(){
        KChatTools.LoginChatWithOutOpenRoom(gameObject,"PopupShareInput");
    }
    
    public void PopupShareInput(){
        KPopupInputToShare.CreateAndPopupToInputShare(gameObject,"ShareReplay");
    }
    
    public void ShareReplay(){
        KPagePVP.SharePVPBattle();      
    }

    public void RaidAgain()
    {
        KBattleController ctrl = KBattleController.getInstance();
        
        // A repeat raid needs at least 5 stamina; below that, a stamina message is shown and
        // nothing starts.
        if(KPlayer.GetInstance().curStamina() < 5){
            KPopupBuyStamina.LackStaminaMessage();
            return;
        }
		
        // A pending level-up is shown first. The flag is cleared so the popup appears only once,
        // and the popup's button calls RaidAgain again, which then skips this branch and starts
        // the raid.
        if(ctrl.isPlayerLevelUp){
            KPopupPLvUp pop = NGUITools.AddChild(ctrl.popupRoot,KPrefabSet.Instance().pfPlayerLvUp).GetComponent<KPopupPLvUp>();
            pop.UpdateData(ctrl.prevPlayerLv, ctrl.prevPlayerExp);
            pop.Open();
            ctrl.isPlayerLevelUp = false;
            pop.btn.onClick.Add(new EventDelegate(this,"RaidAgain"));
            return;
        }
        
        KPageFormation.needAddFriendData = null;
        ctrl.ShowBlack();
        StartCoroutine(StartRaid());

    }
    
    /// <summary>
    /// Asks the server to start the saga with the currently selected formation. On success it
    /// writes the response into the static KStage battle state and the cached KRaid. Code 16006
    /// marks the raid as over; any other code that is not 200 stops without setting either flag.
    /// </summary>
    public IEnumerator LoadRaidData(){
        Hashtable param = new Hashtable();
        KConnectorApi api = new KConnectorApi();
        
        param["sagaId"] = KPageFormation.sagaId;
        param["formationId"] = KPlayer.GetInstance().formations[KStage.formationIndex].formationId;
        
        yield return api.Request("logic.sagaHandler.startSaga", param);
        KResponse<LitJson.JsonData> rs = api.LastResponse();
        
        if(rs.code == 16006){
            KDebug.Log("Error1");
            isRaidOver = true;
            yield break;
        }
        else if(rs.code != 200){
            KDebug.Log("Error2");
            yield break;
        }

        KPlayer.GetInstance().SetStamina(KPersist.AsInt(rs.data["stamina"]), KPersist.AsInt(rs.data["staminaUpTime"]));
        
        KStage.battleId = KPersist.AsInt(rs.data["battleId"]);
        // Without a waveDrop key, an empty JSON array is stored, so waveDrops is always replaced
        // and is an array even when there are no drops.
        if(rs.data.ContainsKey("waveDrop")){
            KStage.waveDrops = rs.data["waveDrop"];
        }else{
            LitJson.JsonData drops = new LitJson.JsonData();
            drops.SetJsonType(LitJson.JsonType.Array);
            KStage.waveDrops = drops;
        }
        KStage.bonus = rs.data["bonusList"];
        KStage.mode = KStage.Mode.RAID;
        KRaid raid = KPlayer.GetInstance().raids[KPageFormation.sagaId];
        // The wave data comes from the locally cached raid boss, not from the response.
        KStage.waveData = raid.boss.BattleJson();
        // The magic values are updated only when the response carries them. InitBuffs runs in
        // either case, using whatever values the raid already holds.
        if(KPersist.ContainsKey(rs.data, "attackMagic"))
        {
            raid.attackMagic = KPersist.AsInt(rs.data["attackMagic"]);
            raid.atkMagicTime = KPersist.AsInt(rs.data["atkMagicTime"]);
        }
        if (KPersist.ContainsKey(rs.data, "defenceMagic"))
        {
            raid.defenceMagic = KPersist.AsInt(rs.data["defenceMagic"]);
            raid.defMagicTime = KPersist.AsInt(rs.data["defMagicTime"]);
        }
        raid.InitBuffs();
        KStage.raidBossHp = new KEInt(KPersist.AsInt(rs.data["hp"]));
        // These flags are set last, so only a response that was read in full marks the raid as
        // started.
        KPageFormation.isRepeatRaid = true;
        raidStarted = true;
    }
    
    public IEnumerator StartRaid()
    {
        // Clearing the flag first stops a true value left from an earlier run from loading the
        // scene after a failed request.
        raidStarted = false;
        yield return StartCoroutine(LoadRaidData());
        if(!isRaidOver){
            // A start that failed with a code other than 16006 does not load the scene.
            if(raidStarted){
                KBattleController.instance = null;
                Application.LoadLevel("Battle");
            }
        }else{
            raidDeadMessage();
        }
    }
    
    /// <summary>
    /// Callback passed to KPageRaidDetail.MopUp. A level-up is recorded only when none is already
    /// pending, so an earlier pending level and exp are kept. maxStBefore is stored in
    /// prevPlayerExp.
    /// </summary>
    private void MopDone(LitJson.JsonData d, bool hasLvUp, int lvBefore, int maxStBefore){
        Close();
        if(hasLvUp && !KBattleController.getInstance().isPlayerLevelUp)
        {
            KBattleController.getInstance().isPlayerLevelUp = hasLvUp;
            KBattleController.getInstance().prevPlayerLv = lvBefore;
            KBattleController.getInstance().prevPlayerExp = maxStBefore;
        }
    }
	
    public void MopClicked()
    {
        // When the raid detail page is on top, the popup closes and that page runs its own mop-up.
        // Otherwise the mop-up needs 5 stamina and runs here.
        if (KUIPage.navigator.Count > 0 && KUIPage.navigator.Peek() is KPageRaidDetail)
        {
            Close();
            (KUIPage.navigator.Peek() as KPageRaidDetail).MopClicked();
        }
        else
        {
            if(KPlayer.GetInstance().curStamina() < 5){
                KPopupBuyStamina.LackStaminaMessage();
                return;
            }
            int mopPayCnt = 0;
            // A missing mop-up item, or a raidCount below 1, means the sweep costs mopPayCnt ×
            // raidMopUpPrice gems. For example, a price of 20 costs 20.
            if(KPlayer.GetInstance().MopUpItem() == null || KPlayer.GetInstance().MopUpItem().itemCount < 1)
                mopPayCnt = 1;
            // A paid sweep first asks for confirmation; the price replaces {0} in ui_quest_19, and
            // confirming calls MopUpWithBuy.
            if(mopPayCnt > 0) {
                KPopupMessage popupMessage = KPopupMessage.Create(string.Empty,KConfig.Txt("ui_quest_19").Replace("{0}",(mopPayCnt*KConfig.raidMopUpPrice).ToString()));
                EventDelegate confirmcb = new EventDelegate(this, "MopUpWithBuy");
                popupMessage.AddCancelButton(null, null);
                popupMessage.AddConfirmButton(confirmcb,null,true);
                popupMessage.RepositionButtons();
                popupMessage.Open();
                return;
            }
            KBattleController ctrl = KBattleController.getInstance();
            // The coroutine runs on the battle controller, and MopDone is called back when it
            // finishes.
            ctrl.StartCoroutine(KPageRaidDetail.MopUp(0,KPlayer.GetInstance().raids[KPageFormation.sagaId], MopDone,ctrl, transform.parent.gameObject, ctrl.pfPopupWin, ctrl.battleView.itemIconEffect));
        }
    }
	
    private void MopUpWithBuy()
    {        
        // The player's soul is checked against one price. If it is too low, an error message is
        // shown and no mop-up starts.
        if(KPlayer.GetInstance().soul >= KConfig.raidMopUpPrice)
        {
            KBattleController ctrl = KBattleController.getInstance();
            // Differs from the item path in MopClicked only in passing 1 instead of 0 as the first
            // argument.
            ctrl.StartCoroutine(KPageRaidDetail.MopUp(1,KPlayer.GetInstance().raids[KPageFormation.sagaId], MopDone, ctrl, transform.parent.gameObject, ctrl.pfPopupWin, ctrl.battleView.itemIconEffect));
        }
        else
        {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_player_27"), false, null, null, null);
        }
    }
    
    /// <summary>
    /// Builds a message popup under the main UI root with the ui_raid_64 text and a confirm button
    /// that has no callback.
    /// </summary>
    void raidDeadMessage()
    {
        KPopupMessage pop = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupMessage).GetComponent<KPopupMessage>();
        
        pop.labelTitle.text = KConfig.Txt("ui_hero_18");
        pop.labelContent.text = KConfig.Txt("ui_raid_64");
        //add button to confirmBox
        pop.AddConfirmButton(null, null,true);
        pop.Open();

    }
}

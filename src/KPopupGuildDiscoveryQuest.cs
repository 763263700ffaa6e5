/*
 * Shows one guild discovery node in a popup and runs whatever action that node's type and status
 * allow. OpenWithNodeId loads the node into dNode, and UpdateInfos fills the labels, hero icons
 * and empty hero slots from it. The confirm button leads one of three ways: types 1 and 4 go
 * through a stamina check and a node lock to the formation screen; types 2 and 3 open a hero
 * selection popup whose picks are sent to start the node; finished nodes open or show their box.
 * Server replies come back to methods named by string, and most of them re-run UpdateInfos and
 * refresh the discovery map. Update polls the lock owner each frame and, for type 3, the finish
 * time.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;

/// <summary>
/// The static HeroSlotNotEnoughCallback and NodeIsOutOfDate find an open instance through
/// popupStack and forward the request to it, so they act only while this popup is on the stack.
/// </summary>
public class KPopupGuildDiscoveryQuest : KUIPopup
{
    /// <summary>
    /// Set only by OpenWithNodeId; every other method, Update included, reads it without a null
    /// check, so the popup has to be opened through that method.
    /// </summary>
    private KDiscoveryNode dNode; // 当前层点的数据
    public UILabel popupTitle; // 上方title
    public UILabel taskTitle; // title下面的文字框区域
    public UILabel lockPlayerName;  //挑战锁定 玩家的名字
    public UILabel limitPlayerStatus; //显示需要出战几个英雄的label
    public UILabel costStamina; //需要消耗体力的label
    public UILabel confirmBtnLabel; //确定按钮的文字
    public UILabel task3Status;  //任务3 的状态文字显示
    public UILabel detailButtonLabel; // 详细按钮文字
    public UILabel rewardDesLabel; // 点击宝箱打开奖励的提示文字

    public UIButton confirmBtn; //用于onclick委托
    public UIButton closeBtn; //用于onclick委托 和 复制button的高度至上方title

    public UISprite successFlag; // 为完成的对号slot

    public GameObject lockPlayerInfo; //显示挑战锁定的玩家的gameobject
    public UIScrollView scrollView; //人物列表的scrollview
    public UIGrid heroList; // 放人物icon的瓶子

    /// <summary>
    /// Gets the popup panel depth plus 2 in OpenWithNodeId, one above the hero list scroll view.
    /// </summary>
    public UIPanel upScrollView;
    /// <summary>
    /// Keyed by hero id from the dictionary given to ShowHeros; its Count is subtracted from the
    /// slot count to decide how many empty slots to add.
    /// </summary>
    private Dictionary<int, KUIHeroFace> heroIcons = new Dictionary<int, KUIHeroFace>(); //hero动态列表
    /// <summary>
    /// Holds only the empty placeholder slots; ShowHeros destroys and rebuilds them on each call.
    /// </summary>
    private List<GameObject> heroSlots = new List<GameObject>(); //所有初始化的空英雄slot列表

    /// <summary>
    /// Set once the type 3 finish request is sent and never reset, so that request goes out only
    /// once per popup instance, even though Update sees the expired timer on every frame until the
    /// reply changes the node status.
    /// </summary>
    private bool calledFinish;

    /// <summary>
    /// Refreshed in UpdateInfos; when true it sends both UpdateInfos and ConfirmButtonClicked to
    /// the "view box reward" branch, even while nodeStatus is still 2.
    /// </summary>
    private bool isOpenedBox;

    public void OpenWithNodeId(string nId)
    {
        // If no node is found, the method returns before Open, so the popup stays closed and dNode
        // stays null.
        dNode = KDiscoveryNode.GetNodeWithId(nId, 1);
        if(dNode == null)
        {
            return;
        }
        //加载内容
        UpdateInfos();

        // Labels are filled before Open, so the popup shows its content as soon as it appears.
        Open();

        //设置scroll view depth
        var depth = GetComponent<UIPanel>().depth;
        // The child panels need a higher depth than the popup panel to draw above it. For example,
        // a popup depth of 10 gives the hero list 11 and the upper panel 12.
        scrollView.GetComponent<UIPanel>().depth = depth + 1;
        upScrollView.depth = depth + 2;
    }

    public void ConfirmButtonClicked()
    {
        // Status 0 of any type, or status 1 of any type except 3, starts the node action: types 1
        // and 4 challenge, and types 2 and 3 pick heroes. Status 1 of type 3 is a running timed
        // task, so the button only closes the popup. A type outside 1 to 4 does nothing here.
        if(dNode.nodeStatus == 0 || (dNode.nodeStatus == 1 && dNode.nodeType != 3))
        {
            if(dNode.nodeType == 1)
            {
                ApplyToChallenge();
            }
            else if(dNode.nodeType == 2)
            {
                PopupToSelectHero();
            }
            else if(dNode.nodeType == 3)
            {
                PopupToSelectHero();
            }
            else if(dNode.nodeType == 4)
            {
                ApplyToChallenge();
            }
        }
        else if(dNode.nodeStatus == 1)
        {
            if(dNode.nodeType == 3)
            {
                Close();  //直接关闭 等待时间到时 才调用api
            }
        }
        else if(dNode.nodeStatus == 2 && !isOpenedBox) //完成 且未开宝箱
        {
            GuildOpenBox();
        }
        else if(dNode.nodeStatus == 3 || isOpenedBox) //完成 且已开宝箱
        {
            ShowBoxBonus();
        }
    }

    public void DetailButtonClicked()
    {
        // Types 1 and 4 ask for the damage ranking, which arrives in GetDamageRankListCallback by
        // name. Type 3 opens the delay task detail. Type 2 has no action, and UpdateInfos hides
        // the detail label for it.
        if(dNode.nodeType == 1 || dNode.nodeType == 4)
        {
            KGuildDiscoveryTools.GetDamageRankList(dNode.nodeId, gameObject, "GetDamageRankListCallback");
        }
        else if(dNode.nodeType == 3)
        {
            // The detail popup is added under the main UI object, not under this popup, so closing
            // this popup leaves it in place.
            KPopupDiscoveryDelayTaskDetail subpop = NGUITools.AddChild(KMainUI.Instance().gameObject, KPrefabSet.Instance().pfPopupDiscoveryDelayTaskDetail).GetComponent<KPopupDiscoveryDelayTaskDetail>();
            subpop.OpenWithNode(dNode.nodeId, dNode.discoveryType);
            // 挑战详情弹出
        }
    }

    /// <summary>
    /// Hides every optional widget and resets the title colour and detail label first, then each
    /// type and status branch turns on only what it needs. Because of that reset, calling it again
    /// after a server reply leaves nothing from the previous state. A type outside 1 to 4 ends with
    /// only the title, task title colour and detail label set.
    /// </summary>
    public void UpdateInfos()
    {

        popupTitle.text = KConfig.Txt("ui_discovery_41");

        lockPlayerInfo.gameObject.SetActive(false); //显示挑战锁定的玩家的gameobject
        successFlag.gameObject.SetActive(false); //显示挑战是否通过
        limitPlayerStatus.gameObject.SetActive(false); //显示英雄出战数量要求
        costStamina.gameObject.SetActive(false); //显示挑战消耗体力
        task3Status.gameObject.SetActive(false); //0状态显示英雄状态
        heroList.gameObject.SetActive(false); //放人物icon的瓶子

        // The task title colour is reset here because type 3 status 1 paints it white and a later
        // call may land on another status.
        taskTitle.color = new Color(0.92941177f, 0.7529412f, 0.42745098f);
        detailButtonLabel.gameObject.SetActive(true);
        detailButtonLabel.text = KConfig.Txt("ui_discovery_92");

        rewardDesLabel.gameObject.SetActive(false);

        // Read before the branches, since each status 2 and 3 branch below depends on it.
        isOpenedBox = KGuildDiscoveryTools.CheckHasOpenBox(dNode.nodeId);

        if(dNode.nodeType == 1)
        {
            taskTitle.text = KConfig.Txt("ui_discovery_73"); //出战小队最高伤害
            // Types 1 and 4 show GetTaskHeros with hp bars; types 2 and 3 show taskUsingHeros with
            // no bars.
            ShowHeros(dNode.GetTaskHeros(), true);

            if(dNode.nodeStatus == 0)
            {
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_63"); // "挑战"
                costStamina.gameObject.SetActive(true);
                costStamina.text = string.Format(KConfig.Txt("ui_discovery_57"), KGuildDiscoveryTools.GetCostWithNodeId(dNode.nodeId)); //"本次挑战消耗的体力"
            }
            else if(dNode.nodeStatus == 1)
            {
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_63"); // "挑战"
                costStamina.gameObject.SetActive(true);
                costStamina.text = string.Format(KConfig.Txt("ui_discovery_57"), KGuildDiscoveryTools.GetCostWithNodeId(dNode.nodeId)); //"本次挑战消耗的体力"
            }
            else if(dNode.nodeStatus == 2 && !isOpenedBox) //完成 且未开宝箱
            {
                successFlag.gameObject.SetActive(true);
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_14"); // "打开宝箱"
                rewardDesLabel.gameObject.SetActive(true);
                rewardDesLabel.text = KConfig.Txt("ui_discovery_100"); //"点击宝箱查看获得的公会资源"
            }
            else if(dNode.nodeStatus == 3 || isOpenedBox) //完成 且已开宝箱
            {
                successFlag.gameObject.SetActive(true);
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_15"); // "查看宝箱奖励"
                rewardDesLabel.gameObject.SetActive(true);
                rewardDesLabel.text = KConfig.Txt("ui_discovery_100"); //"点击宝箱查看获得的公会资源"
            }
        }
        else if(dNode.nodeType == 2)
        {
            taskTitle.text = GetTaskTitleString(); //出战小队最低条件
            ShowHeros(dNode.taskUsingHeros, false);

            limitPlayerStatus.gameObject.SetActive(true);
            detailButtonLabel.gameObject.SetActive(false);
            var nowHeroCount = dNode.taskUsingHeros.Count;
            int needHeroCount = dNode.GetTaskNeedHeroCount();
            // Shows the heroes already sent against those needed, for example 1 and 3.
            limitPlayerStatus.text = string.Format(KConfig.Txt("ui_discovery_65"), nowHeroCount, needHeroCount); //一起挑战的玩家

            if(dNode.nodeStatus == 0)
            {
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_62"); //"派遣出战小队"
            }
            else if(dNode.nodeStatus == 1)
            {
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_62"); //"派遣出战小队"
            }
            else if(dNode.nodeStatus == 2 && !isOpenedBox) //完成 且未开宝箱
            {
                successFlag.gameObject.SetActive(true);
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_14"); // "打开宝箱"
                rewardDesLabel.gameObject.SetActive(true);
                rewardDesLabel.text = KConfig.Txt("ui_discovery_100"); //"点击宝箱查看获得的公会资源"
            }
            else if(dNode.nodeStatus == 3 || isOpenedBox) //完成 且已开宝箱
            {
                successFlag.gameObject.SetActive(true);
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_15"); // "查看宝箱奖励"
                rewardDesLabel.gameObject.SetActive(true);
                rewardDesLabel.text = KConfig.Txt("ui_discovery_100"); //"点击宝箱查看获得的公会资源"
            }
        }
        else if(dNode.nodeType == 3)
        {
            taskTitle.text = GetTaskTitleString(); //出战小队最低条件
            ShowHeros(dNode.taskUsingHeros, false);

            limitPlayerStatus.gameObject.SetActive(true);

            var nowHeroCount = dNode.taskUsingHeros.Count;
            var needHeroCount = dNode.GetTaskNeedHeroCount();

            // For type 3 the count label text is set per status; the finished statuses replace it
            // with the success and failure counts from Type3FinishStatus.
            if(dNode.nodeStatus == 0)
            {
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_61"); //"派遣小队探索任务"
                limitPlayerStatus.text = string.Format(KConfig.Txt("ui_discovery_66"), nowHeroCount, needHeroCount); // "这次珍贵的调查需要3名英雄参与
            }
            else if(dNode.nodeStatus == 1)
            {
                // White marks the running countdown; GetTaskTitleString sets the same colour and
                // the start of UpdateInfos resets it.
                taskTitle.color = Color.white;
                confirmBtnLabel.text = KConfig.Txt("23_confirm"); //"确定"
                limitPlayerStatus.text = string.Format(KConfig.Txt("ui_discovery_66"), nowHeroCount, needHeroCount); // "这次珍贵的调查需要3名英雄参与

            }
            else if(dNode.nodeStatus == 2 && !isOpenedBox) //完成 且未开宝箱
            {
                successFlag.gameObject.SetActive(true);
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_14"); // "打开宝箱"
                limitPlayerStatus.text = Type3FinishStatus();
                rewardDesLabel.gameObject.SetActive(true);
                rewardDesLabel.text = KConfig.Txt("ui_discovery_100"); //"点击宝箱查看获得的公会资源"
            }
            else if(dNode.nodeStatus == 3 || isOpenedBox) //完成 且已开宝箱
            {
                successFlag.gameObject.SetActive(true);
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_15"); // "查看宝箱奖励"
                rewardDesLabel.gameObject.SetActive(true);
                rewardDesLabel.text = KConfig.Txt("ui_discovery_100"); //"点击宝箱查看获得的公会资源"
                limitPlayerStatus.text = Type3FinishStatus();
            }
        }
        else if(dNode.nodeType == 4)
        {
            // Type 4 fills the popup the same way as type 1.
            taskTitle.text = KConfig.Txt("ui_discovery_73"); //出战小队最高伤害
            ShowHeros(dNode.GetTaskHeros(), true);

            if(dNode.nodeStatus == 0)
            {
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_63"); // "挑战"
                costStamina.gameObject.SetActive(true);
                costStamina.text = string.Format(KConfig.Txt("ui_discovery_57"), KGuildDiscoveryTools.GetCostWithNodeId(dNode.nodeId)); //"本次挑战消耗的体力"
            }
            else if(dNode.nodeStatus == 1)
            {
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_63"); // "挑战"
                costStamina.gameObject.SetActive(true);
                costStamina.text = string.Format(KConfig.Txt("ui_discovery_57"), KGuildDiscoveryTools.GetCostWithNodeId(dNode.nodeId)); //"本次挑战消耗的体力"
            }
            else if(dNode.nodeStatus == 2 && !isOpenedBox) //完成 且未开宝箱
            {
                successFlag.gameObject.SetActive(true);
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_14"); // "打开宝箱"
                rewardDesLabel.gameObject.SetActive(true);
                rewardDesLabel.text = KConfig.Txt("ui_discovery_100"); //"点击宝箱查看获得的公会资源"
            }
            else if(dNode.nodeStatus == 3 || isOpenedBox) //完成 且已开宝箱
            {
                successFlag.gameObject.SetActive(true);
                confirmBtnLabel.text = KConfig.Txt("ui_discovery_15"); // "查看宝箱奖励"
                rewardDesLabel.gameObject.SetActive(true);
                rewardDesLabel.text = KConfig.Txt("ui_discovery_100"); //"点击宝箱查看获得的公会资源"
            }
        }

    }

    /// <summary>
    /// Clears the grid, the icon map and the earlier empty slots before rebuilding, so it can be
    /// called again safely. Types 1 and 4 get one slot per hero and so no empty slots. Types 2 and
    /// 3 get as many slots as the task needs, and the missing heroes become clickable empty slots;
    /// for example, 3 needed and 1 sent gives 1 icon and 2 empty slots.
    /// </summary>
    public void ShowHeros(Dictionary<int, KCharacter> hs, bool needCheckStatus)
    {
        KUIWindow.EmptyGrid(heroList);
        heroIcons.Clear();

        foreach(GameObject v in heroSlots)
        {
            // Unity's Destroy is deferred to the end of the frame, so the slot is detached first
            // to keep it out of the grid when Reposition runs at the end of this call.
            v.transform.parent = null;
            Destroy(v);
        }
        heroSlots.Clear();

        heroList.gameObject.SetActive(true);

        // This starting value of 5 is overwritten by every branch below.
        int showHeroSlotCount = 5;
        if(dNode.nodeType == 1 || dNode.nodeType == 4)
        {
            showHeroSlotCount = hs.Count;
        }
        else if(dNode.nodeType == 2 || dNode.nodeType == 3)
        {
            showHeroSlotCount = dNode.GetTaskNeedHeroCount();
        }
        else
        {
            showHeroSlotCount = hs.Count; // 一产生就有英雄
        }

        // Up to five slots put the grid at y 10; more than five raise it to y 50.
        if(showHeroSlotCount <= 5)
        {
            var pos = heroList.transform.localPosition;
            heroList.transform.localPosition = new Vector3(pos.x, 10, pos.z);
        }
        else
        {
            var pos = heroList.transform.localPosition;
            heroList.transform.localPosition = new Vector3(pos.x, 50, pos.z);
        }

        foreach(var kv in hs)
        {
            KUIHeroFace heroFace = null;
            heroFace = NGUITools.AddChild(heroList.gameObject, KPrefabSet.Instance().pfHeroFace).GetComponent<KUIHeroFace>();
            heroFace.transform.localScale = new Vector3(0.8f, 0.8f, 1);
            // The dictionary keys are unique, so each hero id maps to exactly one icon.
            heroIcons[kv.Key] = heroFace;
            heroFace.Init(kv.Value, false);
            heroFace.SetName(null); // null  通过英雄名字显示英雄name
            if(kv.Value.Name() != null)
            {
                heroFace.SetName(kv.Value.Name());
            }

            if(needCheckStatus)
            {
                // Current hp over total max hp, for example 300 / 1200 = 0.25.
                float healthPercent = (float)kv.Value.hp.Value / (float)kv.Value.Att_Max_Hp.Total();
                float staminaPercent = (float)kv.Value.hp.Value / (float)kv.Value.Att_Max_Hp.Total();
                heroFace.SetStatus(true, healthPercent, staminaPercent);
                // Only hp of exactly 0 marks the hero unavailable with a message; any other value
                // leaves it usable.
                if(kv.Value.hp.Value == 0)
                {
                    heroFace.SetUnabelForUse(false, KConfig.Txt("ui_discovery_39"));
                }
                else
                {
                    heroFace.SetUnabelForUse(true, null);
                }

            }
            else
            {
                heroFace.SetStatus(false, 0, 0); //关闭 狗粮，和能量条显示
            }

        }

        // heroIcons does not change inside this loop, so it adds slot count minus icon count empty
        // slots, and none when the icons already fill or pass the slot count.
        for(int x = 0; x < showHeroSlotCount - heroIcons.Count; x++)
        {
            GameObject slot = NGUITools.AddChild(heroList.gameObject, KPrefabSet.Instance().pfDiscoveryHeroEmptySlotRect).gameObject;
            heroSlots.Add(slot);
            UISprite bgSprite = slot.GetComponentInChildren<UISprite>();
            if(bgSprite != null)
            {
                // A click on an empty slot calls PopupToSelectHero on this object by name, and the
                // drag component lets the slot scroll the hero list. AddMissingComponent keeps a
                // prefab that already has either component from getting a second one.
                KUIEventOnClick heroEvent = NGUITools.AddMissingComponent<KUIEventOnClick>(bgSprite.gameObject);
                heroEvent.callbackObj = gameObject;
                heroEvent.callbackFunc = "PopupToSelectHero";

                UIDragScrollView dragScrview = NGUITools.AddMissingComponent<UIDragScrollView>(bgSprite.gameObject);
                dragScrview.scrollView = scrollView;
            }
        }

        // Repositioned once, after all icons and slots have been added.
        heroList.Reposition();
    }

    /// <summary>
    /// Checks in a set order: stamina first, which shows a message and stops (for example a cost of
    /// 10 against 8 stamina); then the local lock flag; only then the server lock request.
    /// </summary>
    public void ApplyToChallenge()
    {
        int needStanina = KGuildDiscoveryTools.GetCostWithNodeId(dNode.nodeId);
        if(needStanina > KGuildDiscoveryTools.GetGuildDiscoveryStamina())
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_54"), 0, 0);
            return;
        }

        if(dNode.CheckIsLock())
        {
            NodeIsLocked();
        }
        else
        {
            // The server answer arrives in ApplyToChallengeApi by name.
            KGuildDiscoveryTools.GetNodeLock(dNode.nodeId, gameObject, "ApplyToChallengeApi");
        }
    }

    public void ApplyToChallengeApi(object o)
    {
        // A response without boolSuccess does nothing, and the popup stays open.
        var responseData = (LitJson.JsonData) o;
        if(KPersist.ContainsKey(responseData, "boolSuccess"))
        {
            // True means this player got the lock, so the challenge goes ahead; false is handled
            // like a node locked by someone else.
            var locked = KPersist.AsBool(responseData["boolSuccess"]);
            if(locked)
            {
                GoToChallenge();
            }
            else
            {
                NodeIsLocked();
            }
        }

    }

    /// <summary>
    /// Shows the locked message and refreshes the map; the popup stays open.
    /// </summary>
    public void NodeIsLocked()
    {
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_69"), 0, 0);
        KMainUI.Instance().pgGuildDiscovery.UpdateGuildDiscoveryMap();
    }

    public void GoToChallenge()
    {
        // Clears the non-guild challenge id so that only the guild node id is set when the
        // formation screen opens with this battle type.
        KDiscoveryTools.challengeNodeId = null;

        KGuildDiscoveryTools.challengeNodeId = dNode.nodeId;
        KPageFormation.battleType = KPageFormation.BattleType.discovery;
        KMainUI.OpenFormation(103);
        Close();
    }

    /// <summary>
    /// Opens hero selection for the heroes still missing, need minus sent; for example 3 needed and
    /// 1 sent allows 2. Each hero costs 1. FilterHero limits who can be picked, and CostString and
    /// StaminaCheck price the selection. The result comes back to SelectHeroDown by name. Both the
    /// confirm button and empty slot clicks call this.
    /// </summary>
    public void PopupToSelectHero()
    {
        var nowHeroCount = dNode.taskUsingHeros.Count;
        var needHeroCount = dNode.GetTaskNeedHeroCount();
        var remanCount = needHeroCount - nowHeroCount;

        var cost = 1; //消耗1个状态好的英雄
        // Default text; types 2 and 3 replace it below.
        string tipTitle = KConfig.Txt("ui_discovery_59"); // 这次珍贵的调查需要1名英雄参与
        if(dNode.nodeType == 2)
        {
            tipTitle = KConfig.Txt("ui_discovery_58"); // 出战小队派遣到这里需要至少1名英雄
        }
        else if(dNode.nodeType == 3)
        {
            tipTitle = KConfig.Txt("ui_discovery_59"); // 这次珍贵的调查需要1名英雄参与
        }

        string usedTitle = string.Format(KConfig.Txt("ui_discovery_60"), remanCount); // 尚未有足够的成员加入小队

        //custom confirm button
        string confirmButtonText = KConfig.Txt("23_confirm"); // 确认

        KPopupDiscoverySelectHero.FilterHero filterFunc = FilterHero;
        KPopupDiscoverySelectHero.CostString costFunc = CostString;
        KPopupDiscoverySelectHero.StaminaCheck stamCheckFunc = StaminaCheck;

        var sh = NGUITools.AddChild(KMainUI.UIRoot().gameObject, KPrefabSet.Instance().pfPopupDiscoverySelectHero).GetComponent<KPopupDiscoverySelectHero>();
        sh.ShowWithSetting(remanCount, cost, gameObject, "SelectHeroDown", tipTitle, usedTitle, confirmButtonText, filterFunc, costFunc, stamCheckFunc);

    }

    /// <summary>
    /// An empty selection sends nothing. Otherwise it builds the start request: stageId is the node
    /// id, and heroes holds one entry per picked id with its four attribute totals. Every id has to
    /// be a key in the player heroes dictionary, because the indexer throws for a missing key.
    /// </summary>
    public void SelectHeroDown(List<int> hList)
    {

        if(hList.Count <= 0)
        {
            return;
        }

        var apiData = new Hashtable();
        apiData["stageId"] = dNode.nodeId;

        var listData = new List<Hashtable>();
        Hashtable one = null;
        for(int i = 0; i < hList.Count; i++)
        {
            one = new Hashtable();
            one["heroId"] = hList[i];

            var his = KPlayer.Instance().heroes[hList[i]];
            one["strength"] = his.Att_Str.Total();
            one["constitution"] = his.Att_Con.Total();
            one["dexterity"] = his.Att_Dex.Total();
            one["intelligence"] = his.Att_Int.Total();
            listData.Add(one);
        }

        apiData["heroes"] = listData;

        // The reply arrives in GuildStartNodeCallback by name.
        KGuildDiscoveryTools.StartOneNode(dNode.nodeId, apiData, gameObject, "GuildStartNodeCallback");
    }

    /// <summary>
    /// Dead heroes and heroes already in use are rejected for every type. Type 2 checks the task
    /// conditions, type 3 checks hp use and rarity, and any other type rejects every hero.
    /// </summary>
    public bool FilterHero(KCharacter hero)
    {
        if(KGuildDiscoveryTools.CheckHeroIdDead(hero.heroId))
        {
            return false;
        }

        if(KGuildDiscoveryTools.CheckHeroIsUsing(hero.heroId))
        {
            return false;
        }

        if(dNode.nodeType == 2)
        {
            if(dNode != null && dNode.rivalData != null && KPersist.ContainsKey(dNode.rivalData, "task") && KPersist.ContainsKey(dNode.rivalData["task"], "condition"))
            {

                var taskData = dNode.rivalData["task"]["condition"];

                // The condition object is iterated as an IOrderedDictionary to get key and value
                // pairs; keys this code does not know are skipped, and no conditions at all means
                // any hero passes.
                foreach(System.Collections.DictionaryEntry kv in (System.Collections.Specialized.IOrderedDictionary)taskData)
                {
                    var key = kv.Key.ToString();

                    var mi = 0;
                    var ma = 0;

                    if(key.Equals("strength"))
                    {
                        // Int32.Parse throws if the condition value is not an integer string.
                        mi = Int32.Parse(kv.Value.ToString());
                        ma = hero.Att_Str.Total();
                        // Each stat condition is a minimum; for example strength 50 against a hero
                        // total of 48 rejects the hero.
                        if(ma < mi)
                        {
                            return false;
                        }
                    }
                    else if(key.Equals("dexterity"))
                    {
                        mi = Int32.Parse(kv.Value.ToString());
                        ma = hero.Att_Dex.Total();
                        if(ma < mi)
                        {
                            return false;
                        }
                    }
                    else if(key.Equals("intelligence"))
                    {
                        mi = Int32.Parse(kv.Value.ToString());
                        ma = hero.Att_Int.Total();
                        if(ma < mi)
                        {
                            return false;
                        }
                    }
                    else if(key.Equals("constitution"))
                    {
                        mi = Int32.Parse(kv.Value.ToString());
                        ma = hero.Att_Con.Total();
                        if(ma < mi)
                        {
                            return false;
                        }
                    }
                    else if(key.Equals("heroLv"))
                    {
                        mi = Int32.Parse(kv.Value.ToString());
                        ma = hero._heroLvl;
                        if(ma < mi)
                        {
                            return false;
                        }
                    }
                    else if(key.Equals("heroClass"))
                    {
                        // If heroClass is not an array, the class condition is ignored; otherwise
                        // the hero type has to equal one of its entries.
                        var dataList = taskData["heroClass"];
                        if(dataList.IsArray)
                        {
                            ma = hero.type;
                            var has = false;
                            for(var x = 0; x < taskData["heroClass"].Count; x++)
                            {
                                mi = Int32.Parse(taskData["heroClass"][x].ToString());
                                if(ma == mi)
                                {
                                    has = true;
                                }
                            }
                            if(!has)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }
        else if(dNode.nodeType == 3)
        {
            //check 100%
            var hps = 0;
            // Consumed hp defaults to 0 and current hp to the hero's own hp; the guild tables
            // override either value when they hold the hero id.
            if(KGuildDiscoveryTools.guildHeroConsumeHp.ContainsKey(hero.heroId))
            {
                hps = KGuildDiscoveryTools.guildHeroConsumeHp[hero.heroId].Value;
            }

            var hpp = hero.hp.Value;
            if(KGuildDiscoveryTools.guildHeroCurrentHp.ContainsKey(hero.heroId))
            {
                hpp = KGuildDiscoveryTools.guildHeroCurrentHp[hero.heroId].Value;
            }

            // Rejects the hero when consumed hp is more than 70% of consumed plus current. For
            // example, 80 consumed and 20 current gives 80 > 70, rejected; 60 and 40 gives 60 > 70
            // false, allowed.
            if(hps > ((hps + hpp) * 0.7f))
            {
                return false;
            }

            // Rank defaults to 2 and rank level to 0 when rivalData lacks them.
            var nowRank = 2;
            var nowLv = 0;
            if(dNode != null && dNode.rivalData != null && KPersist.ContainsKey(dNode.rivalData, "rank"))
            {
                nowRank = KPersist.AsInt(dNode.rivalData["rank"]);
            }

            if(dNode != null && dNode.rivalData != null && KPersist.ContainsKey(dNode.rivalData, "rankLv"))
            {
                nowLv = KPersist.AsInt(dNode.rivalData["rankLv"]);
            }

            // Higher rarity always passes; equal rarity also needs _rankLv at least the required
            // level. With rank 2 and level 1, rarity 3 passes, rarity 2 at level 1 passes, and
            // rarity 2 at level 0 fails.
            if(hero.heroTemplate.rarity > nowRank || ((hero.heroTemplate.rarity == nowRank) && (hero._rankLv >= nowLv)))
            {
                //英雄稀有度和 等级
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Per-node cost times the number picked, for example 5 × 3 = 15; an empty list gives 0.
    /// </summary>
    public string CostString(List<int> selectList)
    {
        var oneCost = KGuildDiscoveryTools.GetCostWithNodeId(dNode.nodeId);
        var allCost = oneCost * selectList.Count;
        return string.Format(KConfig.Txt("ui_discovery_57"), allCost);
    }

    /// <summary>
    /// Computes the same total as CostString; a total equal to the current stamina is allowed.
    /// </summary>
    public bool StaminaCheck(List<int> selectList)
    {
        var oneCost = KGuildDiscoveryTools.GetCostWithNodeId(dNode.nodeId);
        var allCost = oneCost * selectList.Count;

        if(allCost <= KGuildDiscoveryTools.GetGuildDiscoveryStamina())
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The reply content is not read; it refreshes the popup and map, then shows the message for
    /// type 2 or 3. The popup stays open.
    /// </summary>
    public void GuildStartNodeCallback(object o)
    {
        UpdateInfos();
        KMainUI.Instance().pgGuildDiscovery.UpdateGuildDiscoveryMap();
        if(dNode.nodeType == 2)
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_71"), 0, 0);
        }
        else if(dNode.nodeType == 3)
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_72"), 0, 0);
        }
    }

    public void GuildOpenBox()
    {
        // If the check fails, no request is sent and only a message is shown.
        if(KGuildDiscoveryTools.CheckCanOpenBox(dNode.nodeId))
        {
            KGuildDiscoveryTools.OpenBox(dNode.nodeId, gameObject, "GuildOpenBoxCallback");
        }
        else
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_98"), 0, 0);
        }
    }

    public void GuildOpenBoxCallback(LitJson.JsonData bData)
    {
        // Closes this popup before handing the box data to the discovery page.
        Close();
        KMainUI.Instance().pgGuildDiscovery.GuildOpenBoxCallback(bData);
    }

    public void ShowBoxBonus()
    {
        // A null nodeBonus does nothing.
        if(dNode.nodeBonus != null)
        {
            KMainUI.Instance().pgGuildDiscovery.ShowBoxBonus(dNode.nodeBonus);
        }
    }

    /// <summary>
    /// Runs every frame. Types 1 and 4 show the lock owner's name and avatar while the node is
    /// locked. Type 3 sends the finish request once after the finish time passes while the status
    /// is 1, and otherwise rebuilds the title so the countdown keeps moving.
    /// </summary>
    public void Update()
    {
        if(dNode.nodeType == 1 || dNode.nodeType == 4)
        {
            if(dNode.CheckIsLock())
            {
                lockPlayerInfo.gameObject.SetActive(true); //显示挑战锁定的玩家的gameobject
                lockPlayerName.text = System.String.Format(KConfig.Txt("ui_discovery_64"), dNode.taskLockPlayerName); // 挑战已经被[0xff6161]{0}[-]锁定
                // The icon is created once and named "playerIcon", so later frames find it by name
                // and do not add another.
                Transform t = lockPlayerInfo.transform.FindChild("playerIcon");
                KUIPlayerIcon lockPlayerIcon = t != null ? t.GetComponent<KUIPlayerIcon>() : null;
                if(lockPlayerIcon == null)
                {
                    lockPlayerIcon = NGUITools.AddChild(lockPlayerInfo.gameObject, KPrefabSet.Instance().pfPlayerIcon).GetComponent<KUIPlayerIcon>();
                    lockPlayerIcon.gameObject.name = "playerIcon";
                }
                lockPlayerIcon.SetIcon(dNode.taskLockPlayerAvatar);
            }
            else
            {
                lockPlayerInfo.gameObject.SetActive(false); //去掉挑战锁定的玩家的gameobject
            }
        }
        else if(dNode.nodeType == 2 || dNode.nodeType == 3)
        {
            if(dNode.nodeType == 3)
            {
                int finTime = dNode.taskFinishTime;
                int ts = KUtil.NowServerTimestamp();
                int seConds = finTime - ts;

                // Needs strictly negative remaining seconds and status 1 still in place; the reply
                // moves the status on, and calledFinish blocks repeats in the meantime.
                if((seConds) < 0 && dNode.nodeStatus == 1)
                {
                    if(!calledFinish)
                    {
                        calledFinish = true;
                        KGuildDiscoveryTools.DiscorveryType3Finish(dNode.nodeId, gameObject, "Type3FinishCallback");
                    }
                }
                else
                {
                    // Rebuilt every frame, so a running task shows a live countdown and other
                    // statuses show the rank requirement.
                    taskTitle.text = GetTaskTitleString();
                }
            }
        }
    }

    /// <summary>
    /// The reply content is not read; the popup and map are rebuilt from the node data.
    /// </summary>
    public void Type3FinishCallback(object o)
    {
        UpdateInfos();
        KMainUI.Instance().pgGuildDiscovery.UpdateGuildDiscoveryMap();
    }

    /// <summary>
    /// Type 2 builds the condition line and type 3 builds either the countdown or the rank
    /// requirement; any other type gets an empty string.
    /// </summary>
    public string GetTaskTitleString()
    {
        if(dNode.nodeType == 2)
        {
            var key = string.Empty;
            var value = string.Empty;
            var heroStatus = KConfig.Txt("ui_menu_2");

            if(dNode != null && dNode.rivalData != null && KPersist.ContainsKey(dNode.rivalData, "task") && KPersist.ContainsKey(dNode.rivalData["task"], "condition"))
            {
                // Each stat key overwrites key and value, so the last stat in the condition order
                // is the one shown. The class text comes from the category of the first heroClass
                // entry; categories 1 to 4 each have a text, and any other keeps the ui_menu_2
                // default.
                var taskData = dNode.rivalData["task"]["condition"];

                foreach(System.Collections.DictionaryEntry kv in (System.Collections.Specialized.IOrderedDictionary)taskData)
                {
                    var t = kv.Key.ToString();
                    if(t.Equals("strength"))
                    {
                        key = KConfig.Txt("");
                        value = kv.Value.ToString();
                    }
                    else if(t.Equals("dexterity"))
                    {
                        key = KConfig.Txt("9_dex");
                        value = kv.Value.ToString();
                    }
                    else if(t.Equals("intelligence"))
                    {
                        key = KConfig.Txt("10_int");
                        value = kv.Value.ToString();
                    }
                    else if(t.Equals("constitution"))
                    {
                        key = KConfig.Txt("8_con");
                        value = kv.Value.ToString();
                    }
                    else if(t.Equals("heroLv"))
                    {
                        key = KConfig.Txt("5_lv");
                        value = kv.Value.ToString();
                    }
                    else if(t.Equals("heroClass"))
                    {
                        if(taskData["heroClass"].IsArray && taskData["heroClass"].Count > 0)
                        {
                            var rv = Int32.Parse(taskData["heroClass"][0].ToString());
                            var cv = KHeroTemplate.GetClassCategory(rv);
                            if(cv == 1)
                            {
                                heroStatus = KConfig.Txt("ui_hero_05");
                            }
                            else if(cv == 2)
                            {
                                heroStatus = KConfig.Txt("ui_hero_06");
                            }
                            else if(cv == 3)
                            {
                                heroStatus = KConfig.Txt("ui_hero_07");
                            }
                            else if(cv == 4)
                            {
                                heroStatus = KConfig.Txt("ui_hero_08");
                            }
                        }
                    }
                }
            }
            // With no conditions, key and value stay empty and only the default class text is
            // filled in.
            return string.Format(KConfig.Txt("ui_discovery_74"), key, value, heroStatus);
        }

        else if(dNode.nodeType == 3)
        {
            // Running task: the remaining seconds are split into hours, minutes and seconds. For
            // example, 3725 gives 1:02:05 and 125 gives 2:05, because the hours are dropped when
            // they are 0. It also sets the title colour white as a side effect.
            if(dNode.nodeStatus == 1)
            {
                string time = null;
                int finTime = dNode.taskFinishTime;
                int ts = KUtil.NowServerTimestamp();
                int seConds = finTime - ts;

                int h = 0;
                int m = 0;
                int s = 0;
                h = (int)seConds / 3600;
                m = (int)(seConds % 3600) / 60;
                s = (int)((seConds % 3600) % 60);

                if(h == 0)
                {
                    time = string.Format("{0:D0}:{1:D2}", m, s);
                }
                else
                {
                    time = string.Format("{0:D0}:{1:D2}:{2:D2}", h, m, s);
                }
                taskTitle.color = Color.white;
                return string.Format(KConfig.Txt("ui_discovery_82"), time); //"远征軍已派遣\n获知新发现的调查难易度需要时间\n预计时间：[ffcd33]{0}"
            }
            else
            {
                // Rank defaults to 2 and rank level to 0, the same defaults FilterHero uses.
                var rank = 2;
                var rankLv = 0;
                if(dNode != null && dNode.rivalData != null && KPersist.ContainsKey(dNode.rivalData, "rank"))
                {
                    rank = KPersist.AsInt(dNode.rivalData["rank"]);
                }

                if(dNode != null && dNode.rivalData != null && KPersist.ContainsKey(dNode.rivalData, "rankLv"))
                {
                    rankLv = KPersist.AsInt(dNode.rivalData["rankLv"]);
                }

                string rankStr = null;
                string rankLvString = string.Empty;
                // Ranks 0 to 5 each pick one text key; any other rank falls back to the text for
                // rank 0.
                if(rank == 0)
                {
                    rankStr = KConfig.Txt("ui_discovery_76");
                }
                else if(rank == 1)
                {
                    rankStr = KConfig.Txt("ui_discovery_77");
                }
                else if(rank == 2)
                {
                    rankStr = KConfig.Txt("ui_discovery_78");
                }
                else if(rank == 3)
                {
                    rankStr = KConfig.Txt("ui_discovery_79");
                }
                else if(rank == 4)
                {
                    rankStr = KConfig.Txt("ui_discovery_80");
                }
                else if(rank == 5)
                {
                    rankStr = KConfig.Txt("ui_discovery_81");
                }
                else
                {
                    rankStr = KConfig.Txt("ui_discovery_76");
                }

                // Only a positive level is shown, for example "+2"; level 0 adds nothing.
                if(rankLv > 0)
                {
                    rankLvString = "+" + rankLv.ToString();
                }

                taskTitle.color = new Color(0.92941177f, 0.7529412f, 0.42745098f);

                // For example, grade 2 gives (10 + 5) × 10 = 150, and grade 0 gives 50.
                var min = (5 * KGuildDiscoveryTools.discoveryGrade + 5) * 10; //调查得分需要达到的分数

                return string.Format(KConfig.Txt("ui_discovery_75"), rankStr, rankLvString, min);
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Reveals hero status lines step by step: the task duration is split evenly over all status
    /// entries, and the count shown is the time passed divided by one block. For example, a 600
    /// second task with 3 heroes holding 2 entries each gives 100 second blocks, so at 200 seconds
    /// the first 2 lines show.
    /// </summary>
    public void UpdateDelayTaskContent()
    {
        var finalStatus = string.Empty;
        var nowTime = KUtil.NowServerTimestamp();
        var stadTime = dNode.taskStartTime;
        var finishTime = dNode.taskFinishTime;
        var allSec = finishTime - stadTime;
        var nowSec = nowTime - stadTime;

        //总共几个英雄参加
        int allHeroCount = 0;
        // Counts the entries of every hero in taskHerosStatus, including heroes that the loop
        // below skips because they are not in taskUsingHeros.
        foreach(var kv in dNode.taskHerosStatus)
        {
            allHeroCount += kv.Value.Count;
        }

        var eachBlockSec = allSec / allHeroCount;
        var eachAppendBlock = nowSec / eachBlockSec;

        //每eachBlockSec秒出一个

        int passOne = 0;

        foreach(var kv in dNode.taskHerosStatus)
        {
            var list = kv.Value;
            var hid = kv.Key;
            KCharacter oneHero = null;

            // A hero missing from taskUsingHeros adds no lines and does not advance passOne.
            if(dNode.taskUsingHeros.ContainsKey(hid))
            {
                oneHero = dNode.taskUsingHeros[hid];
            }
            else
            {
                continue;
            }

            foreach(var data in list)
            {
                if(passOne >= eachAppendBlock)
                {
                    break;
                }

                passOne++;

                var statusType = data.Key;
                var sucessed = data.Value;

                // A newline goes before every line except the first.
                if(passOne != 1)
                {
                    finalStatus += "\n";
                }

                var colorColde = KUtil.ColorForRarity(oneHero.heroTemplate.rarity);
                // Builds an NGUI colour tag such as [FF8800] from the rarity colour scaled to
                // 0–255; the [-] after the name closes it.
                var rarityColor = string.Format("[{0:X2}{1:X2}{2:X2}]", (int)(colorColde.r * 255), (int)(colorColde.g * 255), (int)(colorColde.b * 255));
                var colorEnd = "[-]";
                finalStatus += rarityColor;
                finalStatus += oneHero.Name();
                finalStatus += colorEnd;

                // Status types 1 to 5 each add a success or failure text, with 1 meaning success;
                // any other type adds only the coloured name.
                if(statusType == 1)
                {
                    if(sucessed == 1)
                    {
                        finalStatus += KConfig.Txt("ui_discovery_17");
                    }
                    else
                    {
                        finalStatus += KConfig.Txt("ui_discovery_18");
                    }
                }
                else if(statusType == 2)
                {
                    if(sucessed == 1)
                    {
                        finalStatus += KConfig.Txt("ui_discovery_19");
                    }
                    else
                    {
                        finalStatus += KConfig.Txt("ui_discovery_20");
                    }
                }
                else if(statusType == 3)
                {
                    if(sucessed == 1)
                    {
                        finalStatus += KConfig.Txt("ui_discovery_21");
                    }
                    else
                    {
                        finalStatus += KConfig.Txt("ui_discovery_22");
                    }
                }
                else if(statusType == 4)
                {
                    if(sucessed == 1)
                    {
                        finalStatus += KConfig.Txt("ui_discovery_23");
                    }
                    else
                    {
                        finalStatus += KConfig.Txt("ui_discovery_24");
                    }
                }
                else if(statusType == 5)
                {
                    if(sucessed == 1)
                    {
                        finalStatus += KConfig.Txt("ui_discovery_25");
                    }
                    else
                    {
                        finalStatus += KConfig.Txt("ui_discovery_26");
                    }
                }
            }
        }

        task3Status.text = finalStatus;
    }

    /// <summary>
    /// Uses the first quest popup found in popupStack; with none open, nothing happens. The hero
    /// list reply goes to GetHeroInfosCallback on that popup.
    /// </summary>
    public static void HeroSlotNotEnoughCallback()
    {
        KPopupGuildDiscoveryQuest pop = null;
        if(popupStack.Count > 0)
        {
            foreach(var t in popupStack)
            {
                if(t is KPopupGuildDiscoveryQuest)
                {
                    pop = (KPopupGuildDiscoveryQuest)t;
                    break;
                }
            }
        }
        if(pop != null)
        {
            KGuildDiscoveryTools.GetNodeHeroList(pop.dNode.nodeId, pop.gameObject, "GetHeroInfosCallback");
        }
    }

    /// <summary>
    /// Finds the popup the same way and asks for fresh node info, which GetDiscoveryInfoCallback
    /// handles.
    /// </summary>
    public static void NodeIsOutOfDate()
    {
        KPopupGuildDiscoveryQuest pop = null;
        if(popupStack.Count > 0)
        {
            foreach(var t in popupStack)
            {
                if(t is KPopupGuildDiscoveryQuest)
                {
                    pop = (KPopupGuildDiscoveryQuest)t;
                    break;
                }
            }
        }
        if(pop != null)
        {
            KGuildDiscoveryTools.GetDiscoveryInfo(pop.dNode.nodeId, pop.gameObject, "GetDiscoveryInfoCallback", true);
        }
    }

    public void GetHeroInfosCallback(object o)
    {
        // Once the sent heroes reach the needed count (for example 3 of 3), full node info is
        // fetched; otherwise the popup and map are simply redrawn.
        if(dNode.taskUsingHeros.Count >= dNode.GetTaskNeedHeroCount())
        {
            KGuildDiscoveryTools.GetDiscoveryInfo(dNode.nodeId, gameObject, "GetDiscoveryInfoCallback", true);
        }
        else
        {
            UpdateInfos();
            KMainUI.Instance().pgGuildDiscovery.UpdateGuildDiscoveryMap();
        }
    }

    /// <summary>
    /// The reply content is not read; the popup and map are rebuilt from the node data.
    /// </summary>
    public void GetDiscoveryInfoCallback(object o)
    {
        UpdateInfos();
        KMainUI.Instance().pgGuildDiscovery.UpdateGuildDiscoveryMap();
    }

    /// <summary>
    /// Counts entries only for heroes the player still owns; a value of 1 is a success and any
    /// other value a failure. For example, entries [1, 0] and [1, 1] give 3 successes and 1
    /// failure.
    /// </summary>
    public string Type3FinishStatus()
    {
        var successCount = 0;
        var failCount = 0;

        foreach(var kv in dNode.taskHerosStatus)
        {
            var list = kv.Value;
            var hid = kv.Key;
            if(KPlayer.Instance().heroes.ContainsKey(hid) == false)
            {
                continue;
            }

            foreach(var data in list)
            {
                var sucessed = data.Value;
                if(sucessed == 1)
                {
                    successCount++;
                }
                else
                {
                    failCount++;
                }
            }
        }

        return string.Format(KConfig.Txt("ui_discovery_95"), successCount, failCount);
    }

    public void GetDamageRankListCallback(object o)
    {
        LitJson.JsonData rankList = (LitJson.JsonData) o;
        // A null reply opens nothing.
        if(rankList == null)
        {
            return;
        }
        // The rank popup is added under the main UI object, not under this popup.
        KPopupGuildDiscvoeryQuestRank subpop = NGUITools.AddChild(KMainUI.Instance().gameObject, KPrefabSet.Instance().pfPopupDiscoveryQuestRank).GetComponent<KPopupGuildDiscvoeryQuestRank>();
        subpop.OpenWithRankData(rankList);
    }
}

/*
 * Drives the discovery map page. On Init, after a confirmed reset and after a box is opened, it
 * walks every node object under the shared map. For each node it rebuilds the click handler, tint,
 * treasure-box marker, progress widget and drag-scroll hookup from node state looked up by the
 * object's name. Node objects are named by numeric id, and id / 10000 gives the node kind: 3 is a
 * box node and 1 gets larger markers. Clicks and server replies come back through callbacks named
 * as strings (DiscoveryQuestClicked, UpdateDiscoveryMap, OpenBoxCallback), so those method names
 * must not change. The map's scroll state is saved to static fields on Hide and Close and restored
 * on Init and Show.
 */
using UnityEngine;
using LitJson;

public class KPageDiscovery : KUIPage
{
    public UILabel lbTitle;

    public GameObject lbDiscoveryReset;
    public GameObject lbDiscoveryStamina;
    public GameObject pfDiscoveryQuestPopup;
    public GameObject pfDiscoveryBonusPopup;

    public GameObject btnDiscoveryPrev;
    public GameObject btnDiscoveryNext;
    public GameObject btnDiscoveryReset;

    public GameObject pfDiscoveryNodePercent;
    public GameObject pfDiscoveryBoxBGEffect;

    public KUIDiscovery discoveryMap;

    public UIAtlas atlasBoxOpen;
    public UIAtlas atlasBoxClose;

    public Font dNodeNameFont;

    /// <summary>
    /// Static so the saved scroll state outlives this page instance. Position and clip offset are
    /// saved and restored together, which keeps the scroll view's transform and its clipping region
    /// in step.
    /// </summary>
    static public Vector3 lastScrollPos = new Vector3(0,0,0);
    static public Vector2 lastScrollOffset = new Vector2(0,0);

    public override void Init()
    {
        showHeaderBar = true;
        showHeaderRes = false;

        base.Init();

        // The map is owned by the main UI and shared, not built by this page, so markers added to
        // its nodes persist between visits; the page only toggles its parent on and off.
        discoveryMap = KMainUI.Instance().discoveryMap;
        discoveryMap.transform.parent.gameObject.SetActive(true);
        discoveryMap.gameObject.SetActive(true);

        lbTitle.text = KConfig.Txt("ui_discovery_1");


        // Nodes are rebuilt before the saved scroll is applied; on the first visit the static
        // fields are still zero, so the map starts at the origin.
        UpdateDiscoveryMap();

        if(discoveryMap != null)
        {
            discoveryMap.scrollView.GetComponent<UIPanel>().clipOffset = lastScrollOffset;
            discoveryMap.scrollView.transform.localPosition = lastScrollPos;    
        }

    }

    public override void Show()
    {
        discoveryMap.transform.parent.gameObject.SetActive(true);
        base.Show();
        if(discoveryMap != null)
        {
            discoveryMap.scrollView.GetComponent<UIPanel>().clipOffset = lastScrollOffset;
            discoveryMap.scrollView.transform.localPosition = lastScrollPos;    
        }
    }

    public override void Hide()
    {
        discoveryMap.transform.parent.gameObject.SetActive(false);
        base.Hide();
        if(discoveryMap != null)
        {
            lastScrollPos = discoveryMap.scrollView.transform.localPosition;
            lastScrollOffset = discoveryMap.scrollView.GetComponent<UIPanel>().clipOffset;    
        }
    }


    public override void Close()
    {
        discoveryMap.transform.parent.gameObject.SetActive(false);
        base.Close();

        if(discoveryMap != null)
        {
            // Close saves the scroll state the same way Hide does, so a new page instance picks it
            // up again in Init.
            lastScrollPos = discoveryMap.scrollView.transform.localPosition;
            lastScrollOffset = discoveryMap.scrollView.GetComponent<UIPanel>().clipOffset;    
        }
    }

    public void NextButtonClicked()
    {
        // Scroll takes a wheel-style delta, +10 here and -10 for Prev, so the distance moved
        // depends on the scroll view's own wheel settings.
        discoveryMap.scrollView.Scroll(10.0f);
    }

    public void PrevButtonClicked()
    {
        discoveryMap.scrollView.Scroll(-10.0f);
    }


    

    public void ExitDiscoveryButtonClicked()
    {
        KUIPage.Back();
    }


    #region ResetDiscoveryButtonClicked
    public void ResetDiscoveryButtonClicked()
    {
        // When accepted, the popup calls ResetDiscoveryConfirmPopupOk on this page by name, so no
        // reset is requested without confirmation.
        KPopupMessage pop = KPopupMessage.Create(KConfig.Txt("ui_discovery_2"), KConfig.Txt("ui_discovery_34")
            ,true, this, "ResetDiscoveryConfirmPopupOk",KConfig.Txt("ui_quest_11"));
    }
    
    public void ResetDiscoveryConfirmPopupOk()
    {
        // The reset tool is given UpdateDiscoveryMap by name as its callback, so the map redraw
        // happens there rather than here.
        KDiscoveryTools.ResetDiscovery(gameObject, "UpdateDiscoveryMap");
    }

    #endregion
    public void DiscoveryStaminaButtonClicked()
    {
    }


    /// <summary>
    /// Redraws can repeat: existing children are found by name ("box", "percent") or the first
    /// child is reused as the glow before anything new is added, so calling this again does not
    /// duplicate markers.
    /// </summary>
    public void UpdateDiscoveryMap()
    {
        GameObject gobj = discoveryMap.questsGOBJ;

        UISprite boxClose = null;
        UISprite boxOpen = null;
        UISprite bgEffect = null;
        KDiscoveryNodePercent percent = null;

        for(int i = 0 ; i < gobj.transform.childCount ; i++)
        {
            boxClose = null;
            boxOpen = null;
            bgEffect = null;

            Transform cTrans = gobj.transform.GetChild(i);

            UIButton cButton = NGUITools.AddMissingComponent<UIButton>(cTrans.gameObject);

            // Clearing first makes each redraw replace the node's click handler instead of
            // stacking one more per call.
            cButton.onClick.Clear();
            

            //1、button事件重置
            bool nodeIsUnlock = KDiscoveryNode.CheckNodeIsUnlock(cTrans.name);
            // Both checks use the child object's name as the node id, so names in the map must
            // match node ids exactly.
            bool nodeIsClear = KDiscoveryNode.CheckNodeIsClear(cTrans.name);
            
            //节点类型

            int nodeType = 0;

            // A name that is not an integer ends the whole method, leaving later nodes and the
            // reset and stamina labels at the bottom unchanged.
            if(!int.TryParse(cTrans.name, out nodeType))
            {
                return;
            }
            
            // Integer division keeps the leading digit group as the node kind: a node named 30012
            // gives 3 (a box node), 10005 gives 1 and 20007 gives 2.
            nodeType /= 10000;

            //宝箱格式的
            if(nodeType == 3)
            {
                // A box node is itself the box: its own button sprite switches between the opened
                // icon at 90x82 and the closed icon at 76x72.
                bool hasOpenBox = KDiscoveryTools.CheckHasOpenBox(cTrans.name);

                if(hasOpenBox)
                {
                    cButton.normalSprite = "UI_Icon05";
                    cButton.GetComponent<UISprite>().SetDimensions(90,82);
                }
                else
                {
                    cButton.normalSprite = "UI_Icon04";
                    cButton.GetComponent<UISprite>().SetDimensions(76,72);

                }
                

                if(cButton != null && cButton.transform.childCount > 0)
                {
                    // The first child of a box node is taken to be its glow, which is how a later
                    // redraw finds the glow added below.
                    bgEffect = cButton.transform.GetChild(0).GetComponent<UISprite>();
                }

                if(nodeIsUnlock && !hasOpenBox)
                {

                    //宝箱增加背景特效
                    if(bgEffect == null)
                    {
                        bgEffect = NGUITools.AddChild(cButton.gameObject, pfDiscoveryBoxBGEffect).GetComponent<UISprite>();
                        bgEffect.SetDimensions(200,200);
                        // Post-increment gives the glow the button's old depth and raises the
                        // button sprite by one, so the box draws over its glow.
                        bgEffect.depth = cButton.GetComponent<UISprite>().depth ++;
                    }
                }
                else
                {
                    if(bgEffect != null)
                    {
                        // A box that is locked or already opened loses its glow.
                        GameObject.Destroy(bgEffect.gameObject);
                    }
                }


            }


            


            if(nodeIsUnlock)
            {
                EventDelegate ed = new EventDelegate(this, "DiscoveryQuestClicked");
                // The node id travels as the delegate's single string parameter, which matches the
                // questId argument of both handlers.
                ed.parameters[0]= new EventDelegate.Parameter(cTrans.name);
                cButton.onClick.Add(ed);
                cButton.ResetDefaultColor();
            }
            else
            {
                EventDelegate ed = new EventDelegate(this, "DiscoveryQuestUnableClicked");
                ed.parameters[0]= new EventDelegate.Parameter(cTrans.name);
                cButton.onClick.Add(ed);
                // Locked nodes stay clickable but reach the refusal handler, and are drawn in the
                // disabled color.
                cButton.defaultColor = cButton.disabledColor;
            }

            //层显示隐藏控制

            if(nodeIsClear)//节点已完成
            {
                // A cleared box node needs nothing more; this continue also skips the progress
                // widget and drag-scroll steps at the end of the loop.
                if(nodeType == 3)
                {
                    continue;
                }

                for(int j = 0 ; j < cTrans.childCount ; j ++)
                {
                    Transform jTrans = cTrans.transform.GetChild(j);

                    // Sprites named box or percent are the markers managed below and keep their
                    // own colors; other sprites of a cleared node, with their descendants, are set
                    // to white.
                    if(jTrans.GetComponent<UISprite>() != null && jTrans.name != "box" && jTrans.name != "percent")
                    {
                        UISprite jSprite = jTrans.GetComponent<UISprite>();

                        if(jSprite != null)
                        {
                            foreach(UISprite child in jSprite.GetComponentsInChildren<UISprite>())
                            {
                                child.color = Color.white;
                            }
                        }
                    }
                }



                //宝箱
                bool hasOpenBox = KDiscoveryTools.CheckHasOpenBox(cTrans.name);

                // A cleared regular node carries a small box marker child, and that marker's first
                // child, if any, is its glow.
                GameObject boxObj = cTrans.FindChild("box")? cTrans.FindChild("box").gameObject:null;
                if(boxObj != null)
                {
                    boxClose = boxObj.GetComponent<UISprite>();
                }

                if(boxObj != null && boxObj.transform.childCount > 0)
                {
                    bgEffect = boxObj.transform.GetChild(0).GetComponent<UISprite>();
                }

                if(boxClose == null)
                {

                    if(hasOpenBox)
                    {
                        boxClose = NGUITools.AddSprite(cTrans.gameObject, atlasBoxOpen, "UI_Point013");

                    }
                    else
                    {
                        boxClose = NGUITools.AddSprite(cTrans.gameObject, atlasBoxClose, "UI_treasure box");

                        //宝箱增加背景特效
                        if(bgEffect == null)
                        {
                            bgEffect = NGUITools.AddChild(boxClose.gameObject, pfDiscoveryBoxBGEffect).GetComponent<UISprite>();
                            // The glow takes the marker's depth and the marker moves up one,
                            // keeping the glow underneath.
                            bgEffect.depth = boxClose.depth;
                            boxClose.depth ++;
                        }
                    }

                    // Naming it box lets the next redraw find and reuse this marker instead of
                    // adding another.
                    boxClose.transform.name = "box";
                }
                else
                {
                    // An existing marker is switched between atlases in place; when it stays
                    // closed, no glow is added here.
                    if(hasOpenBox)
                    {
                        boxClose.atlas = atlasBoxOpen;
                        boxClose.spriteName = "UI_Point013";

                        if(bgEffect != null)
                        {
                            GameObject.Destroy(bgEffect.gameObject);
                        }

                    }
                    else
                    {
                        boxClose.atlas = atlasBoxClose;
                        boxClose.spriteName = "UI_treasure box";
                    }
                }


                //箱子尺寸调整
                if(hasOpenBox)
                {
                    // Kind 1 nodes get larger markers: opened 85x85 at (-15,24) versus 56x56 at
                    // (-8,18); closed 80x80 with a 190 glow versus 50x50 with a 120 glow, both at
                    // (0,10).
                    if(nodeType == 1)
                    {
                        boxClose.SetDimensions(85,85);
                        boxClose.transform.localPosition = new Vector3(-15, 24, 0);
                    }
                    else
                    {
                        boxClose.SetDimensions(56,56);
                        boxClose.transform.localPosition = new Vector3(-8, 18, 0);
                    }
                }
                else
                {
                    if(nodeType == 1)
                    {
                        boxClose.SetDimensions(80,80);
                        if(bgEffect != null)
                        {
                            bgEffect.SetDimensions(190,190);
                        }
                    }
                    else
                    {
                        boxClose.SetDimensions(50,50);
                        if(bgEffect != null)
                        {
                            bgEffect.SetDimensions(120,120);
                        }
                    }

                    boxClose.transform.localPosition = new Vector3(0, 10, 0);

                }


                // Cleared nodes stop here, so they never reach the progress widget or drag-scroll
                // steps below.
                continue;

            }
            else
            {
                if(nodeType == 3)
                {
                    continue;
                }


                for(int j = 0 ; j < cTrans.childCount ; j ++)
                {
                    Transform jTrans = cTrans.transform.GetChild(j);
                    
                    // A node not yet cleared has the same sprites tinted black, whether it is
                    // locked or unlocked.
                    if(jTrans.GetComponent<UISprite>() != null && jTrans.name != "box" && jTrans.name != "percent")
                    {
                        UISprite jSprite = jTrans.GetComponent<UISprite>();

                        if(jSprite != null)
                        {
                            foreach(UISprite child in jSprite.GetComponentsInChildren<UISprite>())
                            {
                                child.color = Color.black;
                            }
                        }
                    }
                }


                //宝箱控制
                Transform boxTrans = cTrans.FindChild("box");

                // Detaching before Destroy matters because Unity removes the object only at the
                // end of the frame; otherwise FindChild("box") in a redraw during the same frame
                // would still find the dying marker.
                if(boxTrans != null)
                {
                    boxTrans.parent = null;
                    GameObject.Destroy(boxTrans.gameObject);
                }

            }

            //百分比控制
            if(nodeIsUnlock && !nodeIsClear &&  nodeType!= 3 && KUIDiscovery.CheckNeedAddPercent(cTrans.name))
            {

                // Only uncleared nodes that are not boxes reach this point, so in effect this
                // branch runs for unlocked nodes that the map says need a progress widget.
                Transform percentTrans = cTrans.FindChild("percent");
                

                GameObject percentObj = percentTrans? percentTrans.gameObject:null;

                percent = percentObj != null ? percentObj.GetComponent<KDiscoveryNodePercent>() : null;

                if(percent == null)
                {
                    percent = NGUITools.AddChild(cTrans.gameObject, pfDiscoveryNodePercent).GetComponent<KDiscoveryNodePercent>();
                    // Named percent so later redraws reuse it and the tint loops leave it alone.
                    percent.transform.name = "percent";
                }

                if(nodeType == 1)
                {
                    percent.transform.localPosition = new Vector3(0,-50,0);
                }
                else
                {
                    percent.transform.localPosition = new Vector3(0,-30,0);
                }



                // The widget is refreshed from the node id on every redraw, not only when it is
                // first created.
                percent.ShowWithNodeId(cTrans.name, 0);
            }
            else
            {
                Transform percentTrans = cTrans.FindChild("percent");
                
                if(percentTrans != null)
                {
                    // Detached before Destroy for the same same-frame lookup reason as the box
                    // marker.
                    percentTrans.parent = null;
                    GameObject.Destroy(percentTrans.gameObject);
                }
            }

            // Lets a drag that starts on a node scroll the map instead of stopping at the node's
            // button; AddMissingComponent keeps it to one per node.
            UIDragScrollView dragView = NGUITools.AddMissingComponent<UIDragScrollView>(cTrans.gameObject);
            dragView.scrollView = discoveryMap.scrollView;

        }


        //reset文字更新

        UILabel resetTrans = lbDiscoveryReset.GetComponent<UILabel>();

        string initString = KConfig.Txt("ui_discovery_4");//免费重置剩余格数
        // The label shows the count of free resets left after the localized prefix, and the button
        // is enabled exactly when that count is above zero.
        int resetCount = KDiscoveryTools.discoveryCanResetQuota.Quota();
        resetTrans.text = initString + resetCount.ToString();

        if(KDiscoveryTools.discoveryCanResetQuota.Quota() <= 0)
        {
            btnDiscoveryReset.GetComponent<UIButton>().isEnabled = false;
        }
        else
        {
            btnDiscoveryReset.GetComponent<UIButton>().isEnabled = true;
        }

        // Stamina is shown as its current value after the localized prefix and is refreshed on
        // every redraw.
        lbDiscoveryStamina.GetComponent<UILabel>().text = KConfig.Txt("ui_discovery_3") + KDiscoveryTools.discoveryStamina.ToString();

    }


    #region DiscoveryQuestClicked
    
    public void DiscoveryQuestClicked(string questId)
    {

        int nodeType = 0;

        // Same parse as in UpdateDiscoveryMap: a non-numeric id does nothing, and id / 10000 gives
        // the node kind.
        if(!int.TryParse(questId, out nodeType))
        {
            return;
        }
        
        nodeType /= 10000;

        //宝箱
        if(nodeType == 3)
        {
            bool hasOpenBox = KDiscoveryTools.CheckHasOpenBox(questId);
            if(hasOpenBox)
            {
                // An opened box shows its stored bonus: the node's own bonus when present,
                // otherwise the entry for this id in the tools' record of opened boxes.
                KDiscoveryNode node = KDiscoveryNode.GetNodeWithId(questId);
                if(node != null && node.nodeBonus != null)
                {
                    ShowBoxBonus(node.nodeBonus);
                }
                else
                {
                    ShowBoxBonus(KDiscoveryTools.openedBoxes[questId]);
                }
            }
            else
            {

                // Opening is handed to the tools, which call OpenBoxCallback on this object by
                // name; the redraw happens in that callback.
                KDiscoveryTools.OpenBox(questId, this.gameObject, "OpenBoxCallback");

            }

            return;
        }


        // Other nodes open a quest popup parented to the UI root, outside this page and the map's
        // scroll panel.
        KPopupDiscoveryQuest popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfDiscoveryQuestPopup)
            .GetComponent<KPopupDiscoveryQuest>();


        popup.OpenWithNodeId(questId);
    }
    #endregion

    #region DiscoveryQuestUnableClicked
    public void DiscoveryQuestUnableClicked(string questId)
    {
        // A locked node only shows a floating notice; nothing is opened.
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_30"));
    }
    #endregion

    //开启宝箱
    public void OpenBoxCallback(JsonData bData)
    {
        // The notice always appears; the bonus popup appears only when the reply carries a
        // bonusList; and the map is always redrawn so the box switches to its opened look.
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_31"));
        //弹窗
        if(KPersist.ContainsKey(bData,"bonusList"))
        {
            ShowBoxBonus(bData["bonusList"]);
        }

        UpdateDiscoveryMap();
    }

    //查看宝箱
    public void ShowBoxBonus(JsonData bData)
    {
         // Each call adds a fresh popup under the UI root and passes it the bonus data as given,
         // whether from a node, the opened-box record or an OpenBox reply.
         KPopupDiscoveryBonus popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfDiscoveryBonusPopup)
            .GetComponent<KPopupDiscoveryBonus>();

        popup.ShowWithBonusData(bData);
    }

}

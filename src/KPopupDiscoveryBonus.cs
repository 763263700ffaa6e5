/*
 * Shows a reward list built from a JSON bonus object and, for a guild discovery node, lets the
 * player open that node's box. ShowWithBonusData clears the grid, turns each JSON entry into an
 * icon via AddItems, then positions the grid and the guild-gold label and opens the popup.
 * ShowWithDiscoveryNodeId also stores the node, which decides what the confirm button does: close
 * if the box was already opened or just received, open it if allowed, otherwise show a tip.
 * OpenBoxCallback records the receipt so that a second press only closes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Specialized;

public class KPopupDiscoveryBonus : KUIPopup
{
    public UILabel title;
    public UILabel guildGold;
    public UIGrid itemList;
    public UIScrollView scrollView;
    public GameObject pfItemIcon;
	public GameObject pfHeroFace;
    public UILabel confirmBtnLabel;
    public UILabel receiveDesLabel;

    /// <summary>
    /// Null unless ShowWithDiscoveryNodeId ran; while null, the confirm button only closes the
    /// popup.
    /// </summary>
    KDiscoveryNode dNode;
    /// <summary>
    /// Set once this popup has opened the box, so a later confirm closes instead of opening again.
    /// </summary>
    bool hasReceive;

    public void ShowWithBonusData(LitJson.JsonData bData)
    {
        // Clearing first keeps a reused popup from showing rewards from an earlier call.
        KUIWindow.EmptyGrid(itemList);
        // A missing or non-object bonus still opens the popup, with an empty list.
        if (bData == null || !bData.IsObject)
        {
            Open();
            return;
        }

        int itemCount = 0;
        AddItems(bData);
        
        itemCount = itemList.transform.childCount;
        itemList.Reposition();
        
        // Shifts the grid left 45 units per item, capped at six: one item gives 0, three give -90,
        // six or more give -225.
        itemList.transform.localPosition = new Vector3(
            45f - Mathf.Min(itemCount, 6) * 45f, 
            itemList.transform.localPosition.y, 
            itemList.transform.localPosition.z);
        
        if(guildGold.gameObject.activeSelf)
        {
            // Moves the guild-gold label down 88 units per full extra row of six, using integer
            // division: 1-6 items leave it at 0, and 7-12 put it at -88.
            guildGold.transform.localPosition = new Vector3(
                guildGold.transform.localPosition.x,
                (itemCount - 1) / 6 * -88,
                guildGold.transform.localPosition.z);
        }
        
        this.Open();
        // Raises the scroll panel above the popup's panel after opening.
        scrollView.GetComponent<UIPanel>().depth = GetComponent<UIPanel>().depth + 1;
    }

    public void ShowWithDiscoveryNodeId(string nId, int dType)
    {
        // The reward list is filled only when finalBoxes holds this node id.
        if (KGuildDiscoveryTools.finalBoxes.ContainsKey(nId)) 
        {
            ShowWithBonusData(KGuildDiscoveryTools.finalBoxes[nId]);
        }

        dNode = KDiscoveryNode.GetNodeWithId(nId, dType);

        receiveDesLabel.text = KConfig.Txt("ui_discovery_101");

        // The button reads as already received once the node's box is open.
        if(KGuildDiscoveryTools.CheckHasOpenBox(dNode.nodeId))
        {
            confirmBtnLabel.text = KConfig.Txt("ui_discovery_15");
        }
        else
        {
            confirmBtnLabel.text = KConfig.Txt("ui_discovery_14");
        }
    }

    /// <summary>
    /// Walks the JSON object's entries in order and adds icons by key; unknown keys and heroExp add
    /// nothing, and numeric values are read with int.Parse, so a non-integer value throws.
    /// </summary>
    public void AddItems(LitJson.JsonData bData)
    {
        foreach (DictionaryEntry ddEntry in (IOrderedDictionary)bData)
        {
            if(ddEntry.Equals(null))
            {
                continue;
            }
            // Each plain currency key becomes one named icon whose count is the entry's value.
            if (ddEntry.Key.ToString().CompareTo("gold") == 0)
            {
                KUIItemRect rect = this.AddOneItemRect();
                rect.InitWithName("gold", true, false);
                rect.Count = int.Parse(ddEntry.Value.ToString());
                rect.enableLongPress = true;
            }
            else if (ddEntry.Key.ToString().CompareTo("soul") == 0)
            {
                KUIItemRect rect = this.AddOneItemRect();
                rect.InitWithName("soul", true, false);
                rect.Count = int.Parse(ddEntry.Value.ToString());
                rect.enableLongPress = true;
            }
            else if (ddEntry.Key.ToString().CompareTo("exp") == 0)
            {
                KUIItemRect rect = this.AddOneItemRect();
                rect.InitWithName("exp", true, false);
                rect.Count = int.Parse(ddEntry.Value.ToString());
                rect.enableLongPress = true;
            }
            else if (ddEntry.Key.ToString().CompareTo("stamina") == 0)
            {
                KUIItemRect rect = this.AddOneItemRect();
                rect.InitWithName("stamina", true, false);
                rect.Count = int.Parse(ddEntry.Value.ToString());
                rect.enableLongPress = true;
            }
            else if (ddEntry.Key.ToString().CompareTo("pvpHonor") == 0)
            {
                KUIItemRect rect = this.AddOneItemRect();
                rect.InitWithName("pvpHonor", true, false);
                rect.Count = int.Parse(ddEntry.Value.ToString());
                rect.enableLongPress = true;
            }
            else if (ddEntry.Key.ToString().CompareTo("honor") == 0)
            {
                KUIItemRect rect = this.AddOneItemRect();
                rect.InitWithName("honor", true, false);
                rect.Count = int.Parse(ddEntry.Value.ToString());
                rect.enableLongPress = true;
            }
            else if (ddEntry.Key.ToString().CompareTo("heroExp") == 0)
            {
                continue;
            }
            else if (ddEntry.Key.ToString().CompareTo("equips") == 0)
            {
                // Each equip entry shows its template; a missing equipId falls back to template id
                // 0.
                LitJson.JsonData arr = (LitJson.JsonData)ddEntry.Value;
                for (int i = 0; i < arr.Count; i++)
                {
                    LitJson.JsonData d = arr[i];
                    int _eTpId = 0;
                    if (KPersist.ContainsKey(d, "equipId"))
                    {
                        _eTpId = KPersist.AsInt(d["equipId"]);
                    }
                    KEquipTemplate eTp = KEquipTemplate.GetTemplate(_eTpId);

                    KUIItemRect rect = this.AddOneItemRect();
                    rect.UpdateWithEquipTemplate(eTp);
                    rect.enableLongPress = true;
                }
            }
            else if (ddEntry.Key.ToString().CompareTo("heroes") == 0)
            {
                LitJson.JsonData arr = (LitJson.JsonData)ddEntry.Value;
                for (int i = 0; i < arr.Count; i++)
                {
                    // Missing hero fields default to level 1, classLv 1, rank 0 and rankLv 0.
                    LitJson.JsonData d = arr[i];
                    int _hTpId = 0;
                    int _level = 1;
                    int _classLv = 1;
                    int _rank = 0;
                    int _rankLv = 0;
                    if (KPersist.ContainsKey(d, "heroId"))
                    {
                        _hTpId = KPersist.AsInt(d["heroId"]);
                    }
                    
                    if (KPersist.ContainsKey(d, "level"))
                    {
                        _level = KPersist.AsInt(d["level"]);
                    }
                    
                    if (KPersist.ContainsKey(d, "classLv"))
                    {
                        _classLv = KPersist.AsInt(d["classLv"]);
                    }
                    
                    if (KPersist.ContainsKey(d, "rank"))
                    {
                        _rank = KPersist.AsInt(d["rank"]);
                    }
                    
                    if (KPersist.ContainsKey(d, "rankLv"))
                    {
                        _rankLv = KPersist.AsInt(d["rankLv"]);
                    }

                    // The grid lays out a plain wrapper object, while the hero face inside it is
                    // scaled to 0.75 and offset.
                    GameObject itemGo = NGUITools.AddChild(itemList.gameObject).gameObject;
                    KCharacter hero = KCharacter.SummonWithTemplateId(_hTpId, _level, _rank, _rankLv, _classLv);
                    KUIHeroFace rect = NGUITools.AddChild(itemGo, pfHeroFace).GetComponent<KUIHeroFace>();
                    rect.Init(hero, false);
                    rect.transform.localScale = new Vector3(0.75f,0.75f,1);
                    rect.transform.localPosition = new Vector3(-14f,12f,0);
                    // Attaches the hero so the face frame can show that hero's description.
                    KUIHeroFaceDescription des = rect.frame.gameObject.AddComponent<KUIHeroFaceDescription>(); 
                    des.showHero = hero;

                }
            }
            else if (ddEntry.Key.ToString().CompareTo("items") == 0)
            {
                // Item entries map item id keys to counts.
                LitJson.JsonData items = (LitJson.JsonData)ddEntry.Value;
                foreach (DictionaryEntry itemDd in (IOrderedDictionary)items)
                {
                    KItem itm = KItem.BuildItem(int.Parse(itemDd.Key.ToString()),
                                                    null,
                                                    int.Parse(itemDd.Value.ToString()));

                    KUIItemRect rect = this.AddOneItemRect();
                    rect.UpdateWithItem(itm);
                    rect.SetShowCount(true);
                    rect.enableLongPress = true;
                }
            }
            else if (ddEntry.Key.ToString().CompareTo("bonusList") == 0)
            {
                // A nested bonusList is read with the same rules and adds to the same grid.
                this.AddItems( (LitJson.JsonData)ddEntry.Value);
            }
            else if (ddEntry.Key.ToString().CompareTo("guildGold") == 0)
            {
                // Guild gold goes into a separate label, not the grid; the positioning in
                // ShowWithBonusData only applies once this has activated the label.
                guildGold.gameObject.SetActive(true);
                guildGold.text = string.Format( KConfig.Txt("ui_discovery_88"),
                                                ddEntry.Value.ToString() );
            }
        }
    }

    public KUIItemRect AddOneItemRect()
    {
        // Each icon also drags the scroll view, so the list scrolls when dragged over an icon.
        KUIItemRect rect = NGUITools.AddChild(itemList.gameObject, pfItemIcon).GetComponent<KUIItemRect>();
        
        UIDragScrollView dsv = rect.gameObject.AddComponent<UIDragScrollView>();
        dsv.scrollView = scrollView;
        return rect;
    }

    public void ConfirmButtonClicked()
    {
        if(dNode != null)
        {
            if(KGuildDiscoveryTools.CheckHasOpenBox(dNode.nodeId) || hasReceive)
            {
                this.Close();
            }
            else if(KGuildDiscoveryTools.CheckCanOpenBox(dNode.nodeId))
            {
                // Opening goes through KGuildDiscoveryTools with this object and the method name
                // as a string, so renaming OpenBoxCallback breaks that link.
                KGuildDiscoveryTools.OpenBox(dNode.nodeId,gameObject,"OpenBoxCallback");
            }
            else
            {
                KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_101"), 0, 0, 0);
            }
        }
        else 
        {
            this.Close();
        }
    }

    public void OpenBoxCallback()
    {
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_discovery_31"), 0, 0, 0);
        hasReceive = true;
        confirmBtnLabel.text = KConfig.Txt("ui_discovery_15");
        KMainUI.Instance ().pgGuildDiscovery.UpdateGuildDiscoveryMap();
    }
}

/*
 * Runs the screen where the player arranges up to KPlayer.reserveCount heroes on a 3x3 grid, taken
 * from their own roster or borrowed from friend, stranger or guild lists, then saves the layout
 * and can start a battle. OpenWithFormationId copies a stored formation into tempForm and loads a
 * 3D model for each occupied cell, while the tab handlers refill one pooled list of hero faces.
 * ToggleHero adds or removes one hero and keeps tempForm, showHeroObjects, heroLabels and
 * useOtherFriendIds in step. SaveFormation removes borrowed heroes before sending the layout,
 * fetches the helpers' stats, and then sends the start request for the current battleType. Static
 * fields keep the quest, saga, helper lists and helper cooldowns between openings of the page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class KPageFormation : KUIPage {
	
	/// <summary>
	/// Assigned in Start, so it points at the most recently started instance of this page.
	/// </summary>
	public static KPageFormation instance;
	public int fId;
	public UIPanel panelHeroList;
	public UIGrid gridHeroList;
	public GameObject prefabHeroFace;
	public Camera formationCamera;
	/// <summary>
	/// Working copy that all edits go to; the player's stored formation is replaced only after a
	/// successful save in SaveFormation.
	/// </summary>
	public KFormation tempForm;
	public Transform startPoint;
	/// <summary>
	/// Together with colOffset and rowIncX, spaces the grid cells in world units from startPoint;
	/// DisplayHeroInPos applies them.
	/// </summary>
	public float rowOffset;
	public float colOffset;
	public float rowIncX;
	public GameObject pfPopupFormation;
	public UIScrollView listScroll;
	public UILabel lbCount;
	public UILabel lbPower;
	public UILabel okButtonLabel;
	public UIButton okButton;
	public UILabel skipPvpLabel;
	public UILabel leftTimeLabel;
	public UIButton tabMyHeroButton;
	public UIButton tabFriendButton;
	public UIButton tabGuildButton;
	public GameObject pfFormHeroLabel;
	/// <summary>
	/// World offset (x up to y) above a hero's position; the label is placed where this point lands
	/// on screen.
	/// </summary>
	public Vector2 heroLabelPos = new Vector2(0.5f, 1.8f);
	/// <summary>
	/// Keyed by character id, like showHeroObjects, so the label and the model of one hero are
	/// found and removed together.
	/// </summary>
	public Dictionary<int, GameObject> heroLabels;
	public delegate void OnRaidStatusChanged ();
	public delegate IEnumerator RequireRaidInfo(System.Action a = null);
	public enum BattleType {quest, raid, pvp, pvp3, discovery, guildBattle};
	/// <summary>
	/// 0 means no class filter; 1 to 4 are compared with KCharacter.type in FilterList and mapped
	/// to the buttons named Filter1 to Filter4.
	/// </summary>
	private int classType;
	/// <summary>
	/// The select and unselect sizes, sprites and x positions below are the two visual states that
	/// SelectTab and UnSelectTab switch a tab button between.
	/// </summary>
	private const int selectW = 164;
	private const int selectH = 72;
	private const int uselectW = 130;
	private const int uselectH = 68;
	private const string selectSp = "UI_Button_09";
	private const string uselectSp = "UI_Button_08";
	private const float selectX = 481f;
	private const float uselectX = 484f;
	private const float selectLbX = 12f;
	private const float uselectLbX = -3f;
	public GameObject pfHeroEffect;
	public Transform filterRoot;
	
	/// <summary>
	/// Read when choosing which tabs to show and when sending the quest start request; it must be
	/// set before the page opens for a quest.
	/// </summary>
	public static int questId = 0;
	public static int sagaId = 0;
	/// <summary>
	/// The next three lists come from logic.helperHandler.list and stay null until the first fetch,
	/// which the CheckNeedUpdate methods use as the signal to fetch.
	/// </summary>
	public static JsonData friendHeroListData = null;
	public static JsonData strangerHeroListData = null;
	public static JsonData guildHeroListData = null;
	/// <summary>
	/// Pool of face widgets shared by all three tabs; a rebuild reuses entries by index and hides
	/// the ones left over, so widgets are never destroyed when switching tabs.
	/// </summary>
	private List<KUIHeroFace> heroFaceList = new List<KUIHeroFace>();
	private Dictionary<int, KCharacterController> showHeroObjects;
	/// <summary>
	/// The faces filled by the last tab rebuild; FilterList works only on these.
	/// </summary>
	private List<KUIHeroFace> tabFaceList;
	private Transform _tempObjects;
	/// <summary>
	/// Borrowed heroes keyed by their hInfo id, kept across openings and pruned to the entries of
	/// the latest list on each friend-tab rebuild; guildHeros works the same way for the guild tab.
	/// </summary>
	public static Dictionary<int,  KCharacter> otherHeros = new Dictionary<int,  KCharacter>();
	public static Dictionary<int,  KCharacter> guildHeros = new Dictionary<int,  KCharacter>();
	/// <summary>
	/// Maps a helper id to the server timestamp of its last use; a helper is blocked while that
	/// time plus useFriendInterval is still in the future.
	/// </summary>
	public static Dictionary<int, int> lastUseTimes = new Dictionary<int, int>();
	/// <summary>
	/// Helper ids, not hero ids, of the borrowed heroes now placed in tempForm; its size is capped
	/// at useOtherMax.
	/// </summary>
	private List<int> useOtherFriendIds = new List<int>();
	private static int useOtherMax = 1;
	/// <summary>
	/// Cooldown in seconds (7200 is two hours) between uses of the same helper; replaced by the
	/// server's cdTime when the helper list is fetched.
	/// </summary>
	private static int useFriendInterval = 7200;
	private static int useFriendUpdateTime = 0;
	public static BattleType battleType;

	/// <summary>
	/// Coroutine that refreshes raid state; SaveFormation runs it before a raid start, so it must
	/// be assigned before a raid battle is started from here.
	/// </summary>
	public static RequireRaidInfo requireRaidInfo;

	public static bool isRepeatRaid = false;

	private UIButton[] filters;
	Color filterNormalColor;
	Color filterSelColor;

	/// <summary>
	/// Server timestamp at which the discovery hero-selection countdown shown by Update runs out.
	/// </summary>
	private int selectFinishTime;

	/// <summary>
	/// Set while a PVP challenge request is in flight so repeated clicks do not send a second
	/// request.
	/// </summary>
	private bool isDoChallengeApi;
	/// <summary>
	/// Raw stranger entry of the helper now in use, kept for later code to read; cleared when that
	/// helper is removed or the page is closed with the close button.
	/// </summary>
	public static JsonData needAddFriendData = null;
	/// <summary>
	/// 0 is the own-hero tab, 1 the friend and stranger tab, 2 the guild tab; it also picks which
	/// dictionary FilterList reads characters from.
	/// </summary>
	private int curTabIndex;
	/// <summary>
	/// Widget from a multi-formation popup that opened this page; on Close it is refreshed with the
	/// saved formation.
	/// </summary>
	private GameObject uiFormationUnit;

	/// <summary>
	/// Gathers the filter buttons under filterRoot and takes the normal and highlight colours from
	/// the first one, so all filters share that button's colours.
	/// </summary>
	void Start()
	{
		instance = this;
		filters = new UIButton[filterRoot.childCount];
		for (int i = 0; i < filterRoot.childCount; i++) {
			filters [i] = filterRoot.GetChild (i).GetComponent<UIButton> ();
			if (i == 0) {
				filterNormalColor = filters [i].defaultColor;
				filterSelColor = filters [i].pressed;
			}
		}
		classType = 0;
		SetFilterStatus ();
	}
	
	/// <summary>
	/// Must run before a formation is loaded: it creates the dictionaries that the model and label
	/// code write into and builds the own-hero list once.
	/// </summary>
	public override void Init ()
	{
		base.Init ();
		showHeaderBar = false;
		formationCamera = KMainUI.Instance ().formationCamera;
		startPoint = KMainUI.Instance ().formStartPoint;

		formationCamera.gameObject.SetActive (true);
		formationCamera.gameObject.GetComponent<KUIDragPlayer> ().PageFormation = this;

        // Created here before UpdateHeroList, which clears and fills it, is called.
        tabFaceList = new List<KUIHeroFace>();

        KUIWindow.EmptyGrid(gridHeroList);
        heroFaceList.Clear();
		UpdateHeroList ();

		curTabIndex = 0;

		heroLabels = new Dictionary<int, GameObject> ();
		showHeroObjects = new Dictionary<int, KCharacterController> ();
		ReturnTop ();
	}
	
	public override void Open ()
	{
		base.Open ();
		// Keeps the hero list panel five depth steps above the page panel so the list draws on top
		// of it.
		panelHeroList.depth = gameObject.GetComponent<UIPanel>().depth + 5;
		KUIPopup.HideAll();
		// Clears any challenge guard left from an earlier opening so a new PVP challenge can be
		// sent.
		isDoChallengeApi = false;
    }
	
	/// <summary>
	/// Open runs first so the page is active before the loading coroutine starts; the formation
	/// type then sets the button text and tab visibility.
	/// </summary>
	public void OpenWithFormationId(int fmId = 100, GameObject uiFormationUnit = null)
	{
		fId = fmId;
		Open ();
		StartCoroutine (LoadFormation (fmId));
		UpdateWithFormatioType(fmId);
        this.uiFormationUnit = uiFormationUnit;
	}

	/// <summary>
	/// Sets the confirm button text and position and which tabs and extra labels appear for the
	/// given formation type; it also reads the static questId and battleType, so those must be set
	/// first.
	/// </summary>
	public void UpdateWithFormatioType(int fType)
	{
		if (fType == 200 || KFormation.IsPVEEliteQuestShowWithFormaionType (fType) || KFormation.IsSeniorQuestShowWithFormaionType (fType)) {
			okButtonLabel.text = KConfig.Txt ("ui_form_10");
		} else {
			okButtonLabel.text = KConfig.Txt ("ui_form_8");
		}
        // The button is reset to y = -237 on every call and moved down to -267 only when an extra
        // label below it is shown.
        Vector3 pos = okButton.transform.localPosition;
        okButton.transform.localPosition = new Vector3(pos.x, -237f, pos.z);
		skipPvpLabel.gameObject.SetActive (false);
		leftTimeLabel.gameObject.SetActive (false);

		// Friend Tab And Guild Tab
		if (fType == 200 || fType == 101 ||
			KFormation.IsPVEEliteQuestShowWithFormaionType (fType) || KFormation.IsSeniorQuestShowWithFormaionType (fType)) {
			tabFriendButton.gameObject.SetActive (false);
			tabGuildButton.gameObject.SetActive (false);
			if (fType == 101) {
				okButton.transform.localPosition = new Vector3 (pos.x, -267f, pos.z);
				skipPvpLabel.text = KConfig.Txt ("ui_pvp_35");
				skipPvpLabel.gameObject.SetActive (true);
				// The toggle shows the opposite of the stored skip flag; ChangeSkipPvpStatus
				// writes it back inverted in the same way.
				skipPvpLabel.GetComponent<UIToggle> ().value = !KLocalConfig.Instance ().skipPvp;
			}
		} else {
			// For a quest below 41 or between 30001 and 30040 the helper tabs are hidden; for
			// example questId 35 with battleType quest shows only the own-hero tab.
			if ((questId < 41 || (questId > 30000 && questId < 30041))
					&& battleType == BattleType.quest) {
				tabFriendButton.gameObject.SetActive (false);
				tabGuildButton.gameObject.SetActive (false);
			} else if (battleType == BattleType.discovery) {
				tabFriendButton.gameObject.SetActive (false);
				tabGuildButton.gameObject.SetActive (false);
                if (fType == 103)
                {
					okButton.transform.localPosition = new Vector3 (pos.x, -267f, pos.z);
					leftTimeLabel.gameObject.SetActive (true);
					// Starts the countdown that Update displays; when it reaches zero the page
					// shows a timeout message.
					selectFinishTime = KUtil.NowServerTimestamp () + KGuildDiscoveryTools.gDSelectBattleHeroLimitTime;
                }
			} else {
				tabFriendButton.gameObject.SetActive (true);
				tabGuildButton.gameObject.SetActive (true);
                // The guild tab is shown but stays disabled unless the guild feature is unlocked
                // and the player has a non-zero guildId.
                if (KUnlock.CheckUnlock(KUnlock.UnlockStatus.UnlockGuid, false) && KPlayer.Instance().guildId != 0)
                {
                    tabGuildButton.isEnabled = true;
                }
                else
                {
                    tabGuildButton.isEnabled = false;
                }
			}
		}
    }
	
	/// <summary>
	/// Rebuilds the own-hero tab from KPlayer's heroes, reusing pooled faces by index and marking
	/// each face selected, blocked or with discovery status for the current battleType.
	/// </summary>
	public void UpdateHeroList ()
	{
        tabFaceList.Clear();
        KUIHeroFace face;
		KUIFormationToggle sw;
		UIDragScrollView dragScroll;
		int index = 0;
		var characters = KPlayer.Instance().heroes;
        List<KCharacter> sortCharacters = new List<KCharacter>();
		foreach (KeyValuePair<int, KCharacter> kv in characters)
		{
			sortCharacters.Add(kv.Value);
		}
		sortCharacters.Sort (KCharacter.CompareForHeroHeadInBag);
        // Sort followed by Reverse gives the list in the opposite order of
        // CompareForHeroHeadInBag.
        sortCharacters.Reverse();
        // Faces are named 1001, 1002 and so on in list order, so a grid that orders children by
        // name keeps this order.
        int uiIndex = 1000;
        foreach (KCharacter hero in sortCharacters)
		{
            uiIndex = uiIndex + 1;
			if (heroFaceList.Count > index) {
				face = heroFaceList[index];
				face.gameObject.SetActive (true);
			} else {
				face = NGUITools.AddChild (gridHeroList.gameObject, prefabHeroFace).GetComponent<KUIHeroFace> ();
				heroFaceList.Add (face);
			}
            face.gameObject.name = uiIndex.ToString();
            tabFaceList.Add(face);
			index++;

			face.transform.localScale = new Vector3 (0.7f, 0.7f);
			face.Init (hero, true);
			sw = face.frame.gameObject.GetComponent<KUIFormationToggle> ();
			// Pooled faces may already carry the toggle and drag components from an earlier
			// rebuild, so they are added only when missing.
			if (sw == null) {
				sw = face.frame.gameObject.AddComponent<KUIFormationToggle> ();
			}
			dragScroll = face.frame.gameObject.GetComponent<UIDragScrollView> ();
			if (dragScroll == null) {
				dragScroll = face.frame.gameObject.AddComponent<UIDragScrollView>();
			}
			// Lets dragging a face scroll the hero list instead of stopping the drag at the face.
			dragScroll.scrollView = listScroll;
			sw.id = hero.id;
			if (tempForm != null && tempForm.ContainsId (hero.id)) {
				face.SetSelected (true);
			} else {
				face.SetSelected (false);
			}
			face.SetUsed (false, 0);
			sw.canAdd = true;
			face.SetName (null);

			if (battleType == BattleType.discovery) {
				// 1 blocks the hero and shows empty bars, 2 blocks the hero but shows its bars,
				// and 0 leaves it usable with its bars.
				int canBattle = CheckCanBattleInDiscovery (hero.id);
				if (canBattle == 1) {
					face.SetUnabelForUse (false, KConfig.Txt ("ui_discovery_36"));
					face.SetStatus (true, 0, 0);
					sw.canAdd = false;
				} else {
					float value = 1.0F;
					float fury = 0.0F;
					int consumHpInDiscovery = GetConsumeHpInDiscovery (hero.id);
					int currentHp = GetCurrentHpInDiscovery (hero.id);
					// Bar fill is the remaining share of HP; for example currentHp 300 and
					// consumed 100 give 300 / 400 = 0.75.
					value = (float)currentHp / (float)(consumHpInDiscovery + currentHp);
					int currentFury = GetCurrentFuryInDiscovery (hero.id);
					// Fury is shown on a 0 to 1 scale, so a stored fury of 500 fills half the bar.
					fury = currentFury / 1000.0F;
					face.SetStatus (true, value, fury);
					if (canBattle == 0) {
						face.SetUnabelForUse (true, null);
					} else if (canBattle == 2) {
						face.SetUnabelForUse (false, KConfig.Txt ("ui_discovery_36"));
						sw.canAdd = false;
					}
				}
			} else if (battleType == BattleType.pvp3) {
				face.SetStatus (false, 0, 0);
				int otherFormationId = KPlayer.Instance ().FindHeroInOtherFormation (hero.id, fId);
				if (otherFormationId != 0) {
					// A hero placed in another team is blocked and labelled with that team's
					// number; formation 201 shows as "Team 1".
					face.SetUnabelForUse (false, "Team " + (otherFormationId - 200));
					sw.canAdd = false;
				}
			} else if (battleType == BattleType.guildBattle) {
                face.SetStatus(false, 0, 0);
                int otherFormationId = KPlayer.Instance().FindHeroInOtherFormation(hero.id, fId);
                if (otherFormationId != 0)
                {
                    // Guild battle formations are numbered from 301, so formation 301 shows as
                    // "Team 1" and 302 as "Team 2".
                    face.SetUnabelForUse(false, "Team " + (otherFormationId - 301 + 1));
                    sw.canAdd = false;
                }
            } else {
				face.SetStatus (false, 0, 0);
			}
		}
		// Faces left over from a longer earlier list are hidden, not destroyed, so the pool can be
		// reused.
		for (int i = index; i < heroFaceList.Count; i++) {
			face = heroFaceList[i];
			face.gameObject.SetActive(false);
		}

        // Discovery faces show status bars, so the rows are taller there.
        if (battleType == BattleType.discovery)
        {
            gridHeroList.cellHeight = 105f;
        }
        else
        {
		    gridHeroList.cellHeight = 95f;
        }
        gridHeroList.Reposition();
	}

	/// <summary>
	/// Fills the friend tab from friendHeroListData and then strangerHeroListData, reusing cached
	/// KCharacter objects and marking helpers that are still on cooldown. Both lists must already
	/// be fetched.
	/// </summary>
	public void UpdateFriendHeroList()
    {
        tabFaceList.Clear();
		KCharacter hero;
		KUIHeroFace face;
		KUIFormationToggle sw;
		UIDragScrollView dragScroll;
		int index = 0;
		List<int> cleraKeys = new List<int> ();
		JsonData tempData = null;
        // The counter keeps rising across both lists, so stranger faces are named after all friend
        // faces.
        int uiIndex = 1000;
        for (int i = 0; i < 2; i++)
        {
            if (i == 0)
            {
                tempData = friendHeroListData;
            }
            else if (i == 1)
            {
                tempData = strangerHeroListData;
            }

            if (tempData.IsArray)
            {
                for (int j = 0; j < tempData.Count; j++)
                {
                    uiIndex = uiIndex + 1;
                    JsonData heroData = tempData[j];
                    // Entries without both a helper id and an hInfo block are skipped and take no
                    // face.
                    if (KPersist.ContainsKey(heroData, "id") && KPersist.ContainsKey(heroData, "hInfo"))
                    {
                        int heroId = KPersist.AsInt(heroData ["hInfo"] ["id"]);
                        if (otherHeros.ContainsKey(heroId))
                        {
                            hero = otherHeros[heroId];
                        }
                        else
                        {
                            hero = new KCharacter();
                            hero.InitWithJson(heroData ["hInfo"]);
                            // Cached by hero id so a later rebuild reuses the same KCharacter
                            // instead of parsing the JSON again.
                            otherHeros[heroId] = hero;
                        }
                        cleraKeys.Add(heroId);
                    }
                    else
                    {
                        continue;
                    }

                    if (heroFaceList.Count > index)
                    {
                        face = heroFaceList [index];
                        face.gameObject.SetActive (true);
                    }
                    else
                    {
                        face = NGUITools.AddChild(gridHeroList.gameObject, prefabHeroFace).GetComponent<KUIHeroFace>();
                        heroFaceList.Add (face);
                    }
                    tabFaceList.Add(face);
                    index++;

                    face.transform.localScale = new Vector3(0.7f, 0.7f);
                    face.Init (hero, true);
                    sw = face.frame.gameObject.GetComponent<KUIFormationToggle> ();
                    if (sw == null)
                    {
                        sw = face.frame.gameObject.AddComponent<KUIFormationToggle> ();
                    }
                    dragScroll = face.frame.gameObject.GetComponent<UIDragScrollView> ();
                    if (dragScroll == null)
                    {
                        dragScroll = face.frame.gameObject.AddComponent<UIDragScrollView>();
                    }
                    dragScroll.scrollView = listScroll;
                    sw.id = hero.id;
                    if (tempForm != null && tempForm.ContainsId (hero.id))
                    {
                        face.SetSelected (true);
                    }
                    else
                    {
                        face.SetSelected (false);
                    }
                    // The cooldown is keyed by the helper id ("id"), not by the hero id inside
                    // hInfo.
                    if (CheckLastUseTime(KPersist.AsInt(heroData["id"])))
                    {
                        face.SetUsed(true, lastUseTimes[KPersist.AsInt(heroData["id"])]);
                        sw.canAdd = false;
                        // Adding 9999 to the name puts helpers on cooldown after all usable ones
                        // when the grid orders by name; for example 1003 becomes 11002.
                        face.gameObject.name = (uiIndex + 9999).ToString();
                    }
                    else
                    {
                        face.SetUsed(false, 0);
                        sw.canAdd = true;
                        face.gameObject.name = uiIndex.ToString();
                    }
                    if (KPersist.ContainsKey(heroData, "name"))
                    {
                        string showHeroName = heroData["name"].ToString();
                        // Names longer than six characters are cut to five plus an ellipsis;
                        // "Abcdefgh" becomes "Abcde...".
                        if (showHeroName.Length > 6)
                        {
                            showHeroName = showHeroName.Substring(0, 5) + "...";
                        }
                        face.SetName(showHeroName);
                    }
                    else
                    {
                        face.SetName(null);
                    }
                    face.SetStatus(false, 0, 0);
                }
            }
        }
		for (int i = index; i < heroFaceList.Count; i++) {
			face = heroFaceList [i];
			face.gameObject.SetActive (false);
		}
        // Removes from the cache every borrowed hero that no longer appears in either list, so
        // otherHeros mirrors the last fetched lists.
        List<int> heroClear = new List<int>();
        foreach (KeyValuePair<int, KCharacter> kv in  otherHeros)
        {
            if (cleraKeys.Contains(kv.Key))
            {

            }
            else
            {
                heroClear.Add(kv.Key);
            }
        }
        for (int i = 0; i < heroClear.Count; i++)
        {
            otherHeros.Remove(heroClear[i]);
        }
        gridHeroList.cellHeight = 105f;
        gridHeroList.Reposition ();
	}

    /// <summary>
    /// Same steps as UpdateFriendHeroList but for guildHeroListData and the guildHeros cache.
    /// </summary>
    public void UpdateGuildHeroList()
    {
        tabFaceList.Clear();
        KCharacter hero;
        KUIHeroFace face;
        KUIFormationToggle sw;
        UIDragScrollView dragScroll;
        int index = 0;
        List<int> cleraKeys = new List<int>();
        JsonData tempData = null;
        int uiIndex = 1000;
        tempData = guildHeroListData;
        if (tempData.IsArray)
        {
            for (int j = 0; j < tempData.Count; j++)
            {
                uiIndex = uiIndex + 1;
                JsonData heroData = tempData[j];
                if (KPersist.ContainsKey(heroData, "id") && KPersist.ContainsKey(heroData, "hInfo"))
                {
                    // Keyed by the hero id inside hInfo, which is also what each face's toggle and
                    // ToggleHero use.
                    int heroId = KPersist.AsInt(heroData["hInfo"]["id"]);
                    if (guildHeros.ContainsKey(heroId))
                    {
                        hero = guildHeros[heroId];
                    }
                    else
                    {
                        hero = new KCharacter();
                        hero.InitWithJson(heroData["hInfo"]);
                        guildHeros[heroId] = hero;
                    }
                    cleraKeys.Add(heroId);
                }
                else
                {
                    continue;
                }

                if (heroFaceList.Count > index)
                {
                    face = heroFaceList[index];
                    face.gameObject.SetActive(true);
                }
                else
                {
                    face = NGUITools.AddChild(gridHeroList.gameObject, prefabHeroFace).GetComponent<KUIHeroFace>();
                    heroFaceList.Add(face);
                }
                tabFaceList.Add(face);
                index++;

                face.transform.localScale = new Vector3(0.7f, 0.7f);
                face.Init(hero, true);
                sw = face.frame.gameObject.GetComponent<KUIFormationToggle>();
                if (sw == null)
                {
                    sw = face.frame.gameObject.AddComponent<KUIFormationToggle>();
                }
                dragScroll = face.frame.gameObject.GetComponent<UIDragScrollView>();
                if (dragScroll == null)
                {
                    dragScroll = face.frame.gameObject.AddComponent<UIDragScrollView>();
                }
                dragScroll.scrollView = listScroll;
                sw.id = hero.id;
                if (tempForm != null && tempForm.ContainsId(hero.id))
                {
                    face.SetSelected(true);
                }
                else
                {
                    face.SetSelected(false);
                }
                // As on the friend tab, a guild helper on cooldown is shown as used and cannot be
                // added.
                if (CheckLastUseTime(KPersist.AsInt(heroData["id"])))
                {
                    face.SetUsed(true, lastUseTimes[KPersist.AsInt(heroData["id"])]);
                    sw.canAdd = false;
                    face.gameObject.name = (uiIndex + 9999).ToString();
                }
                else
                {
                    face.SetUsed(false, 0);
                    sw.canAdd = true;
                    face.gameObject.name = uiIndex.ToString();
                }
                if (KPersist.ContainsKey(heroData, "name"))
                {
                    string showHeroName = heroData["name"].ToString();
                    if (showHeroName.Length > 6)
                    {
                        showHeroName = showHeroName.Substring(0, 5) + "...";
                    }
                    face.SetName(showHeroName);
                }
                else
                {
                    face.SetName(null);
                }
                face.SetStatus(false, 0, 0);
            }
        }
        for (int i = index; i < heroFaceList.Count; i++)
        {
            face = heroFaceList[i];
            face.gameObject.SetActive(false);
        }
        // Keeps guildHeros limited to the heroes in the latest guild list.
        List<int> heroClear = new List<int>();
        foreach (KeyValuePair<int, KCharacter> kv in guildHeros)
        {
            if (cleraKeys.Contains(kv.Key))
            {

            }
            else
            {
                heroClear.Add(kv.Key);
            }
        }
        for (int i = 0; i < heroClear.Count; i++)
        {
            guildHeros.Remove(heroClear[i]);
        }
        gridHeroList.cellHeight = 105f;
        gridHeroList.Reposition();
    }

	/// <summary>
	/// Copies the stored formation into tempForm by cloning its grid, so edits made on this page
	/// leave the stored one untouched until saved.
	/// </summary>
	public IEnumerator LoadFormation(int index)
	{
		fId = index;
		tempForm = new KFormation (0);
		KFormation form = KPlayer.Instance ().GetFormation (fId);
		tempForm.formationId = form.formationId;
		tempForm.type = form.type;
		tempForm.Grids = (int[,])form.Grids.Clone ();
		// Grids is indexed [row, col]; a value of 0 or less means an empty cell.
		for (int col = 0; col < 3; col++) {
			for (int row = 0; row < 3; row++)
			{
				int cid = tempForm.Grids[row, col];
				// In discovery, heroes that may not fight now (any result other than 0) are taken
				// out of the copy instead of being marked in the list.
				if (battleType == BattleType.discovery && CheckCanBattleInDiscovery (cid) != 0) {
					tempForm.Remove (cid);
				} else if (cid > 0) {
					ShowSelectedInList (cid, true);
				}	
			}
		}
		UpdateSummary();
		// The short wait lets the page finish opening before the models start to load.
		yield return new WaitForSeconds(0.05f);
		for (int col = 0; col < 3; col++)
		{
			for (int row = 0; row < 3; row++)
			{
				int cid = tempForm.Grids[row, col];
				if (cid > 0)
				{
					// Models are loaded one after another, each waiting for the previous coroutine
					// to finish.
					yield return StartCoroutine (ShowHeroInPos(cid, row, col));
				}
			}
		}
	}

	/// <summary>
	/// Lazily creates one parent object for the empty GameObjects made while loading; Close
	/// destroys it together with its children.
	/// </summary>
	private Transform TempObjects ()
	{
		if (_tempObjects == null) {
			_tempObjects = new GameObject ().transform;
		}
		return _tempObjects;
	}

	/// <summary>
	/// An empty GameObject is passed to DisplayHeroCallback right away, so a controller and label
	/// appear in the cell at once; when the asset loader finishes, it calls DisplayHeroCallback
	/// again and the second object replaces the first in showHeroObjects.
	/// </summary>
	private IEnumerator ShowHeroInPos (int heroId, int row, int col)
	{
		GameObject fakeHero = new GameObject ();
		fakeHero.transform.parent = TempObjects ();
		DisplayHeroCallback (fakeHero, heroId, row, col);

		int objid = KPlayer.Instance ().heroes [heroId].heroId;
		
		// Only parameters 1 to 3 are bound here; parameter 0 is left for the loaded prefab.
		EventDelegate ed = new EventDelegate(this, "DisplayHeroCallback");
		ed.parameters[1] = new EventDelegate.Parameter(heroId);
		ed.parameters[2] = new EventDelegate.Parameter(row);
		ed.parameters[3] = new EventDelegate.Parameter(col);
		yield return StartCoroutine(KAssetLoader.Instance().LoadCharacterAsync(objid, ed, 0f));
	}
	
	private void DisplayHeroCallback(GameObject prefabHero, int heroId, int row, int col)
	{
		if (prefabHero != null)
		{
			// If the hero was removed while its model was loading, nothing is created, so a late
			// load does not bring a removed hero back.
			if (!tempForm.ContainsId(heroId)) {
				return;
			}
			KCharacterController hero = (Instantiate(prefabHero) as GameObject).AddComponent<KCharacterController>();
			hero.isInBattle = false;
			hero.character = KPlayer.Instance().heroes[heroId];
			// An earlier object for the same hero is destroyed before being replaced, so each hero
			// has one model in the scene.
			if (showHeroObjects.ContainsKey(heroId))
			{
				Destroy(showHeroObjects[heroId].gameObject);
				showHeroObjects[heroId] = hero;
			}
			else
			{
				showHeroObjects.Add(heroId, hero);
			}
			DisplayHeroInPos(hero, row, col);
		}
	}
	
	/// <summary>
	/// Places the model at its cell. With startPoint x = 0, colOffset = 2 and rowIncX = 0.5, the
	/// cell at row 1, column 2 sits at x = 4.5 and rowOffset units nearer on z, so each row is
	/// shifted sideways.
	/// </summary>
	private void DisplayHeroInPos(KCharacterController hero, int row, int col)
	{
        hero.gameObject.transform.position = new Vector3(startPoint.position.x + colOffset * col + rowIncX * row, startPoint.position.y, startPoint.position.z - rowOffset * row);
        // Turns the model towards a point one unit along +x and one unit along -z, so every hero
        // faces the same diagonal.
        hero.gameObject.transform.LookAt(new Vector3(hero.gameObject.transform.position.x + 1, hero.gameObject.transform.position.y, hero.gameObject.transform.position.z - 1));
		hero.gridRow = row;
		hero.gridColumn = col;
		// IdCharacterDict links tempForm to the controller now shown for each hero id.
		if (tempForm.IdCharacterDict.ContainsKey(hero.character.id)) {
			tempForm.IdCharacterDict[hero.character.id] = hero;
		} else {
			tempForm.IdCharacterDict.Add(hero.character.id, hero);
		}
		// Only plays the idle clip when the model has legacy Animation with a clip named idle1.
		if (hero.gameObject.transform.animation != null && hero.gameObject.transform.animation["idle1"])
		{
			hero.gameObject.transform.animation.Play ("idle1");
		}
		UpdateHeroLabel (hero);
	}
	
	public void CloseButtonClicked ()
	{
        needAddFriendData = null;
		Close();
	}
	
	public override void Close ()
	{
        //如果有英雄正在加载（主要是英雄加载比摆放阵形慢导致的问题）暂时不可以关闭
        if (KAssetLoader.HasCharaInLoad()) {
            return;
        }

		// Formation type 103 holds a guild discovery node lock that is released when leaving the
		// page.
		if (fId == 103) {
			KGuildDiscoveryTools.ReleaseNodeLock (KGuildDiscoveryTools.challengeNodeId, null, null);
		}
		base.Close ();
		// The shared formation camera belongs to the main UI, so it is switched off here; Init
		// switches it on again.
		formationCamera.gameObject.SetActive (false);
		DestroyShowHeroObjects();
		Destroy (TempObjects ().gameObject);
		KUIPage.ShowTop ();
		KUIPopup.ShowAll ();

        if (uiFormationUnit != null)
        {
            KPopupMultiFormations multiFormations = uiFormationUnit.GetComponentInParent<KPopupMultiFormations>();
            if (multiFormations != null)
            {
                // The popup row is refreshed from formations[fId], so it shows the saved data, not
                // unsaved edits in tempForm.
                multiFormations.UpdateFormationUnit(uiFormationUnit, KPlayer.Instance().formations[fId]);
                multiFormations.UpdateTotalPower();
            }
        }
	}
	
	/// <summary>
	/// Used by list toggles and by clicks on hero labels. If the hero is placed it is removed with
	/// its model and label; otherwise it is added at the cell chosen by tempForm.Add, after checks
	/// for free slots, the helper limit and a duplicate hero type.
	/// </summary>
	public void ToggleHero(int heroId)
	{
		if (tempForm.ContainsId (heroId)) { //The hero is in formation
			if (otherHeros.ContainsKey (heroId)
				|| guildHeros.ContainsKey (heroId)) {
				// Removing a borrowed hero frees its helper slot, so another helper can be chosen.
				int pId = GetFriendIdWithHeroId (heroId);
				if (useOtherFriendIds.Contains (pId)) {
					useOtherFriendIds.Remove (pId);
					needAddFriendData = null;
				}
			}
			ShowSelectedInList(heroId, false);
			tempForm.Remove(heroId);
			if (showHeroObjects.ContainsKey(heroId))
			{
                Destroy(showHeroObjects[heroId].gameObject);
                showHeroObjects.Remove(heroId);
			}
			RemoveHeroLabel(heroId);
			UpdateSummary();
		} else if (tempForm.CharacterCount() >= KPlayer.reserveCount) {
			KMainUI.CreateFloatMsg (KConfig.Txt ("ui_form_11"), 0, 0, 0);
		} else {//The hero is not in formation
            KCharacter hc = GetCharacterWithHeroId(heroId);
            if (hc == null)
            {
                return;
            }
            if (otherHeros.ContainsKey(heroId)
                || guildHeros.ContainsKey(heroId))
            {
                // With useOtherMax set to 1, a second borrowed hero is refused while one is
                // already placed.
                if (useOtherFriendIds.Count >= useOtherMax)
                {
                    KMainUI.CreateFloatMsg(KConfig.Txt("ui_form_12"), 0, 0, 0);
                    return;
                }
            }
            // Two different hero instances of the same template may not be placed together.
            if (CheckHasSameHero(hc)) {
				KMainUI.CreateFloatMsg (KConfig.Txt ("ui_form_13"), 0, 0, 0);
				return;
			}
			// Returns the chosen cell as [row, col], which the display calls below use.
			int[] location = tempForm.Add (hc);
            ShowSelectedInList(heroId, true);
            if (otherHeros.ContainsKey(heroId)
                || guildHeros.ContainsKey(heroId))
            {
                int pId = GetFriendIdWithHeroId (heroId);
				useOtherFriendIds.Add (pId);
				needAddFriendData = GetNeedAddFriendData (pId);
            }

			// As in ShowHeroInPos, an empty object is shown right away and the real model replaces
			// it when LoadCharacter calls back.
			GameObject fakeHero = new GameObject ();
			fakeHero.transform.parent = TempObjects ();
			ToggleHeroCallBack(fakeHero, hc, location[0], location[1]);

			EventDelegate ed = new EventDelegate(this, "ToggleHeroCallBack");
			ed.parameters[1] = new EventDelegate.Parameter(hc);
			ed.parameters[2] = new EventDelegate.Parameter(location[0]);
			ed.parameters[3] = new EventDelegate.Parameter(location[1]);
            KAssetLoader.LoadCharacter(hc.heroId, ed, 0.05f);
		}
		KTutorialController.CheckAndShowTutorial ();
	}
	
	private void ToggleHeroCallBack(GameObject prefabHero, KCharacter hc, int row, int col)
	{
		if (prefabHero != null)
		{
			// Skips creating the model if the hero was taken out again before the load finished.
			if (!tempForm.ContainsId(hc.id)) {
				return;
			}
			KCharacterController hero = (Instantiate(prefabHero) as GameObject).AddComponent<KCharacterController>();
			hero.isInBattle = false;
			hero.character = hc;
			if (showHeroObjects.ContainsKey(hero.character.id))
			{
				Destroy(showHeroObjects[hero.character.id].gameObject);
				showHeroObjects[hero.character.id] = hero;
			}
			else
			{
				showHeroObjects.Add(hero.character.id, hero);
			}
			// Uses the KCharacter passed in, not a lookup in KPlayer heroes, so borrowed heroes
			// can be displayed too.
			DisplayForTogglingHero(hero, row, col);
		}
	}
	
	private void DisplayForTogglingHero(KCharacterController hero, int row, int col)
	{
		if (hero != null)
		{
			DisplayHeroInPos(hero, row, col);
			
			// The spawn effect appears 1.5 units above the hero and is given a self-destroy
			// component so it removes itself.
			GameObject effect = Instantiate(pfHeroEffect) as GameObject;
			effect.transform.position = hero.transform.position + new Vector3(0, 1.5f, 0);
			effect.AddMissingComponent<KSelfDestory>();
		}
		UpdateSummary();
	}
	
	/// <summary>
	/// Creates or reuses the floating label for a placed hero, positions it over the model and
	/// fills its child widgets by name; a click on a new label is wired to ToggleHero, so clicking
	/// it removes the hero.
	/// </summary>
	public void UpdateHeroLabel(KCharacterController hero)
	{
		GameObject labelObject = null;
		if (heroLabels.ContainsKey (hero.character.id)) {
			labelObject = heroLabels [hero.character.id];
		} else {
			labelObject = NGUITools.AddChild (gameObject, pfFormHeroLabel);
			heroLabels.Add(hero.character.id, labelObject);
			
			EventDelegate ed = new EventDelegate(this, "ToggleHero");
			ed.parameters[0] = new EventDelegate.Parameter(hero.character.id);
			NGUITools.AddMissingComponent<UIButton>(labelObject).onClick.Add(ed);
		}
		
		// Converts the point above the hero to screen space through the formation camera, then
		// back to world space through the UI camera, so the label follows the 3D model on screen.
		Vector3 pos3D = formationCamera.WorldToScreenPoint (hero.transform.position + new Vector3 (heroLabelPos.x, heroLabelPos.y, 0));
		labelObject.transform.position = KMainUI.Instance ().uiCamera.ScreenToWorldPoint (new Vector3 (pos3D.x, pos3D.y, 0));
		
		GameObject child = null;
		GameObject warning = null;
		bool needToBeing = false;
		for (int i = 0; i < labelObject.transform.childCount; i++) {
			child = labelObject.transform.GetChild(i).gameObject;
			if (child.name == "Label Name") {
				UILabel namePlate = child.GetComponent<UILabel>();
				namePlate.text = hero.character.Name();
				namePlate.color = KUtil.ColorForRarity(hero.character.heroTemplate.rarity);
				
			} else if (child.name == "Label Lv") {
				child.GetComponent<UILabel>().text = "Lv " + hero.character._heroLvl.ToString() + " " + KConfig.Txt ("hct_" + hero.character.type.ToString ());
				
			} else if (child.name == "Label Power") {
				child.GetComponent<UILabel>().text = hero.character._heroPower.ToString();
				
			} else if (child.name == "Label Hint") {
				// The hint uses NGUI colour codes: green when a required hero is placed or the
				// hero is not required, red when a required hero is missing.
				string strFrmHint = string.Empty;
				if (hero.character.IsNeedToBring()) {
					if (tempForm.ContainsId(hero.character.id)) {
						strFrmHint += "[00FF00]";
					} else {
						strFrmHint += "[FF0000]";
						needToBeing = true;
					}
					strFrmHint += KConfig.Txt("ui_form_14") + "[-]";
				} else {
					strFrmHint += "[00FF00]" + KConfig.Txt("ui_form_15") + "[-]";
				}
				child.GetComponent<UILabel>().text = strFrmHint;
				
			} else if (child.name == "Icon Warning") {
				warning = child;
				
			}
		}
		// The warning icon is shown only when the hint turned red.
		if (warning != null) {
			if (needToBeing) {
				warning.SetActive(true);
			} else {
				warning.SetActive(false);
			}
		}
	}
	
	public void RemoveHeroLabel (int id)
	{
		if (heroLabels.ContainsKey (id))
		{
			Destroy (heroLabels [id]);
			heroLabels.Remove (id);
		}
	}
	
	/// <summary>
	/// Saves tempForm without borrowed heroes and sends it only if it differs from the stored
	/// formation, then fetches helper stats and, when startBattle is set, starts the battle for
	/// battleType. A failed request ends the coroutine early, so close is not applied in that case.
	/// </summary>
	public IEnumerator SaveFormation(int index, bool close, bool startBattle, bool sweep, bool buy)
	{
		int saveIndex = KPlayer.Instance().GetExsitedFormationIndexWithIndex(index);
		KFormation newForm = new KFormation(0);
		newForm.formationId = tempForm.formationId;
		newForm.type = tempForm.type;
		newForm.Grids = (int[,])tempForm.Grids.Clone ();
		// Borrowed heroes are taken out of the saved copy, so the stored formation only holds the
		// player's own heroes.
		if (useOtherFriendIds.Count > 0) {
			for (int i = 0; i < useOtherFriendIds.Count; i++) {
				int pId = useOtherFriendIds[i];
				int hId = GetHeroIdWithFriendId(pId);
				if (newForm.ContainsId(hId)) {
					newForm.Remove(hId);
				}
			}
		}
		// The request is skipped when the slot already holds an identical formation, and saveIndex
		// then stays as returned.
		if (!(saveIndex >= 0 && 
             KPlayer.Instance().formations[saveIndex] != null && 
            KPlayer.Instance().formations[saveIndex].SameAs (newForm)
            )) {
			Hashtable ht = new Hashtable ();
			ht["type"] = newForm.type;
			ht ["formation"] = newForm.ToHash ();
            ht["power"] = newForm.GetFormationPower();
            KConnectorApi api = new KConnectorApi();        
            yield return api.Request ("logic.playerHandler.saveFormation", ht);
			KDebug.Log("Save formation");
			KResponse<JsonData> res = api.LastResponse();
			if (res.code == 200)
			{
				saveIndex = (saveIndex < 0) ? (-1 * (saveIndex + 1)) : saveIndex;
				KPlayer.Instance().formations[saveIndex] = newForm;
                // A new formation has id 0 until the server returns the assigned id in the
                // response data.
                if (newForm.formationId == 0 && res.data != null && res.data != null)
                {
                    KPlayer.Instance().formations[saveIndex].formationId = KPersist.AsInt(res.data);
                }

				if (!startBattle)
				{
					KMainUI.CreateFloatMsg(KConfig.Txt("ui_form_17"), 0, 0, 0);
				}
			}
			else
			{
				yield break;
			}
		}

		if (useOtherFriendIds.Count > 0)
		{
			Hashtable htHelper = new Hashtable ();
			htHelper["pids"] = useOtherFriendIds;
			htHelper["aHeroId"] = GetHeroIdWithFriendId(useOtherFriendIds[0]);
			// Only the first helper's hero id is sent as aHeroId, which fits the limit of one
			// helper.
			htHelper["type"] = 3;
			KConnectorApi apiHelper = new KConnectorApi();
			yield return apiHelper.Request("logic.heroHandler.getFighterInfos", htHelper);
			KResponse<JsonData> resHelper = apiHelper.LastResponse();
			if (resHelper.code != 200)
			{
				yield break;
			}
			KDebug.Log("Get Friend Hero Data Success!!!");
			for (int i = 0; i < useOtherFriendIds.Count; i++) {
				int pId = useOtherFriendIds[i];
				KCharacter helper = new KCharacter();
				// The response is keyed by helper id as a string, and the first hero in each
				// heroList is taken as the helper.
				JsonData helperData = resHelper.data[pId.ToString()];
				JsonData heroList = helperData["heroList"];
				JsonData heroInfo = heroList[0];
				helper.InitWithJson(heroInfo);
				if (otherHeros.ContainsKey(pId)) {
					otherHeros[pId] = helper;
				} else if (guildHeros.ContainsKey(pId)) {
					guildHeros[pId] = helper;
				}
				if (KPersist.ContainsKey(helperData, "equipList") && helperData["equipList"] != null) {
					// The equipment list is forced to array type before it is read with Count and
					// an index.
					helperData["equipList"].SetJsonType(JsonType.Array);
					for (int j = 0; j < helperData["equipList"].Count; j++) {
						KEquipment equip = new KEquipment(helperData["equipList"][j]);
						// Only equipment worn by a hero (heroId above 0) adds its attribute
						// modifiers to the helper.
						if (equip.heroId > 0) {
							foreach (KeyValuePair<int, KAttributeModifier> kv in equip.Attributes) {
								helper.GetAttrWithIndex(kv.Key).modifier.Plus(kv.Value);
							}
							helper.equips.Add(equip);
						}
					}
				}
				// The battle stage reads the helper and the full tempForm, which still includes
				// the borrowed hero.
				KStage.helperCharacter = helper;
				KStage.battllFormationWithHelper = tempForm;
			}
		}
		
		if (startBattle)
		{
			if (battleType == BattleType.quest) {
				// A quest start needs a positive questId; otherwise a warning is shown and nothing
				// is sent.
				if (questId <= 0) {
					KPopupMessage.Create("Warning", "You must choose a quest to start with", true);
					yield break;
				} else {
					KQuestMap.LoadChapterWaveData(KQuestMap.quests[questId].chapterId);
				}
			}
			
			Hashtable ht1 = new Hashtable ();
			KConnectorApi api1 = new KConnectorApi();        
			if (battleType == BattleType.quest) {
				ht1["questId"] = questId;
				ht1["mopUp"] = 0;
				ht1 ["formationId"] = KPlayer.Instance ().formations [saveIndex].formationId;
				if (useOtherFriendIds.Count > 0) {
					ht1["helperIds"] = useOtherFriendIds;
				}
				yield return api1.Request ("logic.questHandler.startInstance", ht1);
			} else if (battleType == BattleType.raid) {
                KDebug.Log("request raidinfo");
                // Raid state is refreshed first; a raid whose status is not 0 is not started and
                // the page goes back.
                yield return StartCoroutine(KPageFormation.requireRaidInfo());
                KDebug.Log("request raidinfo done");
				if (KPlayer.Instance().raids[KPageFormation.sagaId].status != 0)
				{
                    formationCamera.gameObject.SetActive(false);
					KUIPage.Back();
					yield break;
				}
				ht1["sagaId"] = KPageFormation.sagaId;
				ht1["formationId"] = KPlayer.Instance ().formations [saveIndex].formationId;
                KDebug.Log("out formation id *****************" + KPlayer.Instance().formations[saveIndex].formationId);
				ht1["hasHelper"] = 0;
                if (useOtherFriendIds.Count > 0)
                {
                    ht1["hasHelper"] = 1;
                    ht1["helperIds"] = useOtherFriendIds;
                }
				yield return api1.Request("logic.sagaHandler.startSaga", ht1);
            }
			else if (battleType == BattleType.pvp)
			{
				// PVP and discovery send their own requests and finish here, so the shared
				// response handling below does not run for them.
				ChallengePlayer(KPagePVP.selectPlayerId, KPlayer.Instance().formations[saveIndex].formationId);
				yield break;
			}
            else if (battleType == BattleType.discovery)
            {
                DiscoveryStart();
                yield break;
            }

			KResponse<JsonData> res1 = api1.LastResponse ();
			// This response code sends the player back and, if the raid detail page is now on top,
			// reloads it with the current raid.
			if (res1.code == 16006)
			{
				KUIPage.Back();
				if (KUIPage.navigator.Peek() is KPageRaidDetail)
				{
					(KUIPage.navigator.Peek() as KPageRaidDetail).InitWithRaid(KPlayer.Instance().raids[KPageFormation.sagaId], false);
				}
				yield break;
			}
			if (res1.code != 200)
			{
				yield break;
			} else {
				KPlayer.Instance().SetStamina(KPersist.AsInt(res1.data["stamina"]), KPersist.AsInt(res1.data["staminaUpTime"]));
				KStage.battleId = KPersist.AsInt(res1.data["battleId"]);
                KDebug.Log("SAGA ID***********"+ KStage.battleId);
				// When the server sends no wave drops, an empty JSON array is stored so later code
				// can still read a list.
				if ( ((IDictionary)res1.data).Contains ("waveDrop")) {
					KStage.waveDrops = res1.data["waveDrop"];
				} else {
					KStage.waveDrops = new JsonData();
					KStage.waveDrops.SetJsonType(JsonType.Array);
				}
				if (battleType == BattleType.raid){
					KStage.bonus = res1.data["bonusList"];
				}

                // bonusListDetails, when present, overrides bonusList, using its first entry.
                if (KPersist.ContainsKey(res1.data, "bonusListDetails"))
                {
                    KStage.bonus = res1.data["bonusListDetails"][0];
                }

				KStage.formationIndex = saveIndex;
				if (useOtherFriendIds.Count > 0) {
					// Each helper used gets the current server time as its last use, which starts
					// its cooldown in CheckLastUseTime.
					for (int i = 0; i < useOtherFriendIds.Count; i++) {
						int pId = useOtherFriendIds[i];
						lastUseTimes[pId] = KUtil.NowServerTimestamp();
					}
				}
				
				if (battleType == BattleType.quest)
				{
					KStage.mode = KStage.Mode.PVE;
					KStage.quest = KQuestMap.quests[questId];
                    KStage.waveData = KQuestMap.GetWaveDataForQuest(KQuestMap.quests[questId]);
					// lastIsNew is true only when the quest had not been cleared before this
					// battle.
					if (KStage.quest.IsCleared())
					{
						KPageMap.lastIsNew = false;
					}
					else
					{
						KPageMap.lastIsNew = true;
					}
                    
					KPageMap.getHeroFromQuest = null;
				}
				else if (battleType == BattleType.raid)
				{
					KStage.mode = KStage.Mode.RAID;
					KRaid raid = KPlayer.Instance().raids [KPageFormation.sagaId];
					KStage.waveData = raid.boss.BattleJson();
					if (KPersist.ContainsKey(res1.data, "attackMagic")) {
						raid.attackMagic = KPersist.AsInt(res1.data["attackMagic"]);
						raid.atkMagicTime = KPersist.AsInt(res1.data["atkMagicTime"]);
					}
					if (KPersist.ContainsKey(res1.data, "defenceMagic")) {
						raid.defenceMagic = KPersist.AsInt(res1.data["defenceMagic"]);
						raid.defMagicTime = KPersist.AsInt(res1.data["defMagicTime"]);
					}
					raid.InitBuffs();
					KStage.raidBossHp = new KEInt(KPersist.AsInt(res1.data["hp"]));
					isRepeatRaid = false;
				}
				KMainUI.Instance().pgHome.heroObjects.Clear();
				KPlayer.Instance().reviewProgress++;
				KMainUI.LoadBattle();
			}
		}
		if (close)
		{
			Close();
		}
	}

    /// <summary>
    /// Formation type 200 and the elite and senior quest types only save; every other type finishes
    /// tutorial step 2 and saves and starts a battle. Neither path closes the page.
    /// </summary>
    public void SaveFormStartBattle()
    {
        if (fId == 200 || KFormation.IsPVEEliteQuestShowWithFormaionType(fId) || KFormation.IsSeniorQuestShowWithFormaionType(fId))
        {
            StartCoroutine(SaveFormation(fId, false, false, false, false));
        }
        else
        {
            KTutorialController.CheckAndFinishTutorial(2);
            StartCoroutine(SaveFormation(fId, false, true, false, false));
        }
    }

    /// <summary>
    /// Updates the first face whose id matches, whether or not that face is active.
    /// </summary>
    public void ShowSelectedInList (int id, bool sel)
	{
		foreach (Transform child in gridHeroList.GetChildList()) {
			KUIHeroFace face = child.GetComponent<KUIHeroFace>();
			if ( id == face.id) {
				face.SetSelected(sel);
				break;
			}
		}
	}
	
	/// <summary>
	/// Counts placed heroes and adds their power, refreshing each shown label on the way; the
	/// confirm button is enabled only if at least one of the placed heroes is the player's own.
	/// </summary>
	public void UpdateSummary()
	{
		int sumForce = 0;
		int sumNum = 0;
		// Columns are walked from 2 down to 0, which only changes the order in which labels are
		// refreshed.
		for (int col = 2; col >= 0; col--) {
			for (int row = 0; row < 3; row++)
			{
				int cid = tempForm.Grids[row, col];
				if (cid != 0)
				{
					KCharacter hc = GetCharacterWithHeroId(cid);
					if (hc != null) {
						sumNum ++;
						sumForce += hc._heroPower;
					}
					if (showHeroObjects.ContainsKey(cid)) {
						UpdateHeroLabel(showHeroObjects[cid]);
					}
				}
			}
		}
		lbCount.text = sumNum.ToString() + "/" + KPlayer.reserveCount;
		lbPower.text = sumForce.ToString();
		// For example one placed hero that is borrowed gives 1 - 1 = 0, so the button stays
		// disabled.
		if (sumNum > 0 && sumNum - useOtherFriendIds.Count > 0) {
			okButton.isEnabled = true;
		} else {
			okButton.isEnabled = false;
		}
	}
	
	public void TabMyHeroButtonClicked ()
	{
		SwitchToTab (0);
	}
	
	/// <summary>
	/// Fetches the helper lists first when they are missing or their refresh timer has run out; the
	/// fetch switches tabs when it succeeds.
	/// </summary>
	public void TabFriendButtonClicked ()
	{
		if (CheckNeedUpdateFriendHeroList ())
		{
			StartCoroutine (GetFriendHeroListApi (1));
		}
		else
		{
			SwitchToTab (1);
		}
	}

    public void TabGuildButtonClicked()
    {
        // Uses the same API timer key as the friend tab, since one request returns both lists.
        if (CheckNeedUpdateGuildHeroList ())
        {
            StartCoroutine (GetFriendHeroListApi (2));
        }
        else
        {
            SwitchToTab (2);
        }
    }

	/// <summary>
	/// Switching to the tab already shown does nothing; otherwise the list is rebuilt, scrolled to
	/// the top and the class filter reset to all.
	/// </summary>
	public void SwitchToTab (int tabIndex)
	{
        if (curTabIndex == tabIndex)
        {
            return;
        }
        curTabIndex = tabIndex;
        UnSelectTab(tabMyHeroButton.gameObject);
        UnSelectTab(tabFriendButton.gameObject);
        UnSelectTab(tabGuildButton.gameObject);
        if (tabIndex == 0)
        {
            UpdateHeroList();
            SelectTab(tabMyHeroButton.gameObject);
        }
        else if (tabIndex == 1)
        {
            UpdateFriendHeroList();
            SelectTab(tabFriendButton.gameObject);
        }
        else
        {
            UpdateGuildHeroList();
            SelectTab(tabGuildButton.gameObject);
        }

        ReturnTop();
		classType = 0;
		SetFilterStatus ();
	}
	
	/// <summary>
	/// Sets the selected sprite, size and x positions; UnSelectTab sets the unselected ones.
	/// </summary>
	public void SelectTab (GameObject go)
	{
		go.GetComponent<UIButton>().normalSprite = selectSp;
		go.GetComponent<UISprite>().SetDimensions(selectW, selectH);
		Vector3 pos = go.transform.localPosition;
		go.transform.localPosition = new Vector3(selectX, pos.y, pos.z);
		pos = go.GetComponentInChildren<UILabel>().transform.localPosition;
		go.GetComponentInChildren<UILabel>().transform.localPosition = new Vector3(selectLbX, pos.y, pos.z);
	}
	
	public void UnSelectTab (GameObject go)
	{
		go.GetComponent<UIButton>().normalSprite = uselectSp;
		go.GetComponent<UISprite>().SetDimensions(uselectW, uselectH);
		Vector3 pos = go.transform.localPosition;
		go.transform.localPosition = new Vector3(uselectX, pos.y, pos.z);
		pos = go.GetComponentInChildren<UILabel>().transform.localPosition;
		go.GetComponentInChildren<UILabel>().transform.localPosition = new Vector3(uselectLbX, pos.y, pos.z);
	}
	
	/// <summary>
	/// Scrolls the hero list back to its start.
	/// </summary>
	public void ReturnTop ()
	{
		UIScrollView sv = gridHeroList.GetComponentInParent<UIScrollView>();
		sv.ResetPosition ();
	}
	
	/// <summary>
	/// True when either list has never been fetched or the timer for logic.helperHandler.list has
	/// run out.
	/// </summary>
	public bool CheckNeedUpdateFriendHeroList ()
	{
        if (friendHeroListData == null || strangerHeroListData == null)
        {
            return true;
        }
		if (KAPITimeManager.GetIsTimeUpWithApiKey("logic.helperHandler.list"))
		{
			return true;
		}
		return false;
	}

    public bool CheckNeedUpdateGuildHeroList()
    {
        if (guildHeroListData == null)
        {
            return true;
        }
        if (KAPITimeManager.GetIsTimeUpWithApiKey("logic.helperHandler.list"))
        {
            return true;
        }
        return false;
    }

	/// <summary>
	/// Fetches friend, stranger and guild helper lists in one request; a list missing from the
	/// response keeps its earlier data. On success it reloads cooldown times and opens the
	/// requested tab.
	/// </summary>
	public IEnumerator GetFriendHeroListApi (int toTabIndex)
	{
		Hashtable ht = new Hashtable ();
		ht ["type"] = 0;
		KConnectorApi api = new KConnectorApi ();
		yield return api.Request("logic.helperHandler.list", ht);
		KResponse<JsonData> res = api.LastResponse ();
		if (res.code == 200)
		{
			if (KPersist.ContainsKey(res.data, "cdTime")) {
				useFriendInterval = KPersist.AsInt(res.data["cdTime"]);
			}
			if (KPersist.ContainsKey(res.data, "fList")) {
				friendHeroListData = res.data["fList"];
			}
			if (KPersist.ContainsKey(res.data, "oList")) {
				strangerHeroListData = res.data["oList"];
			}
            if (KPersist.ContainsKey(res.data, "gList"))
            {
                guildHeroListData = res.data["gList"];
            }
			UpdateLastUseTime();
			SwitchToTab(toTabIndex);
		}
	}
	
	/// <summary>
	/// Destroys every displayed model and empties the map; the labels are not touched here.
	/// </summary>
	public void DestroyShowHeroObjects ()
	{
        int tempFid = KPlayer.Instance().GetExsitedFormationIndexWithIndex(100);
        foreach (KeyValuePair<int, KCharacterController> kv in showHeroObjects)
        {
			Destroy (kv.Value.gameObject);
		}

		showHeroObjects.Clear ();
	}
	
	public void ChallengePlayer (int pId, int fId)
	{
		if (!isDoChallengeApi)
		{
			isDoChallengeApi = true;
			KPVPTools.ChallengePlayerWithId (pId, fId, KLocalConfig.Instance().skipPvp, gameObject, "ChallengePlayerCallback");
		}
	}
	
	/// <summary>
	/// A "failed" string from the PVP tools ends here with the guard cleared so the player can try
	/// again.
	/// </summary>
	public void ChallengePlayerCallback (object o)
	{
		isDoChallengeApi = false;
		if (o != null && o.GetType() == typeof(string) && ((string)o).Equals ("failed")) {
			return;
		}
		// With skip on, the result is shown without a replay; otherwise the last battle log is
		// loaded as a replay and the battle scene starts.
		if (KLocalConfig.Instance ().skipPvp) {
			Close ();
			KPagePVP.ShowPVPResult();
		} else {
			KReplay.battleLog = JsonMapper.ToObject (KPVPTools.ShareTools()._lastBattleProcess);
			KReplay.beChallenged = false;
			KReplay.replayType = 0;
			KReplay.isWinPvp = KPVPTools.ShareTools()._lastBattleIsWin;
			KMainUI.LoadBattle ();
		}
	}

	/// <summary>
	/// Maps a borrowed hero id to the helper id of its entry, searching friends, then strangers,
	/// then guild; returns 0 when no entry matches.
	/// </summary>
	public int GetFriendIdWithHeroId (int heroId)
	{
		if (friendHeroListData != null && friendHeroListData.IsArray) {
			for (int i = 0; i < friendHeroListData.Count; i++) {
				JsonData heroData = friendHeroListData[i];
				if (KPersist.ContainsKey(heroData, "id") && KPersist.ContainsKey(heroData, "hInfo") && 
					KPersist.ContainsKey(heroData ["hInfo"], "id") && KPersist.AsInt(heroData ["hInfo"] ["id"]) == heroId) { 
					return KPersist.AsInt(heroData["id"]);
				}
			}
		}
		if (strangerHeroListData != null && strangerHeroListData.IsArray) {
			for (int i = 0; i < strangerHeroListData.Count; i++) {
				JsonData heroData = strangerHeroListData[i];
				if (KPersist.ContainsKey(heroData, "id") && KPersist.ContainsKey(heroData, "hInfo") && 
				    KPersist.ContainsKey(heroData ["hInfo"], "id") && KPersist.AsInt(heroData ["hInfo"] ["id"]) == heroId) { 
					return KPersist.AsInt(heroData["id"]);
				}
			}
		}
        if (guildHeroListData != null && guildHeroListData.IsArray)
        {
            for (int i = 0; i < guildHeroListData.Count; i++)
            {
                JsonData heroData = guildHeroListData[i];
                if (KPersist.ContainsKey(heroData, "id") && KPersist.ContainsKey(heroData, "hInfo") &&
                    KPersist.ContainsKey(heroData["hInfo"], "id") && KPersist.AsInt(heroData["hInfo"]["id"]) == heroId)
                {
                    return KPersist.AsInt(heroData["id"]);
                }
            }
        }
		return 0;
	}
	
	/// <summary>
	/// Reverse of GetFriendIdWithHeroId, with the same search order and 0 when nothing matches.
	/// </summary>
	public int GetHeroIdWithFriendId(int friendId)
	{
		if (friendHeroListData != null && friendHeroListData.IsArray) {
			for (int i = 0; i < friendHeroListData.Count; i++) {
				JsonData heroData = friendHeroListData[i];
				if (KPersist.ContainsKey(heroData, "id") && KPersist.ContainsKey(heroData, "hInfo") && 
					KPersist.ContainsKey(heroData ["hInfo"], "id") && KPersist.AsInt(heroData["id"]) == friendId) { 
					return KPersist.AsInt(heroData ["hInfo"] ["id"]);
				}
			}
		}
		if (strangerHeroListData != null && strangerHeroListData.IsArray) {
			for (int i = 0; i < strangerHeroListData.Count; i++) {
				JsonData heroData = strangerHeroListData[i];
				if (KPersist.ContainsKey(heroData, "id") && KPersist.ContainsKey(heroData, "hInfo") && 
					KPersist.ContainsKey(heroData ["hInfo"], "id") && KPersist.AsInt(heroData["id"]) == friendId) { 
					return KPersist.AsInt(heroData ["hInfo"] ["id"]);
				}
			}
		}
        if (guildHeroListData != null && guildHeroListData.IsArray)
        {
            for (int i = 0; i < guildHeroListData.Count; i++)
            {
                JsonData heroData = guildHeroListData[i];
                if (KPersist.ContainsKey(heroData, "id") && KPersist.ContainsKey(heroData, "hInfo") &&
                    KPersist.ContainsKey(heroData["hInfo"], "id") && KPersist.AsInt(heroData["id"]) == friendId)
                {
                    return KPersist.AsInt(heroData["hInfo"]["id"]);
                }
            }
        }
		return 0;
	}
	
	/// <summary>
	/// Own heroes are checked first, then the friend cache, then the guild cache; null means the id
	/// is unknown.
	/// </summary>
	public KCharacter GetCharacterWithHeroId (int heroId)
	{
        if (KPlayer.Instance().heroes.ContainsKey(heroId))
        {
            return KPlayer.Instance().heroes[heroId];
		} else if (otherHeros.ContainsKey (heroId)) {
			return otherHeros [heroId];
		} else if (guildHeros.ContainsKey (heroId)) {
            return guildHeros[heroId];
        }
		return null;
	}

	/// <summary>
	/// Only stranger entries are searched, so helpers from the friend or guild list give null.
	/// </summary>
	public JsonData GetNeedAddFriendData (int friendId)
	{
		if (strangerHeroListData != null && strangerHeroListData.IsArray) {
			for (int i = 0; i < strangerHeroListData.Count; i++) {
				JsonData heroData = strangerHeroListData[i];
				if (heroData != null && KPersist.ContainsKey(heroData, "id") && KPersist.AsInt(heroData["id"]) == friendId) { 
					return heroData;
				}
			}
		}
		return null;
	}
	
	/// <summary>
	/// Copies each entry's positive lastHelpTime into lastUseTimes; entries are only added or
	/// overwritten, never removed. All three lists must be non-null when this runs.
	/// </summary>
	public void UpdateLastUseTime ()
	{
		if (friendHeroListData.IsArray) {
			for (int i = 0; i < friendHeroListData.Count; i++) {
				JsonData data = friendHeroListData[i];
				if (KPersist.ContainsKey(data, "id") && KPersist.ContainsKey(data, "lastHelpTime")) {
					int friendId = KPersist.AsInt(data["id"]);
					int lastTime = KPersist.AsInt(data["lastHelpTime"]);
					if (lastTime > 0) {
						lastUseTimes[friendId] = lastTime;
					}
				}
			}
		}
		if (strangerHeroListData.IsArray) {
			for (int i = 0; i < strangerHeroListData.Count; i++) {
				JsonData data = strangerHeroListData[i];
				if (KPersist.ContainsKey(data, "id") && KPersist.ContainsKey(data, "lastHelpTime")) {
					int friendId = KPersist.AsInt(data["id"]);
					int lastTime = KPersist.AsInt(data["lastHelpTime"]);
					if (lastTime > 0) {
						lastUseTimes[friendId] = lastTime;
					}
				}
			}
		}
        if (guildHeroListData.IsArray)
        {
            for (int i = 0; i < guildHeroListData.Count; i++)
            {
                JsonData data = guildHeroListData[i];
                if (KPersist.ContainsKey(data, "id") && KPersist.ContainsKey(data, "lastHelpTime"))
                {
                    int friendId = KPersist.AsInt(data["id"]);
                    int lastTime = KPersist.AsInt(data["lastHelpTime"]);
                    if (lastTime > 0)
                    {
                        lastUseTimes[friendId] = lastTime;
                    }
                }
            }
        }
	}
	
	/// <summary>
	/// For example a last use at 1000 with the interval 7200 blocks the helper while the server
	/// time is below 8200.
	/// </summary>
	public bool CheckLastUseTime (int friendId)
	{
		if (lastUseTimes.ContainsKey (friendId)) {
			int lastUse = lastUseTimes[friendId];
			if (lastUse + useFriendInterval > KUtil.NowServerTimestamp ()) {
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// With the same example, a last use at 1000 checked at time 8000 leaves 200 seconds; a past
	/// deadline gives 0.
	/// </summary>
	public static int GetNeedWaitForUse (int lastUse)
	{
		int now = KUtil.NowServerTimestamp();
		int temp = useFriendInterval - (now - lastUse);
		if (temp > 0) {
			return temp;
		}
		return 0;
	}
	
	/// <summary>
	/// Compares only against heroes whose models are shown, looking for the same template heroId
	/// under a different instance id.
	/// </summary>
	public bool CheckHasSameHero (KCharacter ct)
	{
		foreach (KeyValuePair<int, KCharacterController> kv in showHeroObjects) {
			KCharacter ct2 = GetCharacterWithHeroId(kv.Key);
			if (ct2 != null && ct2.heroId == ct.heroId && ct2.id != ct.id) {
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Shows the current tab's faces whose character type matches classType, or all of them for 0,
	/// and hides faces with no character in that tab's source.
	/// </summary>
	void FilterList ()
	{
		KCharacter ct = null;
		foreach( KUIHeroFace face in tabFaceList )
		{
			if ( curTabIndex==0 && KPlayer.Instance().heroes.ContainsKey( face.id )){
				ct = KPlayer.Instance().heroes[face.id];
			} else if ( curTabIndex==1 && otherHeros.ContainsKey( face.id ) ){
				ct = otherHeros[face.id];
			} else if (curTabIndex == 2 && guildHeros.ContainsKey(face.id))
            {
                ct = guildHeros[face.id];
            }
			if (ct != null) {
				if (classType == 0 || ct.type == classType) {
					face.gameObject.SetActive(true);
				} else {
					face.gameObject.SetActive(false);
				}
			} else {
				face.gameObject.SetActive(false);
			}
		}
		gridHeroList.Reposition();
		ReturnTop();
		SetFilterStatus ();
	}
	
	/// <summary>
	/// Filtering is ignored while the tutorial does not allow it; FilterList1 to FilterList4 follow
	/// the same rule for types 1 to 4.
	/// </summary>
	public void FilterListAll ()
	{
		if (KTutorialController.CanFilterFormation ()) {
			classType = 0;
			FilterList ();
		}
	}
	public void FilterList1 ()
	{
		if (KTutorialController.CanFilterFormation ()) {
			classType = 1;
			FilterList ();
		}
	}
	public void FilterList2 ()
	{
		if (KTutorialController.CanFilterFormation ()) {
			classType = 2;
			FilterList ();
		}
	}
	public void FilterList3 ()
	{
		if (KTutorialController.CanFilterFormation ()) {
			classType = 3;
			FilterList ();
		}
	}
	public void FilterList4 ()
	{
		if (KTutorialController.CanFilterFormation ()) {
			classType = 4;
			FilterList ();
		}
	}

    /// <summary>
    /// A node in the personal discovery takes precedence over a guild discovery node.
    /// </summary>
    public void DiscoveryStart()
    {
        if (KDiscoveryTools.challengeNodeId != null)
        {
            KDiscoveryTools.ChallengeNodeWithId(KDiscoveryTools.challengeNodeId);
        }
        else if (KGuildDiscoveryTools.challengeNodeId != null)
        {
            KGuildDiscoveryTools.ChallengeNodeWithId(KGuildDiscoveryTools.challengeNodeId);
        }
    }

	/// <summary>
	/// Highlights the one filter button whose name matches classType and gives all other buttons
	/// the normal colour.
	/// </summary>
	void SetFilterStatus ()
	{
		if (filters != null) {
			foreach (UIButton btn in filters) {
				switch (classType) {
				case 0:
					if (btn.gameObject.name == "FilterAll") {
						btn.defaultColor = filterSelColor;
					} else {
						btn.defaultColor = filterNormalColor;
					}
					break;
				case 1:
					if (btn.gameObject.name == "Filter1") {
						btn.defaultColor = filterSelColor;
					} else {
						btn.defaultColor = filterNormalColor;
					}
					break;
				case 2:
					if (btn.gameObject.name == "Filter2") {
						btn.defaultColor = filterSelColor;
					} else {
						btn.defaultColor = filterNormalColor;
					}
					break;
				case 3:
					if (btn.gameObject.name == "Filter3") {
						btn.defaultColor = filterSelColor;
					} else {
						btn.defaultColor = filterNormalColor;
					}
					break;
				case 4:
					if (btn.gameObject.name == "Filter4") {
						btn.defaultColor = filterSelColor;
					} else {
						btn.defaultColor = filterNormalColor;
					}
					break;
				}
			}
		}
	}

	public void ChangeSkipPvpStatus ()
	{
		// The toggle reads as "show the battle", so the stored skip flag is its inverse.
		KLocalConfig.Instance ().skipPvp = !skipPvpLabel.GetComponent<UIToggle> ().value;
		KLocalConfig.Instance ().Save ();
	}

	/// <summary>
	/// Asks whichever discovery has an active node; with no node set every hero is treated as able
	/// to fight (0).
	/// </summary>
	public int CheckCanBattleInDiscovery (int heroId)
	{
		if (KDiscoveryTools.challengeNodeId != null) {
			return KDiscoveryTools.CheckHeroCanBattle(heroId);
		} else if (KGuildDiscoveryTools.challengeNodeId != null)
        {
            return KGuildDiscoveryTools.CheckHeroCanBattle(heroId);
        }
		return 0;
	}

	public int GetConsumeHpInDiscovery (int heroId)
	{
		if (KDiscoveryTools.challengeNodeId != null) {
			if (KDiscoveryTools.myHeroConsumeHp.ContainsKey (heroId)) {
				return KDiscoveryTools.myHeroConsumeHp [heroId].Value;
			}
		} else if (KGuildDiscoveryTools.challengeNodeId != null && KGuildDiscoveryTools.guildHeroConsumeHp.ContainsKey(heroId))
        {
            return KGuildDiscoveryTools.guildHeroConsumeHp[heroId].Value;
        }
		return 0;
	}

	/// <summary>
	/// Heroes not owned by the player give 1; own heroes fall back to their full hp when the
	/// discovery has no stored value.
	/// </summary>
	public int GetCurrentHpInDiscovery (int heroId)
	{
		KCharacter hero = null;
		if (KPlayer.Instance ().heroes.ContainsKey (heroId)) {
			hero = KPlayer.Instance ().heroes [heroId];
		} else {
			return 1;
		}
		
		if (KDiscoveryTools.challengeNodeId != null) {
			if (KDiscoveryTools.myHeroCurrentHp.ContainsKey (hero.id)) {
				return KDiscoveryTools.myHeroCurrentHp [hero.id].Value;
			}
		} else if (KGuildDiscoveryTools.challengeNodeId != null && KGuildDiscoveryTools.guildHeroCurrentHp.ContainsKey(hero.id))
        {
            return KGuildDiscoveryTools.guildHeroCurrentHp[hero.id].Value;
        }
		return hero.hp.Value;
	}

	public int GetCurrentFuryInDiscovery (int heroId)
	{
		if (KDiscoveryTools.challengeNodeId != null) {
			if (KDiscoveryTools.myHeroFury.ContainsKey (heroId)) {
				return KDiscoveryTools.myHeroFury [heroId].Value;
			}
		} else if (KGuildDiscoveryTools.challengeNodeId != null && KGuildDiscoveryTools.guildHeroFury.ContainsKey(heroId))
        {
            return KGuildDiscoveryTools.guildHeroFury[heroId].Value;
        }
		return 0;
	}

	/// <summary>
	/// Drives the discovery countdown while its label is visible; hiding the label on timeout makes
	/// the message appear only once.
	/// </summary>
	public void Update ()
	{
		if (leftTimeLabel.gameObject.activeSelf) {
			int distance = selectFinishTime - KUtil.NowServerTimestamp ();
			if (distance <= 0) {
				leftTimeLabel.gameObject.SetActive (false);
				KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_discovery_68"), false, this, "SelectTimeOut");
			} else {
				int m = distance / 60;
				int s = distance % 60;
				// Shows minutes and zero-padded seconds; 125 seconds left becomes "2:05".
				string timeStr = string.Format ("{0:D0}:{1:D2}", m, s);
				leftTimeLabel.text = string.Format (KConfig.Txt ("ui_discovery_67"), timeStr);
			}
		}
	}

	/// <summary>
	/// Called from the timeout message; leaves the page without saving.
	/// </summary>
	public void SelectTimeOut ()
	{
		KUIPage.Back ();
	}
}

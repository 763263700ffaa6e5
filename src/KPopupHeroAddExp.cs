/*
 * Lets the player feed experience items to one hero and previews the result locally before the
 * server confirms it. Holding an item's add button, seen through UICamera.onPress, makes Update
 * apply one unit per interval to nowLv and nowExp and count it in tmpCount. Releasing the button
 * sends the whole count in one useItem request. baseLv and baseExp hold the last confirmed state:
 * on success the preview becomes the new base and is written to the hero, and on failure the
 * preview rolls back to it. UpdateExpInfo redraws the level and bar and carries overflow
 * experience into level-ups.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class KPopupHeroAddExp : KUIPopup
{

	public KUIHeroFace heroIcon;
	public UILabel heroName;
	public UILabel heroLvLabel;
	public UILabel heroExpLabel;
	public UISlider heroExpBar;

	public UIScrollView scrollView;
	public UIGrid itemList;
	public GameObject pfAddExpRect;
	public GameObject pfHeroface;
	public GameObject pfHerofaceLvUp;

	public UISprite popupMax;
	public UILabel popupMaxLabel;

	private int heroId;

	private bool isPressed = false;
	public int selectItemId = 0;
	private long pressStartTime;
	private long pressLastUpdateTime;
	/// <summary>
	/// This value is in DateTime ticks of 100 ns, so 5,000,000 is 0.5 s. Update subtracts from it,
	/// giving 1,000,000 ticks (0.1 s) between units for the first 30 units and 500,000 ticks (0.05
	/// s) after that.
	/// </summary>
	private long pressUpdateInterval = 5000000;
	public int tmpCount = 0;

	/// <summary>
	/// Update sets this whenever it processes a held press; HasAddInThisClick reads it and clears
	/// it.
	/// </summary>
	private bool hasAdd = false;

	/// <summary>
	/// Maps item id (1 to 3) to its row's add button. longPressed matches pressed objects against
	/// these buttons, and the row is found again from the button's parent.
	/// </summary>
	private Dictionary<int, UIButton> addButtons = new Dictionary<int, UIButton>();

	/// <summary>
	/// This class only ever sets this to true, so once the cap is reached, further presses just
	/// show the notice.
	/// </summary>
	private bool isMax = false;

	/// <summary>
	/// Last server-confirmed level and experience; nowLv and nowExp are the local preview that runs
	/// ahead of them.
	/// </summary>
	private int baseLv;
	private int baseExp;

	private int nowLv;
	private int nowExp;


	public void OpenWithHeroId(int hId)
	{
		heroId = hId;
		UpdateHeroInfo();
		UpdateItemList();
		popupMax.gameObject.SetActive(false);
		Open();
	}

	// update hero infomation
	public void UpdateHeroInfo()
	{
		// The face is created from pfHeroface only once and is reused on later refreshes.
		if (heroIcon == null)
		{
			heroIcon = NGUITools.AddChild(gameObject, pfHeroface).GetComponent<KUIHeroFace>();
			heroIcon.transform.localPosition = new Vector3(-135, 230, 0);
			heroIcon.transform.localScale = new Vector3(1, 1, 1);
		}

		KCharacter hero = KPlayer.GetInstance().heroes[heroId];
		heroIcon.Init(hero);

		this.baseLv = hero._heroLvl;
		this.baseExp = hero.exp;

		this.nowLv = hero._heroLvl;
		this.nowExp = hero.exp;

		KHeroTemplate template = hero.heroTemplate;
		heroName.text = template.name;

		UpdateExpInfo(false);
	}


	// update item list
	public void UpdateItemList()
	{
		KUIWindow.EmptyGrid(itemList);

		// Item ids 1, 2 and 3 are built as fixed rows; each id is also the row's name and its key
		// in addButtons.
		for (int i = 1; i <= 3; i++)
		{
			KUIItemHeroAddExpRect t = NGUITools.AddChild(itemList.gameObject, pfAddExpRect).GetComponent<KUIItemHeroAddExpRect>();
			t.UpdateWithItemId(i);
			t.SetScrollView(scrollView);

			t.name = i.ToString();
			addButtons[i] = t.addButton;
		}
		itemList.Reposition();
	}

	// update the exp infomation group
	// 更新经验
	public void UpdateExpInfo(bool needLvUp = true)
	{
		int exp = nowExp;
		int totalExp = 0;

		string levelKey = nowLv.ToString();
		// totalExp stays 0 when the level has no positive exp entry in the table, and that also
		// blocks the level-up branch below.
		if (KPersist.ContainsKey(KConfig.heroExpData, levelKey) 
		    && KConfig.heroExpData[levelKey] != null 
		    && KPersist.ContainsKey(KConfig.heroExpData[levelKey], "exp") 
		    && KPersist.AsInt(KConfig.heroExpData[levelKey]["exp"]) > 0)
		{
			totalExp = KPersist.AsInt(KConfig.heroExpData[levelKey]["exp"]);
		}

		int maxLevel = KCharacter.GetHeroLvMinForAccountRank();
		// Example: with a cap of 30, level 30 at 400/400 counts as maxed, and so does any level
		// above 30.
		if(nowLv > maxLevel || (nowLv == maxLevel && exp >= totalExp))
		{
			isMax = true;
		}

		// Overflow carries into the next level, and the method calls itself to check again. At a
		// threshold of 100, nowExp 250 at level 5 becomes 150 at level 6, and then level 6's
		// threshold decides. The recursive call uses the default needLvUp of true.
		if (needLvUp && totalExp > 0 && exp >= totalExp)
		{
			if(nowLv >= maxLevel)
			{
				isMax = true;
			}
			else
			{
				nowLv ++;
				nowExp -= totalExp;

				LevelUpEffect();

				UpdateExpInfo();
				return;
			}
		}   

		heroLvLabel.text = KConfig.Txt("ui_hero_04") + nowLv.ToString() + "/" + KCharacter.GetHeroLvMinForAccountRank();

		// When maxed, the shown experience is clamped to the threshold and the bar is full. The
		// method then returns before the face's level label is set.
		if (isMax)
		{
			if(exp > totalExp)
			{
				exp = totalExp;
			}
			heroExpBar.value = 1;
			heroExpLabel.text = exp.ToString() + "/" + totalExp.ToString();
			return;
		}
		else
		{
			float per = (float)exp / (float)totalExp;
			heroExpBar.value = per;
			heroExpLabel.text = exp.ToString() + "/" + totalExp.ToString();
		}


		heroIcon.lv.text = nowLv.ToString();
	}

	// level up effect
	private void LevelUpEffect()
	{
		StartCoroutine(PlayLevelUpEffect());
	}

	IEnumerator PlayLevelUpEffect()
	{
		GameObject faceLvUp = NGUITools.AddChild(gameObject, pfHerofaceLvUp).gameObject;
		faceLvUp.transform.localPosition = new Vector3(-115, 220, 0);
		faceLvUp.GetComponent<UIPanel>().depth = this.GetComponent<UIPanel>().depth + 1;
		// The level-up effect is drawn one depth above the popup and removed after 1.3 seconds,
		// unless it was already destroyed.
		yield return new WaitForSeconds(1.3f);
		if (faceLvUp != null)
		{
			faceLvUp.SetActive(false);
			Destroy(faceLvUp);
		}
	}

	public void Start()
	{
		// Start and OnDestroy pair the global press subscription, so the handler is removed
		// together with the popup.
		UICamera.onPress += longPressed;
	}

	public void OnDestroy()
	{
		UICamera.onPress -= longPressed;
	}
	
	/// <summary>
	/// A press on an add button records the item and the start time. A release on the same button
	/// ends the hold and submits the accumulated count. Presses on other objects are ignored.
	/// </summary>
	private void longPressed(GameObject obj, bool state)
	{
		foreach (KeyValuePair<int, UIButton> one in addButtons)
		{
			UIButton b = one.Value;
			if (obj == b.gameObject)
			{
				isPressed = state;
				if (isPressed)
				{
					selectItemId = one.Key;
					pressStartTime = DateTime.Now.Ticks;
					if(isMax)
					{
						ShowMaxNotice();
					}
				}
				else
				{
					pressEnded();
				}
				break;
			}
		}
	}

	private void Update()
	{
		if(isPressed)
		{
			if(selectItemId > 0)
			{
				long nowTime = DateTime.Now.Ticks;
				long interval = pressUpdateInterval;
				if(tmpCount < 30)
				{
					interval = interval - 4000000;
				}
				else
				{
					interval = interval - 4500000;
				}
				// pressLastUpdateTime is 0 after pressEnded, so the first unit of a new hold is
				// applied on the first frame.
				if(nowTime < pressLastUpdateTime + interval)
				{
					return;
				}

				if(isMax)
				{
					hasAdd = true;
					return;
				}

				pressLastUpdateTime = nowTime;

				hasAdd = true;

				KItemPotion item;
				if (KPlayer.GetInstance().items.ContainsKey(selectItemId))
				{
					item = (KItemPotion)KPlayer.GetInstance().items[selectItemId];
				}
				else
				{
					item = (KItemPotion)KItem.BuildItem(selectItemId);
				}

				// tmpCount counts the units already previewed. Once it reaches the held stock, the
				// row is disabled and grayed instead of adding more.
				if(item.itemCount <= tmpCount)
				{
					foreach (KeyValuePair<int, UIButton> one in addButtons)
					{
						if(one.Key == selectItemId)
						{
							KUIItemHeroAddExpRect rect = one.Value.gameObject.GetComponentInParent<KUIItemHeroAddExpRect>();
							rect.addButton.isEnabled = false;
							rect.itemIcon.GrayItem(true);
						}
					}

					return;
				}


				AddExpWithItemId(selectItemId);
				tmpCount ++;

				foreach (KeyValuePair<int, UIButton> one in addButtons)
				{
					if(one.Key == selectItemId)
					{
						KUIItemHeroAddExpRect rect = one.Value.gameObject.GetComponentInParent<KUIItemHeroAddExpRect>();
						// Shows the remaining stock as the owned count minus the units previewed
						// so far; the real count is written after the request returns.
						rect.haveLabel.text = (item.itemCount - tmpCount).ToString();
					}
				}
			}
		}
	}

	public void pressEnded()
	{
		// Nothing is sent for a hold that added no units, and the counters are reset either way.
		if(tmpCount > 0)
		{
			UseItem(selectItemId, tmpCount, heroId);
		}

		pressLastUpdateTime = 0;
		tmpCount = 0;
		selectItemId = 0;
	}

	// 以id使用道具 加经验
	// Meet Consume item to add exp
	public void AddExpWithItemId(int iId)
	{
		KItemPotion tmpP;
		if (KPlayer.GetInstance().items.ContainsKey(iId))
		{
			tmpP = (KItemPotion)KPlayer.GetInstance().items[iId];
		}
		else
		{
			tmpP = (KItemPotion)KItem.BuildItem(iId);
		}

		// Each unit adds the potion's effectValue, and UpdateExpInfo applies any level-ups it
		// causes.
		int addExp = tmpP.effectValue;

		nowExp += addExp;

		UpdateExpInfo();

		if(isMax)
		{
			ShowMaxNotice();
		}
	}

	public bool HasAddInThisClick()
	{
		// Returns whether a hold added anything since the last call and clears the flag, so each
		// click is reported once.
		bool tmp = hasAdd;
		hasAdd = false;
		return tmp;
	}

	// use item - number consumed count, hId - hero id
	public void UseItem(int iId, int count, int hId)
	{
		StartCoroutine(UseItemApi(iId, count, hId));
	}

	// 使用道具 api
	// use item api
	public IEnumerator UseItemApi(int iId, int count, int hId)
	{
		KConnectorApi conaector = new KConnectorApi();



		System.Collections.Hashtable ht = new System.Collections.Hashtable();
		string cmd = "logic.itemHandler.useItem";

		ht["id"] = iId;
		ht["count"] = count;

		System.Collections.Hashtable hash = new System.Collections.Hashtable();
		ht["otherParams"] = hash;
		hash["playerHeroId"] = hId;

		yield return conaector.Request(cmd, ht);

		KResponse<LitJson.JsonData> response = conaector.LastResponse();

		if (response.code == 200)
		{
			// If a 200 response lacks level or exp, those fall back to the confirmed base values;
			// a missing itemCount keeps the stored count.
			if (KPersist.ContainsKey(response.data, "level"))
			{
				nowLv = KPersist.AsInt(response.data["level"]);
			}
			else
			{
				nowLv = baseLv;
			}

			if (KPersist.ContainsKey(response.data, "exp"))
			{
				nowExp = KPersist.AsInt(response.data["exp"]);
			}
			else
			{
				nowExp = baseExp;
			}

			int useItemCount = 0;
			KItemPotion p = (KItemPotion)KPlayer.GetInstance().items[iId];
			useItemCount = p.itemCount;

			if (KPersist.ContainsKey(response.data, "itemCount"))
			{
				useItemCount = KPersist.AsInt(response.data["itemCount"]);
			}
			p.itemCount = useItemCount;

			UseSuccess();

			foreach (KeyValuePair<int, UIButton> one in addButtons)
			{
				if(one.Key == iId)
				{
					KUIItemHeroAddExpRect rect = one.Value.gameObject.GetComponentInParent<KUIItemHeroAddExpRect>();
					rect.haveLabel.text = useItemCount.ToString();
					break;
				}
			}

			KTutorialController.CheckAndShowTutorial();
		}
		else
		{
			UseFailed();
			KTutorialController.CheckAndShowTutorial();
		}
	}


	// use success call back
	public void UseSuccess()
	{
		KCharacter hero = KPlayer.GetInstance().heroes[heroId];
		hero.SetExp(nowLv, nowExp);

		// Promotes the preview to the confirmed state, so a later failure rolls back only to this
		// point.
		baseLv = nowLv;
		baseExp = nowExp;

		UpdateExpInfo(false);
	}

	// cannot use call back
	public void UseFailed()
	{
		nowLv = baseLv;
		nowExp = baseExp;

		UpdateExpInfo(false);
	}

	public void ShowMaxNotice()
	{
		int lv = KCharacter.GetHeroLvMinForAccountRank();

		string str = null;
		// A negative cap selects the message that has no level number.
		if(lv >= 0)
		{
			str = string.Format(KConfig.Txt("ui_bag_45"), lv.ToString());
		}
		else
		{
			str = KConfig.Txt("ui_bag_46");
		}

		KMainUI.CreateFloatMsg(str, 0, 0, 0);
	}

	public void DismissMaxNotice()
	{
		popupMax.gameObject.SetActive(false);
	}

	public override void Close()
	{
		// Refreshes the hero page, found by its tag, so it shows the new level and experience
		// before the popup closes.
		KPageHero page = GameObject.FindWithTag("PageHero").GetComponent<KPageHero>();
		page.UpdatePage();

		base.Close();
	}
}

/*
 * One day in the sign-in calendar. Its two properties drive the visuals: IsToday adds or removes a
 * particle effect child and the click marker, while HasReceived shows the received mark and grays
 * the item. InitWithData decides both from the player's sign state.
 */
using UnityEngine;
using System.Collections;

public class KUISignRewardItem : MonoBehaviour {
	public KUIItemRect itemRect;
	public UISprite receivedSp;
	public UISprite vipSp;
	public int vipDouble;

	public delegate void OnSignClick(KUISignRewardItem s);
	public OnSignClick onSignClick;

	bool isToday = false;
	public bool IsToday
	{
		get
		{
			return isToday;
		}
		set
		{
			isToday = value;
			if (isToday && !HasReceived)
			{
				itemRect.ShowClickSp(true);
				// The effect child is added only when the last child is not already named
				// "signEffect", so setting IsToday again adds no second one.
				if (transform.childCount == 0 || transform.GetChild(transform.childCount - 1).name != "signEffect")
				{
					var go = NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfSignEffect);
					go.name = "signEffect";
					go.transform.GetChild(0).GetComponent<ParticleSystem>().Clear();
					go.transform.GetChild(0).GetComponent<ParticleSystem>().Stop();
					// The particles are stopped first and started 0.05 seconds later by
					// StartEffect.
					Invoke("StartEffect", 0.05f);

					itemRect.GrayItem(false);
				}
			}
			else
			{
				itemRect.ShowClickSp(false);
				RemoveSpecialEffect();

				itemRect.GrayItem(true);
			}
		}
	}

	void StartEffect()
	{
		if (transform.childCount > 0)
		{
			Transform trans = transform.GetChild(transform.childCount - 1);

			// The name is checked again because the effect may have been removed during the
			// 0.05-second delay.
			if (trans.name == "signEffect")
			{
				trans.GetChild(0).GetComponent<ParticleSystem>().Play();
			}
		}
	}

	bool hasReceived = false;
	public bool HasReceived
	{
		get
		{
			return hasReceived;
		}
		set {
			hasReceived = value;
			receivedSp.gameObject.SetActive (hasReceived);
			itemRect.ShowClickSp(isToday && !hasReceived);
			if (value)
			{
				RemoveSpecialEffect();

				itemRect.GrayItem(true);
			}
		}
	}

	void RemoveSpecialEffect()
	{
		if (transform.childCount > 0 && transform.GetChild(transform.childCount - 1).name == "signEffect")
		{
			transform.GetChild(transform.childCount - 1).GetChild(0).GetComponent<ParticleSystem>().Clear();
			GameObject.Destroy(transform.GetChild(transform.childCount - 1).gameObject);
		}
	}

	public void InitWithData(LitJson.JsonData data, OnSignClick c, int signDay, int index)
	{
		onSignClick = c;
		vipDouble = KPersist.AsInt(data["vipDouble"]);
		if (vipDouble > 0)
		{
			vipSp.gameObject.SetActive(true);
		}
		else
		{
			vipSp.gameObject.SetActive(false);
		}
		// Every bonus entry is written into the same itemRect, so the entry processed last is what
		// the cell shows.
		foreach (System.Collections.DictionaryEntry bonusEntry in (System.Collections.Specialized.IOrderedDictionary)data["bonusList"])
		{
			var itemId = bonusEntry.Key.ToString();
			
			if (itemId == "items")
			{
				var items = (LitJson.JsonData)bonusEntry.Value;
				foreach (System.Collections.DictionaryEntry itemEntry in (System.Collections.Specialized.IOrderedDictionary)items)
				{
					var item = KItem.BuildItem(int.Parse(itemEntry.Key.ToString()), null, KPersist.AsInt((LitJson.JsonData)itemEntry.Value));
					itemRect.InitWithItem(item, false, true, true);
					itemRect.countLabel.text = "X" + itemRect.countLabel.text;
				}
			}
			else
			{
				int cnt = KPersist.AsInt((LitJson.JsonData)bonusEntry.Value);
				itemRect.InitWithName(itemId, true, true);
				itemRect.Count = cnt;
				itemRect.countLabel.text = "X" + itemRect.countLabel.text;
			}
		}
		// Days up to signDay count as received; e.g. signDay 3 with todaySignLv 0 marks days 1 to
		// 3 received and makes day 4 today.
		HasReceived = (index <= signDay);
		itemRect.GrayItem(true);

		if (KPlayer.Instance().todaySignLv == 0)
		{
			if (signDay + 1 == index)
				IsToday = true;
		}
		else if (KPlayer.Instance().todaySignLv == 2)
		{
			IsToday = false;
		}
		else if (index == signDay && KPlayer.Instance().todaySignLv == 1 
			&& vipDouble > 0 && KPlayer.Instance().vipLv >= vipDouble)
		{
			HasReceived = false;
			IsToday = true;
		}
	}

	void OnClick()
	{
		// A today cell whose double claim needs a higher VIP level only shows a message, and only
		// when VIP is enabled.
		if( IsToday && KPlayer.Instance().vipLv < vipDouble && KPlayer.Instance().todaySignLv == 1 ){
			if(KConfig.vipEnable)
				KPopupMessage.Create(KConfig.Txt("ui_hero_18"), "升级到vip可获得双倍奖励");
			return;
		}
		if(!HasReceived && IsToday)
			onSignClick(this);
	}
}

/*
 * Fills one friend-list row from a friend JSON object: name, level, avatar icon, an optional hero
 * face, and a last-login or request-source line chosen by type. Tapping the row opens a friend
 * detail popup for types 1 and 2. Tapping the hero face asks for the friend's full details, and
 * the callback builds a temporary player from those heroes and equipment and opens the last hero
 * listed.
 */
using System;
using System.Collections.Generic;
using LitJson;
using UnityEngine;

public class KUIFriendListItem : MonoBehaviour
{
	public KUIPlayerIcon playerFace;
	public KUIHeroFace heroFace;
	public UILabel nameLabel;
	public UILabel lastLoginTitle;
	public UILabel lastLoginLabel;
	public UILabel levelLabel;

	public int type;
	/// <summary>
	/// These defaults stay in place when the JSON has no "id" or "name" field. Missing fields also
	/// keep values from an earlier update.
	/// </summary>
	public string friendId = string.Empty;
	public string friendName = string.Empty;
	public int level;
	public int lastLoginTime;

	public GameObject pfHeroFace;
	private JsonData friendData;

	public void UpdateFriendInfos(JsonData fData)
	{
		if(fData == null) {
			return;
		}
		friendData = fData;
		if (KPersist.ContainsKey(fData, "id")) {
			friendId = fData["id"].ToString();
		}
		if (KPersist.ContainsKey(fData, "name")) {
			friendName = fData["name"].ToString();
		}
		nameLabel.text = friendName;
		if (KPersist.ContainsKey(fData, "level")) {
			level = KPersist.AsInt(fData["level"]);
		}
		levelLabel.text = "LV." + level.ToString();
		if (KPersist.ContainsKey(fData, "lastLoginTime")) {
			lastLoginTime = KPersist.AsInt(fData["lastLoginTime"]);
		}

		// This call must come after friendData and lastLoginTime are set, because both of its
		// branches read them.
		UpdateLastLoginInfo();

		int avatar = 0;
		if(KPersist.ContainsKey(fData, "avatar")) {
			avatar = KPersist.AsInt(fData["avatar"]);
		}
		// The icon is created only once and then reused on later updates.
		if(playerFace == null) {
			playerFace = NGUITools.AddChild(gameObject, KPrefabSet.Instance().pfPlayerIcon).GetComponent<KUIPlayerIcon>();
			playerFace.transform.localPosition = new Vector3(-160f, 0f, 0f);
		}
		playerFace.SetIcon(avatar);
		if(KPersist.ContainsKey(fData, "hInfo")) {
			KCharacter uinfo = new KCharacter();
			uinfo.InitAsOtherHeadWithJson(fData["hInfo"]);
			// The hero face is created once. Its frame forwards clicks to HeroFaceClicked by name,
			// and its drags go to the parent scroll view so the list still scrolls when dragged
			// there.
			if (heroFace == null) {
				heroFace = NGUITools.AddChild(gameObject, pfHeroFace).GetComponent<KUIHeroFace>();
				heroFace.transform.localPosition = new Vector3(132f, 12f, 0);
				heroFace.transform.localScale = new Vector3(0.8f, 0.8f, 1.0f);
				KClickEventButton cbutton = heroFace.frame.gameObject.AddComponent<KClickEventButton>();
				cbutton.clickCallObj = this.gameObject;
				cbutton.clickCallFunc = "HeroFaceClicked";
				UIDragScrollView dsv = heroFace.frame.gameObject.AddComponent<UIDragScrollView>();
				dsv.scrollView = this.GetComponentInParent<UIScrollView>();
			}
			heroFace.Init(uinfo, true);
		}
	}

	public void OnClick()
	{
		// Types 1 and 2 pass a different second argument to the popup. Any other type does nothing
		// on click.
		if (type == 1) {
			KFriendTools.PopupFriendDetialWithData(friendData, 2, 3, null, null, null, null, true, true);
		} else if(type == 2) {
			KFriendTools.PopupFriendDetialWithData(friendData, 3, 3, null, null, null, null, true, true);
		} else {
		}
	}

    public void HeroFaceClicked()
    {
		// The fetched result comes back through GetFriendDetailCallback, which is called by name
		// on this object.
		KFriendTools.GetFriendDetial(friendData, this.gameObject, "GetFriendDetailCallback");
    }

	public void GetFriendDetailCallback(object o)
	{
		JsonData resultData = (JsonData)o;
		if(resultData == null) {
			return;
        }
        KPlayer user = new KPlayer();
 		Dictionary<int , KCharacter> heroList = new Dictionary<int, KCharacter>();
		KCharacter character = null;
		if (KPersist.ContainsKey(resultData, "heroInfo") && resultData["heroInfo"].IsArray) {
			KCharacter newchar = null;
			// character ends up as the last hero in heroInfo. A repeated hero id makes
			// Dictionary.Add throw.
			for (int i = 0; i < resultData["heroInfo"].Count; ++i) {
				newchar = new KCharacter();
				newchar.InitWithJson(resultData["heroInfo"][i]);
				newchar.RefreshData();
				heroList.Add(newchar.id, newchar);
				character = newchar;
			}
		}
        // Returning here when there are no heroes also means character cannot be null further
        // down.
        if (heroList.Count == 0)
        {
            return;
        }
		user.heroes = heroList;
		SortedDictionary<int , KEquipment> equipList = new SortedDictionary<int , KEquipment>();
		if(KPersist.ContainsKey(resultData, "heroEquipInfo")){
			if(resultData["heroEquipInfo"] != null){
				// Forces LitJson to treat the node as an array before it is indexed. Each piece of
				// equipment applies its effect to the temporary user that holds the hero list.
				resultData["heroEquipInfo"].SetJsonType(JsonType.Array);
				for(int i=0;i<resultData["heroEquipInfo"].Count;i++){
					KEquipment equip = new KEquipment(resultData["heroEquipInfo"][i]);
					equipList.Add(equip.id, equip);
					equip.ApplyEffect(user);
				}
			}
		}

		character.id = -2;
		KMainUI.OpenHeroWithHero(character);
	}

	public void UpdateLastLoginInfo()
	{
		if (type == 1) {
			lastLoginTitle.text = KConfig.Txt("ui_friend_09");
			int curTime = KUtil.NowServerTimestamp();
			int deltaTime = curTime - lastLoginTime;
			int curDay = 0;
			// Example: a gap of 90000 s shows 1 day and 7200 s shows 2 hours. Exactly 86400 s
			// falls through to 24 hours, and 60 s or less shows 1 minute.
			if (deltaTime > 86400) {
				curDay = deltaTime / 86400;
				lastLoginLabel.text = curDay.ToString() + KConfig.Txt("42_dy") + KConfig.Txt("43_bf");
			} else if(deltaTime > 3600) {
				curDay = deltaTime / 3600;
				lastLoginLabel.text = curDay.ToString() + KConfig.Txt("40_hr") + KConfig.Txt("43_bf");
			} else if(deltaTime > 60) {
				curDay = deltaTime / 60;
				lastLoginLabel.text = curDay.ToString() + KConfig.Txt("41_mi") + KConfig.Txt("43_bf");
			} else {
				lastLoginLabel.text = "1" + KConfig.Txt("41_mi") + KConfig.Txt("43_bf");
			}
		} else {
			lastLoginTitle.text = KConfig.Txt("ui_friend_25");
			// requestFrom defaults to 1. Values other than 1 to 3 leave the label unchanged.
			int requestFrom = 1;
			if (KPersist.ContainsKey(friendData, "requestFrom")) {
				requestFrom = KPersist.AsInt(friendData["requestFrom"]);
			}
            if (requestFrom == 1)
            {
				lastLoginLabel.text = KConfig.Txt("ui_friend_26");
            }
            else if (requestFrom == 2)
            {
				lastLoginLabel.text = KConfig.Txt("ui_friend_27");
            }
            else if (requestFrom == 3)
            {
				lastLoginLabel.text = KConfig.Txt("ui_friend_28");
			}
		}
	}
}

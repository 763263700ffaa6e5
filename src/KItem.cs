/*
 * Models an inventory item whose integer id range decides its kind. BuildItem uses IsItemType to
 * pick a subclass, and the constructor fills name, description and price from KConfig. It also
 * turns an optional record timestamp into whole seconds since BaseTime. UseItem and SellItem are
 * coroutines that post to the server and, on code 200, update local counts and player state.
 * UseItem hands the reply to the virtual UseEffect, which subclasses extend. Static helpers map
 * ids to sprite names and atlases, and count merges across tiers weighted by factors of five.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using LitJson;

public class KItem
{
	public int itemId;
	public int itemCount;
	public KItem.ItemType itemType;
	public string itemName;
	public string itemMsg;
	public int effectValue;
	public int price;
	public int recordTime;
	public int usedCountFromBag;

	public KItem(int itemId, string recordStr = null, int count = 0)
	{
		this.itemId = itemId;
		this.itemCount = count;
		itemName = ItemName (this.itemId);
		if (recordStr != null) {
			DateTime dt;
			// That placeholder string is skipped, leaving recordTime at 0. Any other string goes
			// through DateTime.Parse, which throws on unreadable text, and BuildItem turns that
			// into a null result.
			if (recordStr != "0000-00-00 00:00:00") {
				dt = DateTime.Parse (recordStr);
				TimeSpan ts = dt - BaseTime;
				recordTime = (int)ts.TotalSeconds;
			}
		}
		string key = "itemdes_" + this.itemId;

		// Txt appears to echo the key back when no text exists, in which case the description is
		// left empty.
		this.itemMsg = (key == KConfig.Txt(key)) ? string.Empty : KConfig.Txt(key);
		// A non-negative id with no config entry, or a null entry, throws below. Negative ids,
		// which IsItemType treats as Rand, may lack an entry and then keep price 0.
		if (((IDictionary)KConfig.itemData).Contains (itemId.ToString()) && KConfig.itemData[itemId.ToString()] != null) {
			JsonData item = KConfig.itemData [itemId.ToString()];
			if (KPersist.ContainsKey (item, "price") && item ["price"] != null) {
				price = KPersist.AsInt (item ["price"]);
			}
		} else if (itemId >= 0) {
			throw new Exception ();
		}
	}
	/// <summary>
	/// Static initialisers run before any instance constructor, so BaseTime is set even though it
	/// is declared after the constructor.
	/// </summary>
	public static DateTime BaseTime = new DateTime(1970, 1, 1);

	public static KItem BuildItem(int ItemId, string recordStr = null, int count = 0)
	{
		try {
			// The ranges in IsItemType do not overlap, so the order of these tests does not change
			// the result. Ids in no range, such as 6000, become a plain KItem whose itemType stays
			// at the enum default, Potion.
			if (IsItemType (KItem.ItemType.Potion, ItemId)) {
				return new KItemPotion (ItemId, recordStr, count);
			} else if (IsItemType (KItem.ItemType.Skip, ItemId)) {
				KItem skipItem = new KItem (ItemId, recordStr, count);
				skipItem.itemType = KItem.ItemType.Skip;
				return skipItem;
			} else if (IsItemType (KItem.ItemType.Summon, ItemId)) {
				return new KItemSummon (ItemId, recordStr, count);
			} else if (IsItemType (KItem.ItemType.Fragment, ItemId)) {
				return new KItemFragment (ItemId, recordStr, count);
			} else if (IsItemType (KItem.ItemType.GachaTicket, ItemId)) {
				return new KItemGachaTicket (ItemId, recordStr, count);
			} else if (IsItemType (KItem.ItemType.Stone, ItemId)) {
				return new KItemStone (ItemId, recordStr, count);
			}  else if (IsItemType (KItem.ItemType.Crystal, ItemId)) {
				return new KItemCrystal (ItemId, recordStr, count);
			}  else if (IsItemType (KItem.ItemType.Paper, ItemId)) {
				return new KItemPaper (ItemId, recordStr, count);
			} else if (IsItemType (KItem.ItemType.Rand, ItemId)) {
				return new KItemRandom (ItemId, recordStr, count);
			} else if (IsItemType (KItem.ItemType.RareStone, ItemId)) {
				return new KItemRareStone (ItemId, recordStr, count);
			} else {
				return new KItem (ItemId, recordStr, count);
			}
		} catch (Exception ) {
			// Any exception from a constructor, including a subclass's config reads, is logged and
			// turned into null, so callers get null for an unknown id.
			KDebug.Log ("init itemId " + ItemId.ToString () + " error");
			return null;
		}
	}

	public static bool IsItemType(KItem.ItemType type, int itemId)
	{

		switch (type) {
		case KItem.ItemType.Potion:
			return itemId <= 6 && itemId >= 0;
		case KItem.ItemType.Skip:
			return itemId == 7;
		case KItem.ItemType.Summon:
			return itemId >= 8 && itemId <= 1000;
		case KItem.ItemType.Fragment:
			return itemId >= 1001 && itemId <= 1999;
		case KItem.ItemType.GachaTicket:
			return itemId >= 2000 && itemId <= 3999;
		case KItem.ItemType.Stone:
			return itemId >= 4000 && itemId <= 4999;
		case KItem.ItemType.RareStone:
			return itemId >= 5000 && itemId <= 5999;
		case KItem.ItemType.Crystal:
			return itemId >= 20000 && itemId <= 29999;
		case KItem.ItemType.Paper:
			// && binds tighter than ||, so Paper covers two ranges, 30000 to 39999 and 300000 to
			// 399999.
			return itemId >= 30000 && itemId <= 39999 || itemId >= 300000 && itemId <= 399999;
		case KItem.ItemType.Rand:
			return itemId < 0;
		default:
			return false;
		}
	}

	public static string ItemName(int itemId)
	{
		return KConfig.Txt ("item_" + itemId.ToString ());
	}

	public int AddCount(int count)
	{
		itemCount += count;
		return itemCount;
	}

	public int ReduceCount(int count)
	{
		itemCount -= count;
		// Clamps at 0, while AddCount has no upper limit.
		if (itemCount < 0) {
			itemCount = 0;
		}
		return itemCount;
	}

	public static int FragmentId(int heroId)
	{
		// heroId 5 gives 1005, which is inside the Fragment range for heroIds 1 to 999, and
		// ItemBgName subtracts 1000 to go back.
		return 1000 + heroId;
	}

	public static int MergeableCount(int id, int diff, int count)
	{
		// count must be at least 1, since below that the divisor casts to 0. count 1 gives divisor
		// 1 and an empty loop, so the result is 0.
		int divisor = (int)Math.Pow (5.0, (double)(count - 1));

		int value = 0;
		Dictionary<int, KItem> items = KPlayer.Instance ().items;
		for (int n = 1; n < count; n++) {
			// Tier n below id is id − diff·n, weighted 5^(count−1−n), so the sum is in units of
			// the lowest tier. Example: count 3 and diff 100, with 4 owned one tier down and 7 two
			// tiers down, give 4·5 + 7·1 = 27, and 27 / 25 = 1.
			value += (items.ContainsKey (id - diff * n) ? items [id - diff * n].itemCount : 0) * (int)Math.Pow (5.0, (double)(count - 1 - n));
		}
		return value / divisor;
	}

	protected static Dictionary<int, int> MergeMaterialForId(int id, int needCount, int diff, int count)
	{
		Dictionary<int, int> result = new Dictionary<int, int> ();
		Dictionary<int, KItem> items = KPlayer.Instance ().items;
		// Each step down a tier multiplies the remaining need by 5, then takes what is owned.
		// Tiers with none owned are skipped but still scale the need, and the walk stops once one
		// tier covers the rest. If every tier runs short, the result holds everything taken, which
		// is less than needed.
		for (int n = count - 1; n > 0; n--) {
			needCount = 5 * needCount;
			id = id - diff;
			int itemCount = items.ContainsKey (id) ? items [id].itemCount : 0;
			if (itemCount > 0) {
				if (needCount > itemCount) {
					result [id] = itemCount;
					needCount -= itemCount;
				} else {
					result [id] = needCount;
					return result;
				}
			}
		}
		return result;
	}

	public static string ItemBgName(int item, out UIAtlas atlas)
	{
		string spriteName = null;
		atlas = null;
		// Only fragments with an existing hero template get an atlas. A rarity other than 3, 4 or
		// 5 returns a null sprite name with the atlas still set.
		if (IsItemType (KItem.ItemType.Fragment, item) && KConfig.heroTemplates.ContainsKey (item - 1000)) {
			KHeroTemplate hero = KConfig.heroTemplates [item - 1000];
			if (hero.rarity == 3) {
				spriteName = "Icon_stoneCapper";
			}  else if (hero.rarity == 4) {
				spriteName = "Icon_stoneSilver";
			} else if (hero.rarity == 5) {
				spriteName = "Icon_stoneGold";
			}
			atlas = KPrefabSet.Instance ().pfFragBgAtlas;
		}
		return spriteName;
	}

	public static string ItemSpriteName(int itemId, out UIAtlas atlas)
	{
		string spriteName = null;
		if (IsItemType (KItem.ItemType.Fragment, itemId)) {
			spriteName = "pIcon_" + (itemId - 1000);
			atlas = KPrefabSet.Instance ().pfHeroFaceAtlas;
		} else if (IsItemType (KItem.ItemType.Paper, itemId)) {
			atlas = KPrefabSet.Instance ().pfItemAtlas;
			// Both Paper ranges map by last digit, so 30003 and 300013 both give "I30003".
			spriteName = "I" + (30000 + itemId % 10);
		} else if (IsItemType (KItem.ItemType.Crystal, itemId) || IsItemType (KItem.ItemType.Stone, itemId)) {
			spriteName = "I" + itemId;
			atlas = KPrefabSet.Instance ().pfItemAtlas;
		} else if (IsItemType (KItem.ItemType.Rand, itemId)) {
			// Rand ids are negative, so the sprite comes from the positive id, and every Paper one
			// shares "I30006".
			if (IsItemType (KItem.ItemType.Paper, -itemId)) {
				spriteName = "I30006";
			} else {
				spriteName = "I" + (-itemId);
			}
			atlas = KPrefabSet.Instance ().pfItemAtlas;
		} else {
			// Potion, Skip, Summon, GachaTicket, RareStone and out-of-range ids all end up here.
			spriteName = "item_" + itemId;
			atlas = KPrefabSet.Instance ().pfItemAtlas;
		}

		return spriteName;
	}

	public static string ItemSpriteName(string type)
	{
		string spriteName = null;
		switch (type) {
		case "gold":
			spriteName = "UI_Gold coin";
			break;
		case "exp":
			spriteName = "UI_Font_EXP";
			break;
		case "stamina":
			spriteName = "UI_Action force";
			break;
		case "soul":
			spriteName = "UI_Horcrux";
			break;
		case "honor":
			spriteName = "UI_Gold_2 coin";
			break;
		case "pvpHonor":
			spriteName = "UI_Gold_3 coin";
			break;
		}
		// An unknown type string is returned unchanged as the sprite name.
		if (spriteName == null) {
			spriteName = type;
		}
		return spriteName;
	}

	protected virtual void UseEffect(KResponse<JsonData> res, int heroId)
	{
		// Adopts the server's count instead of subtracting useCount locally.
		itemCount = KPersist.AsInt(res.data["itemCount"]);	
	}

	public IEnumerator UseItem(int useCount, int heroId = -1)
	{
				// As an iterator body, nothing here runs, not even this check, until the
				// enumerator is advanced, for example by StartCoroutine. Asking for more than is
				// held ends it without a request.
				if (useCount > this.itemCount) {
						yield break;
				}
				KConnectorApi connector = new KConnectorApi();
				Hashtable postData = new Hashtable();
				string router = "logic.itemHandler.useItem";
				postData["id"] = this.itemId;
				postData["count"] = useCount;

				if(heroId != -1)
				{
					Hashtable otherParams = new Hashtable();
					// The table is attached before it is filled, and since Hashtable holds it by
					// reference, the playerHeroId written next still reaches postData.
					postData["otherParams"] = otherParams;

					otherParams["playerHeroId"] = heroId;
				}


				yield return connector.Request(router, postData);
				KResponse<JsonData> res = connector.LastResponse();
				// A non-200 reply ends the coroutine with no local change.
				if (res.code != 200) {
						yield break;
				}

		UseEffect(res, heroId);
	}
		
	public IEnumerator SellItem(int n)
	{
				if (n > this.itemCount) {
						yield break;
				}
				KConnectorApi connector = new KConnectorApi();
				Hashtable postData = new Hashtable();
				List<Hashtable> itemList = new List<Hashtable>();
				Hashtable item = new Hashtable();
				item ["id"] = this.itemId;
				item ["count"] = n;
				itemList.Add (item);
				postData ["itemList"] = itemList;

				yield return connector.Request("logic.bagHandler.sellItems", postData);

				KResponse<JsonData> res = connector.LastResponse();
				if(res.code != 200)
				{
						yield break;
				}
				// Gold is taken from the reply, but the count is reduced by n locally rather than
				// read back.
				long gold = KPersist.AsLong(res.data["gold"]);
				KPlayer.Instance().gold = gold;
				this.itemCount -= n;
		}



	public static KItem CreateItem(int itemId, string recordStr = null, int count = 0){
		KItem result = BuildItem(itemId, recordStr, count);
		return result;
	}	

	public static string NameForItem(int ItemId){
		string result = ItemName(ItemId);
		return result;
	}	

	public static string GetItemBgName(int itemId, out UIAtlas atlas){
		string result = ItemBgName(itemId, out atlas);
		return result;
	}	

	public static string GetItemSpriteName(int itemId, out UIAtlas atlas){
		string result = ItemSpriteName(itemId, out atlas);
		return result;
	}	

	public static string GetItemSpriteName(string type){
		string result = ItemSpriteName(type);
		return result;
	}	

	public IEnumerator Use(int useCount, int heroId = -1){
		KItem tempVar = this;
		// UseItem is an iterator, so this returns an unstarted enumerator, and no request goes out
		// until it is run.
		IEnumerator result = tempVar.UseItem(useCount, heroId);
		return result;
	}

	public IEnumerator Sell(int n){
		KItem tempVar = this;
		IEnumerator result = tempVar.SellItem(n);
		return result;
	}

    public enum ItemType
	{
		Potion,
		Skip,
		Summon,
		Crystal,
		Fragment,
		Paper,
		Stone,
		Rand,
		RareStone,
		GachaTicket
	}
}

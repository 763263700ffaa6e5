/*
 * Applies a reward payload from the server to the local player. The JSON may be one object or an
 * array of objects, and each object's keys are matched in turn to a player field. Gold, soul,
 * honor and pvpHonor are passed on or added. Exp and stamina accept either a plain number or an
 * object of absolute values. Heroes, equips and items build new objects and add them to the
 * player's collections, and keys not listed are ignored.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using LitJson;

public class KBonusTools
{
	public KBonusTools ()
	{
	}				
	/// <summary>
	/// An array applies each element in order; anything else is treated as a single object.
	/// </summary>
	public static	void GetBonusWithBonusListJson(JsonData bonusListJson)
	{
		if(bonusListJson.IsArray)
		{
			for(int i = 0 ; i < bonusListJson.Count ; ++i)
			{
				GetOneBonusList(bonusListJson[i]);
			}
		}
		else
		{
			GetOneBonusList(bonusListJson);
		}
	}
	
	static void GetOneBonusList(JsonData bonusListJson)
	{
		// The cast requires an object; a scalar payload element would fail here.
		IOrderedDictionary tBonusList = (IOrderedDictionary)bonusListJson;
		foreach (DictionaryEntry item in tBonusList)
		{
			if(!item.Equals(null))
			{
				if(item.Key.ToString().CompareTo("gold") == 0)
				{
					// Gold is read as a long and handed to updateGold; soul goes to updateSoul as
					// an int.
					KPlayer.Instance().updateGold(KPersist.AsLong((JsonData)item.Value));
				}

				else if(item.Key.ToString().CompareTo("soul") == 0)
				{
					KPlayer.Instance().updateSoul(KPersist.AsInt((JsonData)item.Value));
				}
				else if(item.Key.ToString().CompareTo("exp") == 0)
				{
					JsonData tMasterTemp = (JsonData)item.Value;
					// A number or numeric string adds to the current exp, so 50 adds 50. An object
					// instead overwrites only the fields present: {level: 5, exp: 10} sets level 5
					// and exp 10 and leaves stamina alone.
					if(tMasterTemp.IsInt || tMasterTemp.IsString ){
						int tMasterInt = int.Parse(tMasterTemp.ToString());
						KPlayer.Instance().exp += tMasterInt;
					}else{
						if(KPersist.ContainsKey(tMasterTemp, "level"))
						{
							KPlayer.Instance().level = KPersist.AsInt(tMasterTemp["level"]);
						}
						if(KPersist.ContainsKey(tMasterTemp, "exp"))
						{
							KPlayer.Instance().exp = KPersist.AsInt(tMasterTemp["exp"]);
						}
						if(KPersist.ContainsKey(tMasterTemp, "maxStamina"))
						{
							KPlayer.Instance().staminaMax = KPersist.AsInt(tMasterTemp["maxStamina"]);
						}
						// Stamina is set only when both the amount and its update time are
						// present, as SetStamina takes them together.
						if(KPersist.ContainsKey(tMasterTemp, "stamina") && KPersist.ContainsKey(tMasterTemp, "staminaUpTime"))
						{
							KPlayer.Instance().SetStamina(KPersist.AsInt(tMasterTemp["stamina"]), KPersist.AsInt(tMasterTemp["staminaUpTime"]));
						}
						if(KPersist.ContainsKey(tMasterTemp, "boolMaxLv"))
						{
							KPlayer.Instance().isMaxLevel = KPersist.AsBool(tMasterTemp["boolMaxLv"]);
						}
						

					}
				}
				else if(item.Key.ToString().CompareTo("heroExp") == 0)
				{
					JsonData tExpJson = (JsonData)item.Value;
					// Keys are hero ids as strings, parsed to int to find the owned hero.
					foreach (DictionaryEntry tHeroInfo in (IOrderedDictionary)tExpJson)
					{
						KCharacter tCharacter = KPlayer.Instance().heroes[int.Parse(tHeroInfo.Key.ToString())];
						JsonData tHeroTemp = (JsonData)tHeroInfo.Value;
						if(tHeroTemp.IsInt || tHeroTemp.IsString ){
							int tExp = KPersist.AsInt(tHeroTemp);
							// A plain number adds to the hero's exp at its current level.
							tCharacter.SetExp(tCharacter._heroLvl, tCharacter.exp + tExp);
						}
						else
						{
							// Current values are the defaults, so an object missing exp or level
							// keeps the hero's present value for it.
							int tExpTemp = tCharacter.exp;
							int tLevelTemp = tCharacter._heroLvl;
							if(KPersist.ContainsKey(tHeroTemp, "exp"))
							{
								tExpTemp = KPersist.AsInt(tHeroTemp["exp"]);
							}
							if(KPersist.ContainsKey(tHeroTemp, "level"))
							{
								tLevelTemp = KPersist.AsInt(tHeroTemp["level"]);
							}
							if(KPersist.ContainsKey(tHeroTemp, "boolMaxLv"))
							{
								tCharacter.isMaxLevel = KPersist.AsBool(tHeroTemp["boolMaxLv"]);
							}
							tCharacter.SetExp(tLevelTemp  , tExpTemp );
							

						}

					}
				}
				else if(item.Key.ToString().CompareTo("equips") == 0)
				{
					if(((JsonData)item.Value).IsArray)
					{
						JsonData tEquiplist = (JsonData)item.Value;
						for(int i = 0 ; i < tEquiplist.Count ; i++)
						{
							JsonData tEquip = tEquiplist[i];
							KEquipment tEquipment = new KEquipment(tEquip);
							// New equipment is flagged isNew and stored under its own id.
							tEquipment.isNew = true;
							KPlayer.Instance().equips.Add(tEquipment.id, tEquipment);
						}
						
					}
				}
				
				else if(item.Key.ToString().CompareTo("heroes") == 0)
				{
					if(((JsonData)item.Value).IsArray)
					{
						JsonData tHeroList = (JsonData)item.Value;
						for(int i = 0 ; i < tHeroList.Count ; ++i)
						{
							JsonData tHeroJson = tHeroList[i];
							// Defaults when a field is missing: level 1, classLv 1, rank 0 and
							// rankLv 0, while id and heroId default to 0.
							int tOnlyId = 0 , tHeroId = 0 , tLevel = 1 , tClassLevel = 1  , tRank = 0, tRankLv = 0;
							foreach (DictionaryEntry tHeroDictionary in (IOrderedDictionary)tHeroJson)
							{
								if(tHeroDictionary.Key.ToString().CompareTo("heroId") == 0)
								{
									tHeroId = int.Parse(tHeroDictionary.Value.ToString());
								}
								
								if(tHeroDictionary.Key.ToString().CompareTo("id") == 0)
								{
									tOnlyId = int.Parse(tHeroDictionary.Value.ToString());
								}
								
								if(tHeroDictionary.Key.ToString().CompareTo("level") == 0)
								{
									tLevel = int.Parse(tHeroDictionary.Value.ToString());
								}
								
								if(tHeroDictionary.Key.ToString().CompareTo("classLv") == 0)
								{
									tClassLevel = int.Parse(tHeroDictionary.Value.ToString());
								}
								if(tHeroDictionary.Key.ToString().CompareTo("rank") == 0)
								{
									tRank = int.Parse(tHeroDictionary.Value.ToString());
								}
								if(tHeroDictionary.Key.ToString().CompareTo("rankLv") == 0)
								{
									tRankLv = int.Parse(tHeroDictionary.Value.ToString());
								}

							}
							// Entries that lack id or heroId, or have either as 0, are skipped;
							// the rest are summoned and stored under id.
							if(tOnlyId != 0 && tHeroId != 0){
								KCharacter tCharacter = KCharacter.SummonWithTemplateId(tHeroId, tLevel, tRank, tRankLv, tClassLevel);
								tCharacter.id = tOnlyId;
								KPlayer.Instance().heroes.Add(tOnlyId,tCharacter);
							}
						}
					}
				}
				else if(item.Key.ToString().CompareTo("items") == 0)
				{
					IOrderedDictionary tItemDictionary = (IOrderedDictionary)item.Value;
					foreach (DictionaryEntry itemDic in tItemDictionary)
					{
						// The object maps item id to count; each item is stamped with the current
						// server time as its creation date.
						int id = int.Parse(itemDic.Key.ToString());
						DateTime tCreateDate = KUtil.NowServerDateTime();
						KItem tItem = KItem.BuildItem (id, tCreateDate.ToString (), int.Parse (itemDic.Value.ToString ()));
						KPlayer.Instance().ReceiveItem(tItem);
						
					}
				}
				else if(item.Key.ToString().CompareTo("hero2Items") == 0)
				{
					// Handled the same way as items.
					IOrderedDictionary tItemDictionary = (IOrderedDictionary)item.Value;
					foreach (DictionaryEntry itemDic in tItemDictionary)
					{
						int id = int.Parse(itemDic.Key.ToString());
						DateTime tCreateDate = KUtil.NowServerDateTime();
						KItem tItem = KItem.BuildItem (id, tCreateDate.ToString (), int.Parse (itemDic.Value.ToString ()));
						KPlayer.Instance().ReceiveItem(tItem);
						
					}
				}
				else if(item.Key.ToString().CompareTo("honor") == 0)
				{
					int honor = KPersist.AsInt((JsonData)item.Value);
					// Honor and pvpHonor add to honorPoint and arenaPoint rather than replacing
					// them.
					KPlayer.Instance().honorPoint += honor;
				}
				else if(item.Key.ToString().CompareTo("pvpHonor") == 0)
				{
					int pvpHonor = KPersist.AsInt((JsonData)item.Value);
					KPlayer.Instance().arenaPoint += pvpHonor;
				}
				else if(item.Key.ToString().CompareTo("stamina") == 0)
				{
					JsonData tStamina = (JsonData)item.Value;
					if(tStamina.IsInt || tStamina.IsString ){
						int tStaminaAmount = KPersist.AsInt(tStamina);
					}else{
						// In object form a missing field becomes 0 and SetStamina still runs, so
						// {stamina: 20} gives SetStamina(20, 0).
						int stamina = 0;
						int staminaUpTime = 0;
						if(KPersist.ContainsKey(tStamina, "stamina"))
						{
							stamina = KPersist.AsInt(tStamina["stamina"]);
						}
						if(KPersist.ContainsKey(tStamina, "staminaUpTime"))
						{
							staminaUpTime = KPersist.AsInt(tStamina["staminaUpTime"]);
						}
						
						KPlayer.Instance().SetStamina(stamina, staminaUpTime);
					}		
				}

			}
				
		}
	}
	
}

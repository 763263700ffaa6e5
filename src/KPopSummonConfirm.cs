/*
 * Shows a confirmation popup for summoning a raid boss. InitWithBoss fills the labels, lays out
 * the required-item and reward icons, and records the gold and guild-coin costs. ConfirmClicked
 * may ask for a second confirmation before Summon sends the request. On success, Summon registers
 * the raid, deducts the recorded costs locally and calls the stored callback. InitWithBoss must
 * run first, since it sets boss and the costs.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KPopSummonConfirm : KUIPopup {

	private const float dist = 80;

	public UILabel nameLabel;
	public UILabel lv;
	public UILabel coinLabel;
	public UILabel groupIndexLabel;

	public GameObject prefabItem;
	public GameObject rewardContainer;
	public GameObject requireContainer;

	// action call when summon success
	public delegate void SummonSuccess(KRaid r);

	public KRaidBoss boss;
	public SummonSuccess summonSuccess;

	private int costGuildMoney = 0;
	private int costGold = 0;

	public void InitWithBoss(KRaidBoss boss, SummonSuccess s){
		this.summonSuccess = s;
		this.boss = boss;
		nameLabel.text = boss.name;
		lv.text = boss.rewardLv.ToString();
		if(boss.groupCount>0){
			groupIndexLabel.gameObject.SetActive(true);
			groupIndexLabel.text = KConfig.Txt("ui_raid_65") + "1/" + boss.groupCount.ToString();
		}else{
			groupIndexLabel.gameObject.SetActive(false);
		}

		// Total width of the requirement row is 70 per item plus 15 between items; with 3 items it
		// is 240, so icons sit at -85, 0 and 85.
		int cc = boss.needItemDict.Count * 70 + (boss.needItemDict.Count - 1) * 15;
		int ii = 0;
		foreach(KeyValuePair<int, int> kv in boss.needItemDict){
			// Key -100 marks a currency cost. For Union bosses it is shown as guild coin in
			// coinLabel rather than as an icon; otherwise it is shown and recorded as gold.
			if(kv.Key != -100 || boss.type != KRaidBoss.RaidType.Union){
				KUIItemRect r = NGUITools.AddChild(requireContainer, prefabItem).GetComponent<KUIItemRect>();

				if(kv.Key != -100){
					r.InitWithItem(KItem.BuildItem(kv.Key, null, kv.Value), false, true, true);
				}else{
					r.InitWithName("gold", true, false);
					r.Count = kv.Value;
					costGold = kv.Value;
				}
				r.transform.localScale = new Vector3(0.7f, 0.7f, 0);
				r.transform.localPosition = new Vector3(-cc / 2 + 35 + (ii++) * 85, 77, 0);
			}else{
				coinLabel.gameObject.SetActive(true);
				costGuildMoney = kv.Value;
				coinLabel.text = KConfig.Txt("ui_guild_22") + " " + kv.Value.ToString();
			}
		}

		float x = 0;
		for(int i = 0; i < boss.dropOverview.Count; i ++){
			KUIItemRect r = NGUITools.AddChild(rewardContainer, prefabItem).GetComponent<KUIItemRect>();
			r.InitWithItem(KItem.BuildItem(boss.dropOverview[i], null, 0), false, false, true);
			r.gameObject.transform.localPosition = new Vector3(i * dist, 3, 0);
			r.gameObject.transform.localScale = new Vector3(0.7f, 0.7f, 0);
			x = i * dist;
		}
		// The container shifts left by half the last icon's offset to center the reward row; with
		// 4 drops x is 240, so the container moves to -120.
		rewardContainer.transform.localPosition = new Vector3(-x / 2.0f, rewardContainer.transform.localPosition.y, 0);

	}

	public void ConfirmClicked(){
		// Grouped bosses that are not Union get an extra popup, which calls SummonConfirmed by
		// name when accepted.
		if(boss.groupCount > 0 && boss.type != KRaidBoss.RaidType.Union){
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_raid_67"), true, this, "SummonConfirmed", null);
		}else{
			this.SummonConfirmed();
		}
	}

	private void SummonConfirmed(){
		StartCoroutine(Summon());
	}

	/// <summary>
	/// Summon raid boss
	/// </summary>
	private IEnumerator Summon(){
		KConnectorApi api = new KConnectorApi();
		Hashtable h = new Hashtable();
		h ["bossId"] = boss.bossId;
		yield return api.Request("logic.sagaHandler.summon", h);
		KResponse<JsonData> rs = api.LastResponse();
		// Each handled failure code closes this popup; 16007 also switches to the join tab when
		// the raid page is on top.
		if(rs.code == 16007){
			KUIPopup.CloseTop();
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_raid_47"), false, null, null, null);
			if(KUIPage.navigator.Peek() is KPageRaid){
				(KUIPage.navigator.Peek() as KPageRaid).JoinTabClicked();
			}
		}else if(rs.code == 22003){
			KUIPopup.CloseTop();
			if(boss.type == KRaidBoss.RaidType.Union){
				KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_126"), false, null, null, null);
			}
		}else if(rs.code == 997){
			KUIPopup.CloseTop();
			KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_raid_60"), false, null, null, null);
		}else if(rs.code == 200){
			KUIPopup.CloseTop();
			KRaid r = new KRaid(rs.data);
			// For grouped raids, a group array of size groupCount is created and the new raid is
			// stored at its 1-based groupIndex.
			if(r.boss.groupCount > 0){
				r.group = new KRaid[r.boss.groupCount];
				r.group[r.boss.groupIndex - 1] = r;
			}
			KPlayer.Instance().raids.Add(r.sagaId, r);
			KPlayer.Instance().UpdateRaidHintCount(r.boss.type != KRaidBoss.RaidType.Union);
			// Costs are deducted locally only after the server accepts, using the values recorded
			// in InitWithBoss; the gold entry is skipped here and subtracted separately below.
			foreach(KeyValuePair<int, int> kv in boss.needItemDict){
				if(kv.Key != -100){
					KPlayer.Instance().ConsumeItem(KPlayer.Instance().items[kv.Key], kv.Value);
				}
			}
			if(costGuildMoney > 0 && KPlayer.Instance().guild != null){
				KPlayer.Instance().guild.gold -= costGuildMoney;
			}
			if(costGold > 0){
				KPlayer.Instance().gold -= costGold;
			}
			if(summonSuccess != null) summonSuccess(r);
		}
		yield break;
	}
}

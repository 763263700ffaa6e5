/*
 * Shows the cost, success rate and level cap for enhancing one piece of equipment, and starts the
 * enhance request. UpdateUpgradeInfo looks up the next level's soul, gold and rate in the upgrade
 * table and sets the guarantee checkbox. UpdateButton then asks CheckCanUpgrade, which works out
 * the cap from one of two tables and fills the tip labels. The checkbox state, kept as its
 * sprite's active flag, decides both the rate shown and which resources must be enough.
 */
using UnityEngine;
using System.Collections;
using LitJson;


public class KUIUpgradeView : MonoBehaviour
{
	public delegate void UpgradeSuccess(KEquipment eq);

	public KUIEquipInfo upgradeEquipInfo;
	public UILabel upgradeEquipOnLabel;
	public UILabel upgradeSuccessLabel;
	public UILabel upgradeSoulLabel;
	public UILabel upgradeGoldLabel;
	public UISprite upgradeCheckSp;
	public UIProgressBar upgradeProgess;
	public UpgradeSuccess onSuccess;
	public UIButton upgradeButton;
	public UILabel reachTop;
	public UILabel tipLabel;
	
	private KEquipment equip;
	private int upgradeGold;
	private int upgradeSoul;
	private float successRate;
	private bool canUpgrade;
	/// <summary>
	/// VIP level that unlocks the guarantee checkbox; it is -1 until computed and is also used in
	/// the locked message.
	/// </summary>
	private int unlockLv = -1;
	private string reachTopTxt = string.Empty;
	
	public void UpdateUpgradeInfo(KEquipment eq, bool checkBtn=true)
	{
		// The checkbox is reset only when a different piece is shown, so refreshing the same piece
		// keeps the player's choice.
		if (equip == null || eq.id != equip.id)
		{
			upgradeCheckSp.gameObject.SetActive(false);
		}
		equip = eq;
		
		// The upgrade table is loaded once on first use and cached on KConfig.
		if (KConfig.equipUpgradeData == null)
		{
			KConfig.equipUpgradeData = KResManager.LoadJsonData("equipUpgrade.json");
		}
		upgradeEquipInfo.UpdateWithEquipment(eq, null);
		if (eq.heroId > 0) 
		{
			upgradeEquipOnLabel.gameObject.SetActive(true);
			upgradeEquipOnLabel.text = KConfig.Txt("ui_bag_2") 
				+ KHeroTemplate.GetHeroTemplate(KPlayer.Instance().heroes[eq.heroId].heroId).name;
		}else
		{
			upgradeEquipOnLabel.gameObject.SetActive(false);
		}
		// Rows are matched on upLv; if no row equals level + 1, soul, gold and rate keep their
		// previous values.
		int wantLv = eq.level+1;
		foreach (DictionaryEntry de in (System.Collections.Specialized.IOrderedDictionary)KConfig.equipUpgradeData )
		{
			JsonData lvData = (JsonData)de.Value;
			if (KPersist.AsInt(lvData ["upLv"]) == wantLv) {
				upgradeSoul = KPersist.AsInt (lvData ["soul"]);
				upgradeGold = KPersist.AsInt (lvData ["gold"]);
				upgradeSoulLabel.text = "× "+ upgradeSoul.ToString ();
				upgradeGoldLabel.text = upgradeGold.ToString ();
				UpdateCost ();
				
				successRate = KPersist.AsFloat (lvData ["successRate"]);
				if(KConfig.vipEnable)
				{
					unlockLv = 100;
					var vipDict = KVipBenefits.Instance().vipDict;
					// Finds the lowest VIP level, counting up from -1, whose benefit entry at
					// index 9 is 1; if none has it, unlockLv stays 100.
					for(int i = -1; i < vipDict.Count; i ++)
					{
						if(vipDict.ContainsKey(i) && vipDict[i][9]==1)
						{
							unlockLv = i;
							break;
						}
					}
					if(KPlayer.Instance().vipLv  < unlockLv)
					{
						upgradeCheckSp.gameObject.SetActive(false);
					}
				}
				else if(KVipBenefits.Instance().GetAllBenefit(KVipBenefits.Benefit.UnlockEquip,-1) == 0)
				{
					upgradeCheckSp.gameObject.SetActive(false);
				}
				// With the checkbox on, the rate shows as 100%; otherwise the table rate is shown,
				// so 0.35 shows as 35%.
				if (upgradeCheckSp.gameObject.activeSelf) {
					upgradeSuccessLabel.text = "100%";
					upgradeProgess.value = 1;
				}else {
					upgradeSuccessLabel.text = (successRate*100).ToString()+"%";
					upgradeProgess.value = successRate;
				}
				break;
			}
		}
		if(checkBtn)
		{
			UpdateButton();
		}
	}
	
	void UpdateButton()
	{
		upgradeButton.isEnabled = true;
		canUpgrade = CheckCanUpgrade();
		if (canUpgrade) {
			upgradeButton.defaultColor = Color.white;
			upgradeButton.pressed = upgradeButton.hover = new Color (224f / 255f, 200f / 255f, 170f / 255f);
		} else {
			upgradeButton.defaultColor = upgradeButton.pressed = upgradeButton.hover = Color.gray;
		}

	}
	
	public void UpdateCost()
	{
		upgradeGoldLabel.color = upgradeGold > KPlayer.Instance().gold ? Color.red : Color.white;
		upgradeSoulLabel.color = upgradeSoul > KPlayer.Instance().soul ? Color.red : Color.white;
	}
	
	void UpgradeFinished (KEquipment eq)
	{
		UpdateUpgradeInfo (eq, false);
		upgradeButton.isEnabled = false;
		if (onSuccess != null) {
			onSuccess (eq);
		}
		// The button stays disabled during the delay, then UpdateButton re-enables it and
		// recomputes canUpgrade.
		Invoke ("CheckButtonEnable", 0.1f);
	}
	
	void CheckButtonEnable ()
	{
		UpdateButton ();
	}
	
	
	bool CheckCanUpgrade ()
	{
		// Resets the cap display and message, so each call starts from the not-capped look.
		reachTop.gameObject.SetActive (false);
		upgradeGoldLabel.gameObject.SetActive (true);
		tipLabel.text = string.Empty;
		reachTopTxt = string.Empty;
		// Equipment with no hero id is capped at its template's strengthLv. The tip names the
		// lowest Lv, above the current level, of a matching template with a higher cap.
		if (equip.equipTemplate.heroId == 0) {
			int nextUpLv = int.MaxValue;
			foreach (DictionaryEntry de in (System.Collections.Specialized.IOrderedDictionary)KConfig.equipData) {
				JsonData lvData = (JsonData)de.Value;
				if (KPersist.AsInt (lvData ["slot"]) == equip.equipTemplate.slot
					&& KPersist.AsInt (lvData ["type"]) == equip.equipTemplate.type
						&& KPersist.AsInt (lvData ["rarity"]) == equip.equipTemplate.rarity
					&& KPersist.AsInt (lvData ["heroId"]) == 0
					&& KPersist.AsInt (lvData ["strengthLv"]) > equip.equipTemplate.strengthLv
					&& KPersist.AsInt (lvData ["Lv"]) > equip.level) {
					nextUpLv = Mathf.Min (KPersist.AsInt (lvData ["Lv"]), nextUpLv);
				}
			}
			UpdateTipLabel (equip.equipTemplate.strengthLv, nextUpLv);
			if (equip.level >= equip.equipTemplate.strengthLv) {
				reachTop.gameObject.SetActive (true);
				upgradeGoldLabel.gameObject.SetActive (false);
				reachTopTxt = KConfig.Txt ("ui_build_72");
				return false;
			}
		} else {
			int currentMax = 0;
			int lastMax = int.MaxValue;
			double last = 0;
			int nextUpLv = int.MaxValue;
			KCharacter forgeHero = null;
			foreach (DictionaryEntry de in (System.Collections.Specialized.IOrderedDictionary)KConfig.equipRequiredLvUpData) {
				JsonData lvData = (JsonData)de.Value;
				if (KPersist.AsInt (lvData ["lv"]) == equip.level) {
					int p1 = KPersist.AsInt (lvData ["cliParam1"]);
					double p2 = KPersist.AsDouble (lvData ["cliParam2"]);
					forgeHero = KPageUpgrade.GetHeroForSpecialEquip (equip.equipTemplate.heroId);
					if (forgeHero == null) {
						return false;
					}
					lastMax = p1;
					last = p2;
					// The cap for hero equipment is cliParam1 plus floor(rank ^ cliParam2); for
					// example, 20 and 1.5 at rank 4 give 20 + 8 = 28.
					currentMax = p1 + (int)System.Math.Floor (System.Math.Pow (forgeHero._heroRank, p2));
				} else if (KPersist.AsInt (lvData ["lv"]) > equip.level) {
					if (forgeHero == null)
						continue;
					int p1 = KPersist.AsInt (lvData ["cliParam1"]);
					double p2 = KPersist.AsDouble (lvData ["cliParam2"]);
					if (p1 > lastMax) {
						nextUpLv = KPersist.AsInt (lvData ["lv"]);
						break;
					}
				}
			}
			if (forgeHero == null) {
				return false;
			}
			UpdateTipLabel (currentMax, nextUpLv);
			// Below rank 7, the tip also shows how much the cap would rise at the next rank, using
			// the same formula with rank + 1.
			if (forgeHero._heroRank < 7) {
				int nextMax = lastMax + (int)System.Math.Floor (System.Math.Pow (forgeHero._heroRank + 1, last));
				if (nextMax > currentMax) {
					tipLabel.text += "\n" + string.Format (KConfig.Txt ("ui_build_71"), forgeHero._heroRank + 1, nextMax - currentMax);
				}
			}
			if (equip.level >= currentMax) {
				reachTop.gameObject.SetActive (true);
				upgradeGoldLabel.gameObject.SetActive (false);
				reachTopTxt = KConfig.Txt ("ui_build_73");
				return false;
			}
		}
		return true;
	}
	
	void UpdateTipLabel (int currentMax, int nextUpLv)
	{
		tipLabel.text = string.Format (KConfig.Txt ("ui_build_69"), currentMax);
		
		if (nextUpLv != int.MaxValue) {
			tipLabel.text += " " + string.Format (KConfig.Txt ("ui_build_70"), nextUpLv);
		}
	}
	
	public void UpgradeEquipClicked ()
	{
		// When the piece is capped, the stored message is shown as a floating message; otherwise
		// the click does nothing.
		if (!canUpgrade) {
			if (!string.IsNullOrEmpty (reachTopTxt))
				KMainUI.CreateFloatMsg (reachTopTxt, 0, 0, 0);
			return;
		}

		// Without the checkbox only gold is checked; with it, both soul and gold must be enough.
		if (!upgradeCheckSp.gameObject.activeSelf && KMainUI.CheckGoldIsEnough (upgradeGold)) {
			StartCoroutine (Upgrade ());
		} else if (upgradeCheckSp.gameObject.activeSelf && KMainUI.CheckSoulIsEnough (upgradeSoul)
			&& KMainUI.CheckGoldIsEnough (upgradeGold)) {
			StartCoroutine (Upgrade ());
		}
	}
	
	IEnumerator Upgrade ()
	{
		upgradeButton.isEnabled = false;
		// The enhance call gets the checkbox state and takes UpgradeFinished as its callback.
		yield return StartCoroutine (equip.Enhance (upgradeCheckSp.gameObject.activeSelf, UpgradeFinished));
	}
	
	public void OnUpgardeCheckboxClicked()
	{
		// Without the unlock benefit, the checkbox is forced off and a message shows either the
		// unlock VIP level or a general notice.
		if(KVipBenefits.Instance().GetAllBenefit(KVipBenefits.Benefit.UnlockEquip,-1) == 0)
		{
			if(KConfig.vipEnable)
				KMainUI.CreateFloatMsg("该功能VIP"+unlockLv+"解锁", 0,0,0);
			else
				KMainUI.CreateFloatMsg(KConfig.Txt("ui_monCard_1"), 0,0,0);
			
			upgradeCheckSp.gameObject.SetActive(false);
		}
		else
		{
			upgradeCheckSp.gameObject.SetActive(!upgradeCheckSp.gameObject.activeSelf);
		}
		if (upgradeCheckSp.gameObject.activeSelf) {
			upgradeSuccessLabel.text = "100%";
			upgradeProgess.value = 1;
			UpdateButton();
		} else {
			upgradeSuccessLabel.text = (successRate * 100f).ToString () + "%";
			upgradeProgess.value = successRate;
			UpdateButton();
		}
	}
}

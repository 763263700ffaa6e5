/*
 * Builds the PVP reward popup in three rows. The first is the reward for the player's own rank,
 * computed here from the rank; the second holds the totals read from bData; the third, shown when
 * pvp3 is enabled and has a bonus for today, holds that bonus. Each row lays out its gold, honor
 * and soul icons left to right through UpdaetSpriteActiveAndPosition. That method shows or hides
 * an icon and moves it to x, and a true result tells the caller to step x by 200. Labels are
 * filled before Open is called last.
 */
using UnityEngine;
using LitJson;

public class KPopupPVPReward : KUIPopup
{
	public UILabel titleLabel;

	public UILabel rankTitle;
	public UILabel rankLabel;

	public UILabel addTitle;
	public UILabel addGold;
	public UISprite addGoldSp;
	public UILabel addPVPHonor;
	public UISprite addPVPHonorSp;
	public UILabel addSoul;
	public UISprite addSoulSp;
	public UILabel addNull;
	
	public UILabel nowTitle;
	public UILabel nowGold;
	public UISprite nowGoldSp;
	public UILabel nowPVPHonor;
	public UISprite nowPVPHonorSp;
	public UILabel nowSoul;
	public UISprite nowSoulSp;

	public UILabel discriptionLabel;
	public UILabel confirmBtnLabel;

	public UILabel pvp3ExtraGold;
	public UILabel pvp3ExtraHonor;
    public UILabel pvp3ExtraNull;
	public UISprite pvp3ExtraGoldSp;
	public UISprite pvp3ExtraHonorSp;

	public UILabel lbPvp3ExtraTitle;
	public UILabel rankPvp3Title;
	public UILabel rankPvp3;

	public UILabel pvp3ExtraSoul;
	public UISprite pvp3ExtraSoulSp;

	public void ShowWithBonusData(JsonData bData)
	{
		//general pvp
		int rank = KPVPTools.ShareTools().GetSelfRank();

		float px = 0;
		// Ranks beyond the reward limit get the no-reward text, and all three reward icons are
		// hidden.
		if(rank <= KPVPTools.ShareTools().GetMaxRewardRank())
		{
			rankLabel.text = rank.ToString(); 
			addNull.transform.gameObject.SetActive(false);

			//display gold
			int addGoldCount = (int)(1.0f/Mathf.Pow(rank, 0.34f)*200000/48);
			addGold.text = addGoldCount.ToString();
			//display pvpHonor
			int addPVPHonorCount = (int)(1.0f/Mathf.Pow(rank, 0.34f)*100/48);
			addPVPHonor.text = addPVPHonorCount.ToString();
			//display soul
			int addSoulCount = (int)(1.0f/Mathf.Pow(rank, 0.34f)*600/48);
			addSoul.text = addSoulCount.ToString();
	
			int count = 0;
			count += addGoldCount>0?1:0;
			count += addPVPHonorCount>0?1:0;
			count += addSoulCount>0?1:0;

			// Starting at 85 minus 100 per shown icon centers the row: three icons land at -215,
			// -15 and 185, and two at -115 and 85.
			px = 85 - count* (100);
			//gold
			if(UpdaetSpriteActiveAndPosition(addGoldSp, px, addGoldCount))
			{
				px+=200;
			}
			//pvp honor
			if(UpdaetSpriteActiveAndPosition(addPVPHonorSp, px, addPVPHonorCount))
			{
				px+=200;
			}
			//soul
			UpdaetSpriteActiveAndPosition(addSoulSp, px, addSoulCount);
		} else {
			rankLabel.text = string.Format(KConfig.Txt("ui_pvp_32"),KPVPTools.ShareTools().GetMaxRewardRank().ToString());
			addNull.text =  KConfig.Txt("ui_pvp_33");
			addNull.transform.gameObject.SetActive(true);
			UpdaetSpriteActiveAndPosition(addGoldSp, 0, 0);
			UpdaetSpriteActiveAndPosition(addPVPHonorSp, 0, 0);
			UpdaetSpriteActiveAndPosition(addSoulSp, 0, 0);
		}

		//display current player status
		px = -215;
		int goldCount = 0;
		if(KPersist.ContainsKey(bData, "gold"))
			goldCount = KPersist.AsInt(bData["gold"]);
		
		nowGold.text = goldCount.ToString();
		if(UpdaetSpriteActiveAndPosition(nowGoldSp, px, goldCount, true))
		{
			px+=200;
		}
		
		int honorCount = 0;
		if(KPersist.ContainsKey(bData, "pvpHonor"))
			honorCount = KPersist.AsInt(bData["pvpHonor"]);
		
		nowPVPHonor.text = honorCount.ToString();
		
		if(UpdaetSpriteActiveAndPosition(nowPVPHonorSp, px, honorCount, true))
		{
			px+=200;
		}
		
		int soulCount = 0;
		if(KPersist.ContainsKey(bData, "soul"))
			soulCount = KPersist.AsInt(bData["soul"]);
        
		nowSoul.text = soulCount.ToString();
		UpdaetSpriteActiveAndPosition(nowSoulSp, px, soulCount, true);


		//if start pvp3
		if(KConfig.enablePvp3 && KPVP3Tools.ShareTools().GetTodayBonus() != null)
		{
			int rank3 = KPVP3Tools.ShareTools().GetSelfRank();

			rankPvp3.text = rank3.ToString(); 

			JsonData bonus3 = KPVP3Tools.ShareTools().GetTodayBonus();
				
			px = -215;
			
			goldCount = 0;
			if(KPersist.ContainsKey(bonus3, "gold"))
				goldCount = KPersist.AsInt(bonus3["gold"]);
			
			pvp3ExtraGold.text = goldCount.ToString();
			if(UpdaetSpriteActiveAndPosition(pvp3ExtraGoldSp, px, goldCount, true))
			{
				px+=200;
			}
			
			honorCount = 0;
			if(KPersist.ContainsKey(bonus3, "pvpHonor"))
				honorCount = KPersist.AsInt(bonus3["pvpHonor"]);
			
			pvp3ExtraHonor.text = honorCount.ToString();
			
			if(UpdaetSpriteActiveAndPosition(pvp3ExtraHonorSp, px, honorCount, true))
			{
				px+=200;
			}
			
			soulCount = 0;
			if(KPersist.ContainsKey(bonus3, "soul"))
				soulCount = KPersist.AsInt(bonus3["soul"]);
			
			pvp3ExtraSoul.text = soulCount.ToString();
			UpdaetSpriteActiveAndPosition(pvp3ExtraSoulSp, px, soulCount, true);

            pvp3ExtraNull.transform.gameObject.SetActive(false);
		}
		else
		{
			// Without a pvp3 bonus, only the pvp3 rank title is hidden here.
			this.rankPvp3Title.transform.gameObject.SetActive(false);
		}

		UpdateUITexts();
		Open();
	}

	public void UpdateUITexts()
	{
		titleLabel.text = KConfig.Txt("ui_pvp_27");

		rankTitle.text = KConfig.Txt("ui_pvp_28");

		addTitle.text = KConfig.Txt("ui_pvp_29");

		nowTitle.text = KConfig.Txt("ui_pvp_30");

		discriptionLabel.text = KConfig.Txt("ui_pvp_31");

		confirmBtnLabel.text = KConfig.Txt("23_confirm");

		lbPvp3ExtraTitle.text = KConfig.Txt("ui_pvp_43"); 

		rankPvp3Title.text = KConfig.Txt("ui_pvp_52"); 
	} 

	/// <summary>
	/// Only the x of the local position changes, so the y and z set in the prefab are kept; a
	/// hidden icon returns false and leaves the caller's x where it was.
	/// </summary>
	public bool UpdaetSpriteActiveAndPosition(UISprite sp, float px, int value, bool showZero = false)
	{
		if(value>0||showZero)
		{
			sp.transform.gameObject.SetActive(true);
			Vector3 pos = sp.transform.localPosition;
			sp.transform.localPosition = new Vector3(px, pos.y, pos.z);
			return true;
		}
		else
		{
			sp.transform.gameObject.SetActive(false);
			return false;
		}
	}
	
	public void ConfirmButtonClicked()
	{
		Close();
	} 
}

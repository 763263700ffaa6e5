/*
 * Shows one PVP opponent card from a JSON player record: name, rank, total power and avatar.
 * UpdateWithPlayerInfo stores the record, which GetPlayerId reads later. OnClick reports this
 * card's rectIndex to the KPagePVP parent. Total power sums every hero's power, whether heroList
 * is an array or an object of arrays.
 */
using UnityEngine;
using System.Collections;
using LitJson;

public class KUIPVPPlayerRect : MonoBehaviour {

	public UILabel nameLabel;
	public UILabel rankTitle;
	public UILabel rankLabel;
	public UILabel forceTitle;
	public UILabel forceLabel;
	public KUIPlayerIcon heroFace;

	public GameObject pfHeroFace;
	public UISprite highlightFrame;

	public int rectIndex = 0;

	public JsonData playerInfo;


	public void UpdateWithPlayerInfo(JsonData infoJson, int rank)
	{
		// A null record blanks the labels and destroys the avatar object.
		playerInfo = infoJson;

		rankTitle.text = KConfig.Txt("35_rk");
		forceTitle.text =KConfig.Txt("4_power");

		//it might be null
		if(playerInfo == null)
		{
			nameLabel.text = string.Empty;
			rankLabel.text =string.Empty;
			forceLabel.text = string.Empty;
			
			if (heroFace != null)
			{
				Destroy(heroFace.gameObject);
			}
			return;
		}

		if(KPersist.ContainsKey(playerInfo, "name"))
		{
			nameLabel.text = playerInfo["name"].ToString();
		}
		else
		{
			nameLabel.text = "";
		}

		// Ranks of 0 or less show empty.
		if(rank>0)
		{
			rankLabel.text = rank.ToString();
		}
		else
		{
			rankLabel.text = "";
		}

		int force = 0;
		// Heroes without a power key add nothing, e.g. powers 1200 and 800 plus one without power
		// give 2000.
		if(KPersist.ContainsKey(playerInfo, "heroList") && playerInfo["heroList"] != null)
		{
			if(playerInfo["heroList"].IsArray)
			{
				for(int i=0;i<playerInfo["heroList"].Count;i++)
				{
					if(KPersist.ContainsKey(playerInfo["heroList"][i],"power"))
					{
						int power = KPersist.AsInt(playerInfo["heroList"][i]["power"]);
						force += power;
					}
				}
			}
			else
			{
				// For an object, each value that is an array is summed the same way; non-array
				// values are skipped.
				foreach (System.Collections.DictionaryEntry d in (System.Collections.Specialized.IOrderedDictionary)playerInfo["heroList"])
				{
					JsonData heroArray = (JsonData)d.Value;
					if(heroArray.IsArray)
					{
						for(int i=0;i<heroArray.Count;i++)
						{
							if(KPersist.ContainsKey(heroArray[i],"power"))
							{
								int power = KPersist.AsInt(heroArray[i]["power"]);
								force += power;
							}
						}
					}
				}
			}
		}

		forceLabel.text = force.ToString();

		//头像
		AddHeroface();

		if(KPersist.ContainsKey(playerInfo,"avatar"))
		{
			heroFace.SetIcon(KPersist.AsInt(playerInfo["avatar"]));
		}

	}

	public void OnClick()
	{
		KDebug.Log("rect index = "+rectIndex);
		KPagePVP page = this.GetComponentInParent<KPagePVP>();
		page.PlayerRectSelect(rectIndex);
	}

	public int GetPlayerId()
	{
		// Returns 0 for no record, no playerId key, or an id of 0 or less.
		if( playerInfo != null && KPersist.ContainsKey(playerInfo, "playerId") && KPersist.AsInt(playerInfo["playerId"])>0)
		{
			return KPersist.AsInt(playerInfo["playerId"]);
		}
		return 0 ;
	}

	public void AddHeroface()
	{
		// Creates the avatar at (0, 15) only once; later calls reuse it.
		if(heroFace == null)
		{
			GameObject go = KPrefabSet.Instance().pfPlayerIcon;
			heroFace = NGUITools.AddChild(this.gameObject,go).GetComponent<KUIPlayerIcon>();
			heroFace.transform.localPosition = new Vector3(0,15,0);
		}

	}
	
}

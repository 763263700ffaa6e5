/*
 * Shows one mail in a popup. UpdateWithJson copies the mail's fields into the labels and works out
 * the read state from the JSON status and KMailTools' read list. When the mail has an attachment,
 * it shrinks the content scroll area, fills bonus labels for currency-like rewards and fills a
 * grid with equip, hero and item icons. The six bonus labels are fixed slots: GetOneUnUseLabel
 * hands them out in order, AdjustBonusLabels lays them out in rows, and the Y it returns places
 * the icon grid below them. Both buttons send KMailTools requests with this object and a callback
 * method name. While the mail is unread, each button first requests the attachment and sets
 * mailStatus to 1, so a second action takes the read branch.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Collections.Generic;
using LitJson;

using UnityEngine;

public class KPopupMailDetail : KUIPopup
{
	
	public UIButton button1;
	public UIButton button2;
	public UILabel title;
	public UILabel content;
	public UILabel sender;
	
	public UISprite bonusTitleBG;
	public UILabel bonusTitle;
	
	public UILabel bonusLabel1;
	public UILabel bonusLabel2;
	public UILabel bonusLabel3;
	public UILabel bonusLabel4;
	public UILabel bonusLabel5;
	public UILabel bonusLabel6;
	
	public UIGrid itemList;
	
	public UIScrollView scrollView;
	public UIWidget scrollViewOut;
	public UIScrollView scrollView2;
	public UIWidget scrollViewOut2;
	
	public GameObject pfItemIcon;
	public GameObject pfHeroFace;
	
	JsonData mailData;
	int mailId;
	int mailStatus = 0; //0:未读 1：已读 2：已删除
	
	/// <summary>
	/// Stays null when the mail has no attachment. It decides the confirm button text, whether
	/// Close sends a request first, and whether the callback shows a float message.
	/// </summary>
	JsonData attachmentData = null;
	
	//拿到女士的时候显示到道具商城
	bool needShowToStore = false;
	
	/// <summary>
	/// A null argument leaves the popup untouched. A missing title, content or sender shows an
	/// empty string, while a missing id or status keeps the value from an earlier call.
	/// </summary>
	public void UpdateWithJson(JsonData mailJson)
	{
		if(mailJson == null) return;
		
		KDebug.Log(mailJson.ToJson());
		
		mailData = mailJson;
		
		string titleS = string.Empty;
		string contentS = string.Empty;
		string senderS = string.Empty;
		
		if(mailJson["id"] != null)
		{
			mailId = KPersist.AsInt(mailJson["id"]);
		}
		
		if(mailJson["receiver"] != null);
		
		if(mailJson["sender"] != null)
		{
			senderS = mailJson["sender"].ToString();
		}
		
		if(mailJson["title"] != null)
		{
			titleS = mailJson["title"].ToString();
		}
		
		if(mailJson["content"] != null)
		{
			contentS = mailJson["content"].ToString();
		}

		if(mailJson["status"] != null)
		{
			mailStatus = KPersist.AsInt(mailJson["status"]);
		}
		
		// A mail id found in the local read list counts as read whatever status the JSON gives.
		if(KMailTools.GetHasReadList().Contains(mailId))
		{
			mailStatus = 1;
		}		
		
		if(mailJson["updateTime"] != null);
		
		if(mailJson["recordTime"] != null);
		
		title.text = titleS;
		content.text = contentS;
		sender.text = senderS;
		
		// Starting Y of the first bonus row. AdjustBonusLabels lowers it by one row height per
		// row, and the icon grid is then placed below it.
		float attachY = 46f;
		
		if(mailJson["attachment"] != null)
		{
			bonusTitleBG.gameObject.SetActive(true);
			bonusTitle.text = KConfig.Txt("ui_mail_07");
						
			//附件部分
			scrollView.transform.localPosition = new Vector3(0f, 110f, 0f);
			// With an attachment, the text panel is 180 high and raised by 110, and the content
			// moves to Y 86, leaving room below for rewards. The else branch restores a 380-high
			// panel at the origin with the content at 186.
			scrollView.GetComponent<UIPanel>().SetRect(0f, 0f, 540f, 180f);
			
			scrollViewOut.transform.localPosition = new Vector3(0f, 110f, 0f);
			scrollViewOut.height = 180;
			
			Vector3 localPos = content.transform.localPosition;
			content.transform.localPosition = new Vector3(localPos.x, 86f, localPos.z);
						
			
			//设置附件
			attachmentData = mailJson["attachment"];
			
			{
				// Emptied first so icons from a previously shown mail do not stay in the grid.
				KUIWindow.EmptyGrid(itemList);
				itemList.gameObject.SetActive(true);				
				// Keys are matched by exact string. Type numbers passed on: gold 1, soul 2, exp 3,
				// stamina 4, pvpHonor 5, honor 6. heroExp and any unlisted key add nothing. Once
				// all six slots are taken, GetOneUnUseLabel returns null and the value is dropped.
				foreach (DictionaryEntry Item in (IOrderedDictionary)mailJson["attachment"])
				{
					if(Item.Equals(null)) continue;
					
					if(Item.Key.ToString().CompareTo("gold") == 0)
					{
						UpdateBonusLabelWithType(GetOneUnUseLabel(),1,Item.Value.ToString());
					}
					else if(Item.Key.ToString().CompareTo("soul") == 0)
					{
						UpdateBonusLabelWithType(GetOneUnUseLabel(),2,Item.Value.ToString());
					}
					else if(Item.Key.ToString().CompareTo("exp") == 0)
					{
						JsonData temp = (JsonData)Item.Value;
						// exp is shown only when it is an int or a string; any other JSON shape is
						// skipped. Stamina below follows the same rule.
						if(temp.IsInt || temp.IsString)
						{
							UpdateBonusLabelWithType(GetOneUnUseLabel(),3,Item.Value.ToString());
						}
						else continue;
					}
					else if(Item.Key.ToString().CompareTo("stamina") == 0)
					{
						JsonData temp = (JsonData)Item.Value;
						if(temp.IsInt || temp.IsString)
						{
							UpdateBonusLabelWithType(GetOneUnUseLabel(),4,Item.Value.ToString());
						}
						else continue;
					}
					else if(Item.Key.ToString().CompareTo("pvpHonor") == 0)
					{
						UpdateBonusLabelWithType(GetOneUnUseLabel(),5,Item.Value.ToString());
					}
					else  if(Item.Key.ToString().CompareTo("honor") == 0)
					{
						UpdateBonusLabelWithType(GetOneUnUseLabel(),6,Item.Value.ToString());
					}
					else if(Item.Key.ToString().CompareTo("heroExp") == 0)
					{
						continue;
					}
					else if(Item.Key.ToString().CompareTo("equips") == 0)
					{
						JsonData temp = (JsonData)Item.Value;
						// equips is an array of objects. An entry without equipId is looked up as
						// template 0.
						for (int i = 0; i < temp.Count; i++) 
						{
							JsonData currEquip = temp[i];
							
							int equipId = 0;
							if(KPersist.ContainsKey(currEquip,"equipId"))
							{
								equipId = KPersist.AsInt(currEquip["equipId"]);
							}
							
							KEquipTemplate equip = KEquipTemplate.GetTemplate(equipId);
							
							KUIItemRect itemInGrid = NGUITools.AddChild(itemList.gameObject,pfItemIcon).GetComponent<KUIItemRect>();
							itemInGrid.UpdateWithEquipTemplate(equip);
							itemInGrid.enableLongPress = true;
						}
					}
					else if(Item.Key.ToString().CompareTo("heroes") == 0)
					{
						JsonData temp = (JsonData)Item.Value;
						for (int i = 0; i < temp.Count; i++) 
						{
							JsonData currHero = temp[i];
							
							// Defaults used when a key is missing: level 1, classLv 1, rank 0,
							// rankLv 0.
							int heroId = 0;
							int heroLevel = 1;
							int heroEvolveLevel = 1;
							int heroRank = 0;
							int heroRankLevel = 0;
							
							if(KPersist.ContainsKey(currHero,"heroId"))
							{
								heroId = KPersist.AsInt(currHero["heroId"]);
							}
							
							if(KPersist.ContainsKey(currHero,"level"))
							{
								heroLevel = KPersist.AsInt(currHero["level"]);
							}
							
							if(KPersist.ContainsKey(currHero,"classLv"))
							{
								heroEvolveLevel = KPersist.AsInt(currHero["classLv"]);
							}
							
							if(KPersist.ContainsKey(currHero,"rank"))
							{
								heroRank = KPersist.AsInt(currHero["rank"]);
							}
							
							if(KPersist.ContainsKey(currHero,"rankLv"))
							{
								heroRankLevel = KPersist.AsInt(currHero["rankLv"]);
							}
							
							// Each hero gets an empty child as its grid cell. The grid repositions
							// that cell, while the face inside keeps its own 0.75 scale and (-14,
							// 12) offset.
							GameObject temp1 = NGUITools.AddChild(itemList.gameObject).gameObject;
							
							KCharacter hero = KCharacter.SummonWithTemplateId(heroId,heroLevel,heroRank,heroRankLevel,heroEvolveLevel);
							KUIHeroFace temp2 = NGUITools.AddChild(temp1,pfHeroFace).GetComponent<KUIHeroFace>();
							temp2.Init(hero,true);
							temp2.transform.localScale = new Vector3(0.75f,0.75f,1f);
							
							temp2.transform.localPosition = new Vector3(-14f,12f,0f);
							
							KUIHeroFaceDescription faceDesrip = temp2.frame.gameObject.AddComponent<KUIHeroFaceDescription>();
							faceDesrip.showHero = hero;
							
							// Set once the player already owns a hero with this heroId. Later
							// heroes are no longer checked, and ConfirmButtonClickCallback then
							// shows ui_gacha_14 instead of ui_mail_18.
							if(!needShowToStore)
							{
								foreach (KeyValuePair<int, KCharacter> kvp in KPlayer.Instance().heroes) 
								{
									if(kvp.Value.heroId == hero.heroId)
									{
										needShowToStore = true;
									}
								}
							}
						}
					}
					else if(Item.Key.ToString().CompareTo("items") == 0)
					{
						JsonData temp = (JsonData)Item.Value;
						
						foreach (DictionaryEntry tempItem in (IOrderedDictionary)temp)
						{
							// items maps item id to count. Both are parsed with int.Parse, which
							// throws on non-numeric text.
							KItem tItem = KItem.BuildItem(int.Parse(tempItem.Key.ToString()),null,int.Parse(tempItem.Value.ToString()));
							
							KUIItemRect itemInGrid = NGUITools.AddChild(itemList.gameObject,pfItemIcon).GetComponent<KUIItemRect>();
							itemInGrid.UpdateWithItem(tItem);
							itemInGrid.enableLongPress = true;
							itemInGrid.SetShowCount(true);
						}
					}
				}
				
				// Bonus labels are placed first, because the grid's Y depends on how many rows
				// they take.
				attachY = AdjustBonusLabels(attachY);
				
				itemList.Reposition();
				
				// The grid is lowered by half a cell height. For example, with one bonus row
				// attachY becomes 46 - 40 - 20 = -14, and a cellHeight of 100 puts the grid at
				// -64.
				attachY = (attachY - itemList.cellHeight*0.5f);
				Vector3 listPos = itemList.transform.localPosition;
				itemList.transform.localPosition = new Vector3(listPos.x,attachY,listPos.z);
			}
		}
		else
		{	
			attachmentData = null;
			bonusTitleBG.gameObject.SetActive(false);
			itemList.gameObject.SetActive(false);
				
			scrollView.transform.localPosition = new Vector3(0f, 0f, 0f);
			scrollView.GetComponent<UIPanel>().SetRect(0f, 0f, 540f, 380f);
				
			scrollViewOut.transform.localPosition = new Vector3(0f, 0f, 0f);
			scrollViewOut.height = 380;
				
			Vector3 localPos = content.transform.localPosition;
			content.transform.localPosition = new Vector3(localPos.x, 186f, localPos.z);
		}
		
		// Must run after mailStatus and attachmentData are set above.
		UpdateButtonText();
	}
	
	/// <summary>
	/// Unread with attachment shows ui_mail_08, unread without attachment shows ui_mail_09, and any
	/// other status shows internal_11.
	/// </summary>
	public void UpdateButtonText()
	{
		if(mailStatus == 0)
		{
			if(attachmentData != null)
			{
				button1.GetComponentInChildren<UILabel>().text = KConfig.Txt("ui_mail_08");
			}
			else
			{
				button1.GetComponentInChildren<UILabel>().text = KConfig.Txt("ui_mail_09");	
			}
		}
		else
		{
			button1.GetComponentInChildren<UILabel>().text = KConfig.Txt("internal_11");
		}
	}
	

	
	public override void Open()
	{
		base.Open();
		// Both scroll panels sit one depth above the popup's own panel so they draw over it.
		scrollView.GetComponent<UIPanel>().depth = base.GetComponent<UIPanel>().depth + 1;
		scrollView2.GetComponent<UIPanel>().depth = base.GetComponent<UIPanel>().depth + 1;
	}

	/// <summary>
	/// mailStatus turns 1 as soon as the request is sent, without waiting for the callback, so a
	/// second click just closes.
	/// </summary>
	public void ConfirmButtonClick()
	{
		if(mailStatus == 0)
		{
			KMailTools.ReceiveAttachment(mailId,false,gameObject, "ConfirmButtonClickCallback");
			
			mailStatus = 1;
		}
		else
		{
			Close();
		}
	}
	
	public void ConfirmButtonClickCallback(object o)
	{
		// Refreshes the mail list first, then closes. mailStatus is already 1 here, so Close
		// reaches base.Close.
		KPageMails.pageMailsInstance.UpdateMailList();
		
		Close();
		
		// When the callback value is the string "5003", the popup closes without a float message.
		if(o.GetType() == typeof(string))
		{
			if((o as string).Equals(5003.ToString()))
			{
				return;
			}
		}
		
		// A float message appears only for mails that had an attachment. The ui_gacha_14 text is
		// formatted with an empty argument.
		if(attachmentData != null)
		{
			if(needShowToStore)
			{
				needShowToStore = false;
				KMainUI.CreateFloatMsg(string.Format(KConfig.Txt("ui_gacha_14"), string.Empty),0,0,0);
			}
			else
			{
				KMainUI.CreateFloatMsg(KConfig.Txt("ui_mail_18"),0,0,0);
			}
		}
	}
	
	/// <summary>
	/// An unread mail requests ReceiveAttachment with true, and a read one requests DeleteMail.
	/// Both report to DeleteButtonClickCallback, which refreshes the list and closes.
	/// </summary>
	public void DeleteButtonClick()
	{
		if(mailStatus == 0)
		{
			KMailTools.ReceiveAttachment(mailId,true,gameObject,"DeleteButtonClickCallback");
			
			mailStatus = 1;
		}
		else
		{
			KMailTools.DeleteMail(mailId,gameObject,"DeleteButtonClickCallback");
		}
	}

	public void DeleteButtonClickCallback(object o)
	{
		KPageMails.pageMailsInstance.UpdateMailList();
		
		Close();
	}
	
	public override void Close ()
	{
		// An unread mail without attachment is not closed directly. ReceiveAttachment is sent, and
		// its callback calls Close again, which then reaches base.Close because mailStatus is 1.
		if (mailStatus == 0 && attachmentData == null)
		{
			KMailTools.ReceiveAttachment(mailId,false,gameObject, "ConfirmButtonClickCallback");
			
			mailStatus = 1;
		}
		else
		{
			base.Close();
		}
	}
	
	
	/// <summary>
	/// Indexes 1 to 6 map to the six slots; any other index returns null.
	/// </summary>
	public UILabel GetBonusLabel(int index)
	{
		switch(index)
		{
		case 1: return bonusLabel1;
		case 2: return bonusLabel2;
		case 3: return bonusLabel3;
		case 4: return bonusLabel4;
		case 5: return bonusLabel5;
		case 6: return bonusLabel6;
		default: return null;
		}
	}
	
	/// <summary>
	/// "Unused" means inactive. The first inactive slot from 1 to 6 is activated as it is returned,
	/// so the active slots always form a leading run.
	/// </summary>
	public UILabel GetOneUnUseLabel()
	{
		for( int i = 1; i <= 6; i++)
		{
			UILabel uLabel = GetBonusLabel(i);
			if(uLabel != null && !uLabel.gameObject.activeSelf)
			{
				uLabel.gameObject.SetActive(true);
				return uLabel;
			}
		}
		
		return null;
	}
	
	/// <summary>
	/// The label needs children named "Sprite" and "Label". The value text is set for every type,
	/// and only the icon differs; an unknown type hides both children.
	/// </summary>
	public void UpdateBonusLabelWithType(UILabel tLabel, int type, string content)
	{
		if(tLabel == null) return;
		
		tLabel.text = content;
		
		UISprite bonusSp = tLabel.transform.FindChild("Sprite").GetComponent<UISprite>();
		UILabel affixLabel = tLabel.transform.FindChild("Label").GetComponent<UILabel>();
		
		switch(type)
		{
		case 1://金币
			bonusSp.spriteName = "UI_Gold coin";
			Vector3 tPos = bonusSp.transform.localPosition;
			// Moves the coin icon right by a quarter of its width; for example, a 40-wide sprite
			// moves 10.
			float dstPos = (bonusSp.localSize.x*0.25f);
			bonusSp.transform.localPosition = new Vector3(tPos.x + dstPos,tPos.y,tPos.z);
			bonusSp.gameObject.SetActive(true);
			affixLabel.gameObject.SetActive(false);
			break;
		case 2://晶石
			bonusSp.spriteName = "UI_Horcrux";
			bonusSp.gameObject.SetActive(true);
			affixLabel.gameObject.SetActive(false);
			break;			
		case 3://经验
			bonusSp.spriteName = "UI_Font_EXP";
			bonusSp.transform.localScale = new Vector3(1f,1f,1f);
			bonusSp.gameObject.SetActive(true);
			bonusSp.SetDimensions(46,26);
			affixLabel.gameObject.SetActive(false);
			break;
		case 4://行动力
			bonusSp.spriteName = "UI_Action force";
			bonusSp.transform.localScale = new Vector3(1f,1f,1f);
			bonusSp.gameObject.SetActive(true);
			bonusSp.SetDimensions(30,44);
			affixLabel.gameObject.SetActive(false);
			break;
		case 5://pvp勋章
			bonusSp.spriteName = "UI_Gold_3 coin";
			bonusSp.transform.localScale = new Vector3(0.5f,0.5f,0f);
			bonusSp.gameObject.SetActive(true);
			affixLabel.gameObject.SetActive(false);
			break;	
		case 6://飞艇勋章
			bonusSp.spriteName = "UI_Gold_2 coin";
			bonusSp.transform.localScale = new Vector3(0.5f,0.5f,0f);
			bonusSp.gameObject.SetActive(true);
			affixLabel.gameObject.SetActive(false);
			break;
		default:
			bonusSp.gameObject.SetActive(false);
			affixLabel.gameObject.SetActive(false);
			break;
				
		}
	}
	
	/// <summary>
	/// Finds the highest active slot by counting down from 6. Because slots are activated in order,
	/// that number equals the count of active labels. Rows are 40 apart: 1 label centred; 2 at ±75;
	/// 3 at -150/0/150; 4 as two rows of two; 5 as two on top and three below; 6 as two rows of
	/// three.
	/// </summary>
	public float AdjustBonusLabels(float startY)
	{
		int bonCt = 6;
		
		while(bonCt > 0)
		{
			UILabel curLabel = GetBonusLabel(bonCt);
			
			if((bool)curLabel && curLabel.gameObject.activeSelf)
			{
				break;
			}
			else
			{
				bonCt --;
			}
		}
		
		// With no active label, the start Y is returned unchanged, so the grid sits right under
		// the bonus title.
		if(bonCt == 0) return startY;
		
		for ( int i= 1; i <= bonCt; i++) 
		{
			UILabel b = GetBonusLabel(i);
			Vector3 startP = new Vector3(0f,startY,0f);

		
			if(i == 1)
			{
				if(bonCt == 1)
				{
					startP = new Vector3(0f,startY,0f);
				}
				else if(bonCt == 2 || bonCt == 4 || bonCt == 5)
				{
					startP = new Vector3(-75f,startY,0f);
				}
				else if(bonCt == 3 || bonCt == 6)
				{
					startP = new Vector3(-150f,startY,0f);
				}
			}
			else if(i == 2)
			{
				if(bonCt == 2 || bonCt == 4 || bonCt == 5)
				{
					startP = new Vector3(75f,startY,0f);
				}
				else if(bonCt == 3 || bonCt == 6)
				{
					startP = new Vector3(0f,startY,0f);
				}
			}
			else if(i == 3)
			{
				if(bonCt == 3 || bonCt == 6)
				{
					startP = new Vector3(150f,startY,0f);
				}
				else if(bonCt == 4)
				{
					startP = new Vector3(-75f,startY - 40f,0f);
				}
				else if(bonCt == 5)
				{
					startP = new Vector3(-150f,startY - 40f,0f);
				}
			}
			else if(i == 4)
			{
				if(bonCt == 4)
				{
					startP = new Vector3(75f,startY - 40f,0f);
				}
				else if(bonCt == 5)
				{
					startP = new Vector3(0f,startY - 40f,0f);
				}
				else if(bonCt == 6)
				{
					startP = new Vector3(-150f,startY - 40f,0f);
				}
			}
			else if(i == 5)
			{
				if(bonCt == 5)
				{
					startP = new Vector3(150f,startY - 40f,0f);
				}
				else if(bonCt == 6)
				{
					startP = new Vector3(0f,startY - 40f,0f);
				}
			}
			else if(i == 6)
			{
				startP = new Vector3(150f,startY - 40f,0f);
			}
			
			AdjustLabelPosition(b,startP);
		}
		
		// Integer division gives the rows: 1 for 1–3 labels, 2 for 4–6. For example, 5 labels from
		// 46 return 46 - 80 - 20 = -54.
		return (startY - 40f*((bonCt -1)/3+1) - 20f);
	}
	
	public void AdjustLabelPosition(UILabel tLabel,Vector3 v3)//位置固定 v3供参考
	{
		// Moves the label left by half its width minus 25. For example, a 120-wide label at x -75
		// ends at -75 - 35 = -110.
		float dstLength = tLabel.localSize.x*0.5f;
		
		dstLength = dstLength - 25;
		
		tLabel.transform.localPosition = new Vector3(v3.x - dstLength,v3.y,v3.z);
	}


}

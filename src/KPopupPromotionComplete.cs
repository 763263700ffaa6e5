/*
 * Shows a hero before and after a promotion, reading a Hashtable whose keys start with o for the
 * origin and t for the target. Two hero faces are made from pfHeroface on first use. Each stat
 * (str, int, dex, con) then gets both values and a signed difference, with the target value
 * colored by its sign. Every key read here must hold text that int.Parse accepts, and a missing
 * key makes ToString fail on null.
 */
using System.Collections;
using UnityEngine;


public class KPopupPromotionComplete : KUIPopup{

	public GameObject pfHeroface;

	public UILabel title;
	public UILabel confirm;

	public KUIHeroFace originFace;
	public KUIHeroFace targetFace;

	public UILabel strTitle;
	public UILabel strOrigin;
	public UILabel strTarget;
	public UILabel strOffset;

	public UILabel intTitle;
	public UILabel intOrigin;
	public UILabel intTarget;
	public UILabel intOffset;

	public UILabel dexTitle;
	public UILabel dexOrigin;
	public UILabel dexTarget;
	public UILabel dexOffset;

	public UILabel conTitle;
	public UILabel conOrigin;
	public UILabel conTarget;
	public UILabel conOffset;

	public void OpenWithShowData (Hashtable sData)
	{
		UpdateInfosWithShowData(sData);
		base.Open();
	}
	
	public void UpdateInfosWithShowData(Hashtable sData)
	{
		
		title.text = KConfig.Txt ("ui_hero_36");
		confirm.text = KConfig.Txt ("23_confirm");
		strTitle.text = KConfig.Txt ("");
		intTitle.text = KConfig.Txt ("10_int");
		dexTitle.text = KConfig.Txt ("9_dex");
		conTitle.text = KConfig.Txt ("8_con");
		
		if (originFace == null) {
			
			// The faces sit side by side at x -137 and 95, and later calls reuse them.
			originFace = NGUITools.AddChild (gameObject, pfHeroface).GetComponent<KUIHeroFace> ();
			originFace.transform.localPosition = new Vector3 (- 137f, 122f , 0f);
			originFace.transform.localScale = new Vector3 (1f, 1f, 1f);
		}
		
		if (targetFace == null) {
			
			targetFace = NGUITools.AddChild (gameObject, pfHeroface).GetComponent<KUIHeroFace> ();
			targetFace.transform.localPosition = new Vector3 (95f, 122f, 0);
			targetFace.transform.localScale = new Vector3 (1f, 1f, 1f);
		}
		
		// set origin face
		int oLevel = int.Parse(sData["oclassLv"].ToString());
		int oStep = int.Parse(sData["oclassLvPlus"].ToString());
		
		// Both faces read classLv and classLvPlus, so these keys hold the origin values for the
		// origin face and are then overwritten with the target values for the target face; the
		// caller's table is left holding the target values.
		sData["classLv"] = oLevel;
		sData["classLvPlus"] = oStep;
		
		originFace.SetShowData(sData, false);
		
		// set target face
		int tLevel = int.Parse(sData["tclassLv"].ToString());
		int tStep = int.Parse(sData["tclassLvPlus"].ToString());
		
		sData["classLv"] = tLevel;
		sData["classLvPlus"] = tStep;
		
		targetFace.SetShowData(sData, false);
		
		// update value
		
		int oStr = int.Parse(sData["ostr"].ToString());
		int oInt = int.Parse(sData["oint"].ToString());
		int oDex = int.Parse(sData["odex"].ToString());
		int oCon = int.Parse(sData["ocon"].ToString());
		
		int tStr = int.Parse(sData["tstr"].ToString());
		int tInt = int.Parse (sData["tint"].ToString());
		int tDex = int.Parse (sData["tdex"].ToString());
		int tCon = int.Parse (sData["tcon"].ToString());
		
		// Each offset is target minus origin: str going from 10 to 14 shows "(+4)" with the target
		// in green, 14 to 10 shows "(-4)" in red, and no change shows nothing, in white.
		int offsetStr = tStr - oStr;
		int offsetInt = tInt - oInt;
		int offsetDex = tDex - oDex;
		int offsetCon = tCon - oCon;
		
		this.strOrigin.text = oStr.ToString();
		this.intOrigin.text = oInt.ToString();
		this.dexOrigin.text = oDex.ToString();
		this.conOrigin.text = oCon.ToString();
		
		this.strTarget.text = tStr.ToString();
		this.intTarget.text = tInt.ToString();
		this.dexTarget.text = tDex.ToString();
		this.conTarget.text = tCon.ToString();
		
		if(offsetStr == 0)
		{
			this.strOffset.text = string.Empty;
			this.strTarget.color = Color.white;
		}
		else if(offsetStr > 0)
		{
			this.strOffset.text = "(+" + offsetStr.ToString() + ")";
			this.strTarget.color = Color.green;
		}
		else
		{
			// The minus is written by hand in front of the negated offset, so a change of -4 reads
			// "(-4)" and not "(--4)".
			this.strOffset.text = "(-" + (-offsetStr).ToString() + ")";
			this.strTarget.color = Color.red;
		}
		
		if(offsetInt == 0)
		{
			this.intOffset.text = string.Empty;
			this.intTarget.color = Color.white;
		}
		else if(offsetInt > 0)
		{
			this.intOffset.text = "(+" + offsetInt.ToString() + ")";
			this.intTarget.color = Color.green;
		}
		else
		{
			this.intOffset.text = "(-" + (-offsetInt).ToString() + ")";
			this.intTarget.color = Color.red;
		}
		
		if(offsetDex == 0)
		{
			this.dexOffset.text = string.Empty;
			this.dexTarget.color = Color.white;
		}
		else if(offsetDex > 0)
		{
			this.dexOffset.text = "(+" + offsetDex.ToString() + ")";
			this.dexTarget.color = Color.green;
		}
		else
		{
			this.dexOffset.text = "(-" + (-offsetDex).ToString() + ")";
			this.dexTarget.color = Color.red;
		}
		
		if(offsetCon == 0)
		{
			this.conOffset.text = string.Empty;
			this.conTarget.color = Color.white;
		}
		else if(offsetCon > 0)
		{
			this.conOffset.text = "(+" + offsetCon.ToString() + ")";
			this.conTarget.color = Color.green;
		}
		else
		{
			this.conOffset.text = "(-" + (-offsetCon).ToString() + ")";
			this.conTarget.color = Color.red;
		}
	}
}

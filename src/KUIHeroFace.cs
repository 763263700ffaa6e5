/*
 * Fills an NGUI hero portrait with level, face sprite, class stars, rarity badges, rank crystals
 * or a rank bar, and optional HP/fury bars. A live character (Init) or a Hashtable (SetShowData)
 * both go through SetFrame, which rebuilds cloned decorations under tempRoot; Init from a template
 * shows only a bare head. Update runs two timed effects: a cooldown countdown started by
 * SetUsed(true), and a linear HP/fury bar slide started by UpdateSlide. SetUnabelForUse and
 * SetUsed share the same used overlay.
 */
using UnityEngine;
using System.Collections;

public class KUIHeroFace : MonoBehaviour {
	public int id;
	public UILabel lv;
	public UISprite face;
	public UISprite frame;
	public UIWidget rankFrame;
	public UISprite rarity;
	public UISprite star;
	public UISprite crystal;
	public UISprite hole;
	public UISprite selected;
	public UISprite used;
	public UILabel usedLabel;
	public Transform tempRoot;
	/// <summary>
	/// Seconds until the next countdown refresh; starting at 0, the first Update after
	/// SetUsed(true) refreshes the text at once.
	/// </summary>
	private float cd;
	private int lastUseTime;
	private bool needUpdateTime = false;
	public UILabel nameLabel;
	public GameObject statusContainer;
	public UISlider hpBar;
	public UISlider furyBar;
	public UISprite newFlag;
	public UILabel lbClassLvPlus;
	public UISlider rankLvBar;

	private bool updateSlide = false;
	private float fromHp= 0f;
	private float toHp =0f;
	private float fromFury= 0f;
	private float toFury =0f;
	private float duration =0f;
	private float delay = 0f;
	private float elapse = 0f;

	public void Init (KCharacter hero, bool withCollider = true) {
		SetSelected(false);
		id = hero.heroId;
		lv.text = hero._heroLvl.ToString ();
		face.spriteName = "UIicon_" + hero.heroId.ToString ();
		lbClassLvPlus.text = hero._classLvPlus>0?"+" + hero._classLvPlus.ToString():string.Empty;
		if(!withCollider){
			Object.Destroy(((Component)this.frame).gameObject.GetComponent<BoxCollider>());
		}
		// A character without a template falls back to rarity 3, the single-badge look.
		int r = 3;
		if(hero.heroTemplate != null){
			r = hero.heroTemplate.rarity;
		}
		SetFrame (r, hero._classLv, hero._heroRank, hero._rankLv);
	}

	private void SetFrame(int rarity, int classLv, int rank, int rankLv){
		frame.color = KUtil.ColorForFrame (rank);
		// Clears clones from an earlier call; Unity's Destroy is deferred to the end of the frame,
		// so childCount stays stable while looping.
		for(int i=0; i<tempRoot.childCount; i++){
			Destroy(tempRoot.GetChild(i).gameObject);
		}
		Transform child;
		// The first star is the template sprite itself and each further star is a clone shifted
		// right by star.width, so classLv 3 gives stars at 0, width and 2*width.
		for(int i=0;i<classLv;i++){
			if(i==0){
				child = star.transform;
			}else{
			child = NGUITools.AddChild(tempRoot.gameObject, star.gameObject).transform;
			child.localPosition = star.transform.localPosition + new Vector3 (i*star.width,0,0);
			}
		}
		// Rarities 3, 4 and 5 show one, two and three badges using the rarity sprite and its first
		// two children; any other value leaves the badges as they were.
		if(rarity==3){
			this.rarity.spriteName = "UI_S_1";
			this.rarity.transform.GetChild(0).gameObject.SetActive(false);
			this.rarity.transform.GetChild(1).gameObject.SetActive(false);
		}else if(rarity==4){
			this.rarity.spriteName = "UI_S_2";
			child = this.rarity.transform.GetChild(0);
			child.gameObject.SetActive(true);
			child.GetComponent<UISprite>().spriteName = "UI_S_2";
			this.rarity.transform.GetChild(1).gameObject.SetActive(false);
		}else if(rarity==5){
			this.rarity.spriteName = "UI_S_3";
			child = this.rarity.transform.GetChild(0);
			child.gameObject.SetActive(true);
			child.GetComponent<UISprite>().spriteName = "UI_S_3";
			child = this.rarity.transform.GetChild(1);
			child.gameObject.SetActive(true);
			child.GetComponent<UISprite>().spriteName = "UI_S_3";
		}

		// Below rank 5, a column of maxRankLvOfRanks[rank] slots is built: the first rankLv are
		// crystal clones, the rest holes, each stepping down crystal.height-2. For example, max 4
		// with rankLv 2 gives two crystals then two holes. The templates are activated first so
		// the clones come out active.
		if(rank<5){
			rankLvBar.gameObject.SetActive(false);
			hole.gameObject.SetActive(true);
			crystal.gameObject.SetActive(true);
			crystal.color = KUtil.ColorForFrame(rank);
			for(int i=0; i<KConfig.maxRankLvOfRanks[rank]; i++){
				if(i<rankLv){
					child = NGUITools.AddChild(tempRoot.gameObject, crystal.gameObject).transform;
				}else{
					child = NGUITools.AddChild(tempRoot.gameObject, hole.gameObject).transform;
				}
				child.localPosition = crystal.transform.localPosition + new Vector3 (0,-1f*i*(crystal.height-2f),0);
			}
		}else{
			rankLvBar.gameObject.SetActive(true);
			// Multiplying by 1f forces float division; rankLv 3 of a maximum of 6 gives 0.5.
			rankLvBar.value = 1f*rankLv/KConfig.maxRankLvOfRanks[rank];
			rankLvBar.backgroundWidget.GetComponent<UISprite>().color = KUtil.ColorForFrame(rank);
			rankLvBar.foregroundWidget.GetComponent<UISprite>().color = KUtil.ColorForFrame(rank);
		}
		// Hides the template hole and crystal so only the clones remain visible.
		hole.gameObject.SetActive (false);
		crystal.gameObject.SetActive (false);
	}

	/// <summary>
	/// Uses a different sprite prefix, hides level, rank frame and star, always removes the
	/// collider, and skips SetFrame.
	/// </summary>
	public void Init (KHeroTemplate ht){
		SetSelected(false);
		id = ht.id;
		this.face.spriteName = "UIhead_c"+ht.id.ToString();
		this.lv.gameObject.SetActive(false);
		this.rankFrame.gameObject.SetActive(false);
		this.lv.gameObject.SetActive(false);
		this.star.gameObject.SetActive(false);
		lbClassLvPlus.text = string.Empty;
		Object.Destroy(((Component)this.frame).gameObject.GetComponent<BoxCollider>());
	}

	public void SetShowData(Hashtable data, bool withCollider = true){
		SetSelected (false);
		if(!withCollider){
			Object.Destroy(((Component)this.frame).gameObject.GetComponent<BoxCollider>());
		}
		if(data.ContainsKey("level")){
			lv.text = data["level"].ToString ();
			lv.gameObject.SetActive (true);
		}else{
			lv.gameObject.SetActive (false);
		}
		int templateId = 0;
		if(data.ContainsKey("templateId")){
			// A non-numeric id leaves templateId at 0; if that id has no template, the method
			// returns before the frame decorations are touched. Missing keys default to rank 0,
			// rankLv 0, classLv 1 and classLvPlus 0, while int.Parse below throws on non-numeric
			// values.
			int.TryParse(data["templateId"].ToString(), out templateId);
			face.spriteName = "UIicon_" + data["templateId"].ToString ();
		}
		if(!KConfig.heroTemplates.ContainsKey(templateId)){
			return;
		}
		int rank = 0;
		if(data.ContainsKey("rank")){
			rank = int.Parse(data["rank"].ToString());
		}
		int rankLv = 0;
		if(data.ContainsKey("rankLv")){
			rankLv = int.Parse(data["rankLv"].ToString());
		}
		int classLv = 1;
		if(data.ContainsKey("classLv")){
			classLv = int.Parse(data["classLv"].ToString());
		}
		int classLvPlus = 0;
		if(data.ContainsKey("classLvPlus")){
			classLvPlus = int.Parse(data["classLvPlus"].ToString());
		}
		lbClassLvPlus.text = classLvPlus>0?("+"+classLvPlus.ToString()):string.Empty;
		SetFrame(KConfig.heroTemplates[templateId].rarity, classLv, rank, rankLv);
	}

	public void SetSelected(bool sel){
		if(sel){
			selected.gameObject.SetActive(true);
		}else{
			selected.gameObject.SetActive(false);
		}
	}

	public void SetStatus(bool show, float hpPer = 0, float furyPer = 0){
		if(show){
			statusContainer.SetActive(true);
			hpBar.value = hpPer;
			furyBar.value = furyPer;
		}else{
			statusContainer.SetActive(false);
		}
	}

	public void SetName(string name){
		if(name!=null){
			nameLabel.gameObject.SetActive(true);
			nameLabel.text = name;
		}else{
			nameLabel.gameObject.SetActive(false);
		}
	}

	public void SetUnabelForUse(bool isAble, string showText = null){
		if(isAble){
			used.gameObject.SetActive(false);
		}else{
			used.gameObject.SetActive(true);
			usedLabel.text = showText;
		}
	}

	/// <summary>
	/// lTime is kept for Update, which passes it to KPageFormation.GetNeedWaitForUse.
	/// </summary>
	public void SetUsed(bool ud, int lTime = 0){
		if(ud){
			used.gameObject.SetActive(true);
			lastUseTime = lTime;
			needUpdateTime = true;
		}else{
			used.gameObject.SetActive(false);
			lastUseTime = lTime;
			needUpdateTime = false;
		}
	}

	void Update(){
		if(needUpdateTime){
			cd -= Time.deltaTime;
			if(cd<=0){
				// A wait of 0 clears the overlay through SetUsed(false), which ends the countdown.
				// Otherwise the text is rebuilt every half second without zero padding, so 3725
				// seconds shows 1:2:5.
				int needWait = KPageFormation.GetNeedWaitForUse(lastUseTime);
				if(needWait==0){
					SetUsed(false);
				}else{
					int h = needWait/(60*60);
					int m = needWait%(60*60)/60;
					int s = needWait%60;
					string tss = h.ToString()+":"+ m.ToString()+":"+ s.ToString();
					usedLabel.text = tss+KConfig.Txt("ui_hero_33");
					cd = 0.5f;
				}
			}
		}
		// The bars hold still for delay seconds, then interpolate linearly over duration, and snap
		// to their targets once both have passed. A final HP of 0 marks the icon unusable with no
		// text and empties fury.
		if(updateSlide){
			elapse += Time.deltaTime;
			if(elapse>duration+delay){
				updateSlide = false;
				hpBar.value = toHp;
				furyBar.value = toFury;
				if(hpBar.value == 0f){
					this.SetUnabelForUse(false);
					furyBar.value = 0f;
				}
			}else if(elapse>delay) {
				hpBar.value = fromHp + (toHp-fromHp)*(elapse-delay)/duration;
				furyBar.value = fromFury + (toFury-fromFury)*(elapse-delay)/duration;
			}
		}
	}

	/// <summary>
	/// Moves every direct child by minus the frame's offset so the frame lands at the origin; each
	/// call shifts again.
	/// </summary>
	public void AdjustInternalPosition () {
		Vector3 frameV3 = this.frame.transform.localPosition;
		for(int i=0;i<this.transform.childCount;i++){
			this.transform.GetChild(i).localPosition -= frameV3;
		}
	}

	public void UpdateIconFrameColor(Color fc){
		this.frame.color = fc;
	}

	public void UpdateNewFlag(bool show){
		this.newFlag.gameObject.SetActive(show);
	}

	public void UpdateSlide(float duration, float delay, float toHp, float toFury){
		this.duration = duration;

		// Start values are read from the bars' current values, so calling again mid-slide
		// continues from where the bars are now.
		this.fromHp = this.hpBar.value;
		this.toHp = toHp;

		this.fromFury = this.furyBar.value;
		this.toFury = toFury;

		this.delay = delay;
		this.elapse = 0;

		this.updateSlide = true;
	}

}

/*
 * Shows a summoned hero's name, class, rarity stars, description, new flag, to-store label and a
 * rarity-based effect, then loads the hero's model into the 3D scene. Init disables the confirm
 * button, starts an asynchronous character load and fills the UI through UpdatePage. The load's
 * callback, DisplayHero, places the model and re-enables confirm. UI references are found by child
 * name in InitGameobjectVariable, and GetConfirmButton and GetNameLabel call it lazily so they
 * work before UpdatePage. OpenHero leaves the page according to openType, and Close restores the
 * background, destroys the model and notifies the map page if it is on top.
 */
using UnityEngine;
using System.Collections.Generic;

public class KPageSummonResult : KUIPage {

	/// <summary>
	/// World position for the model; DisplayHero places it here and turns it to face negative z.
	/// </summary>
	public Vector3 heroPos = new Vector3(-3f,-1.2f,-11.7f);	// to modify to fix UI problem
	
	// only for show hero
	public KCharacter hero;
	public int openType;
	
	public bool isNew;
	/// <summary>
	/// A value of -1 means UpdatePage derives the count from rarity; zero or less hides the label.
	/// </summary>
	public int showToStore;
	
	public GameObject pfShowHeroEffectS;
	public GameObject pfShowHeroEffectSS;
	public GameObject pfShowHeroEffectSSS;
	
	private UIButton btnConfirm;
	private UILabel lbName;
	private UILabel lbClass;
	private UISprite classIcon;
	
	private KCharacterController cc;
	
	// star
	private UISprite s1;
	private UISprite s2;
	private UISprite s3;
	private UILabel toStoreLabel;
	
	private UISprite newFlagSp;
	
	private GameObject efShowHero;
	
	// des
	private UILabel desTitleLable;
	private UILabel desLable;
	
	private static Dictionary<string, int> cardNameFixDicForGraphIssue;

	public override void Init()
	{
		base.Init();

		// Confirm stays disabled until DisplayHero runs and re-enables it.
		GetConfirmButton().isEnabled = false;
		GetNameLabel().text = string.Empty;

		// DisplayHero is invoked by name through the EventDelegate once the character prefab has
		// loaded.
		KAssetLoader.LoadCharacter(hero.type, new EventDelegate(this, "DisplayHero"), 0.05f);

		UpdatePage();
	}
	
	void UpdatePage() {
		// Runs on every update, so every child reference is refreshed before it is used.
		InitGameobjectVariable();
		
		GetNameLabel().text = hero.Name();
		
		lbClass.text = hero.heroTemplate.GetClassName();
		classIcon.spriteName = KMainUI.ClassIconName(hero.type);

		// Rarity 3 keeps only s1. Rarity 4 hides s3 and sets s1 to UI_S_2. Rarity 5 keeps all
		// three and sets s1 and s2 to UI_S_3. Any other rarity leaves the stars as they are in the
		// prefab.
		if (hero.heroTemplate.rarity == 3) {
			s2.gameObject.SetActive(false);
			s3.gameObject.SetActive(false);
		}
		else if (hero.heroTemplate.rarity == 4) {
			s1.spriteName = "UI_S_2";
			s3.gameObject.SetActive(false);
		}
		else if (hero.heroTemplate.rarity == 5) {
			s1.spriteName = "UI_S_3";
			s2.spriteName = "UI_S_3";
		}
		
		desTitleLable.text = KConfig.Txt("ui_hero_37");
		desLable.text = KConfig.Txt("hd_" + hero.type.ToString());
		
		newFlagSp.gameObject.SetActive(isNew);
		
		// For example, rarity 4 with showToStore at -1 gives 12, which is formatted into the
		// label. A rarity outside 3–5 keeps -1, which hides the label.
		if (showToStore == -1) {
			if (hero.heroTemplate.rarity == 3) {
				showToStore = 10;
			} else if (hero.heroTemplate.rarity == 4) {
				showToStore = 12;
			} else if (hero.heroTemplate.rarity == 5) {
				showToStore = 15;
			}
		}
		
		toStoreLabel.gameObject.SetActive(showToStore > 0);
		if (showToStore > 0) {
			toStoreLabel.text = string.Format(KConfig.Txt("ui_gacha_14"), showToStore.ToString());
		}
		// During the tutorial the label is always shown, and its tutorial text overrides the
		// count.
		if (KTutorialController.IsInTutorial()) {
			toStoreLabel.gameObject.SetActive(true);
			toStoreLabel.text = string.Format(KConfig.Txt("ui_gacha_22"));
		}
		
		ShowEffectWithHeroRarity(hero.heroTemplate.rarity);
	}
	
	void ShowEffectWithHeroRarity(int r) {
		// The effect is created only once and then reused, so later calls only reactivate it, and
		// a different rarity does not swap the prefab.
		if (efShowHero == null) {
			if (r == 4) {
				efShowHero = NGUITools.AddChild(this.gameObject, pfShowHeroEffectSS).gameObject;
			} else if (r == 5) {
				efShowHero = NGUITools.AddChild(this.gameObject, pfShowHeroEffectSSS).gameObject;
			} else {
				efShowHero = NGUITools.AddChild(this.gameObject, pfShowHeroEffectS).gameObject;
			}
			efShowHero.SetActive(false);
			
			// to fixed the effect position wrong problem
			Vector3 uiRootPosition = KMainUI.UIRoot().transform.localPosition;
			Vector3 uiRootScale = KMainUI.UIRoot().transform.localScale;
			
			Vector3 uiBgPosition =  KMainUI.Instance().uiBg.transform.parent.localPosition;
			Vector3 uiBgScale = KMainUI.Instance().uiBg.transform.parent.localScale;
			
			Vector3 calcPosition = new Vector3(uiBgPosition.x/uiBgScale.x - uiRootPosition.x/uiRootScale.x, 
											   uiBgPosition.y/uiBgScale.y - uiRootPosition.y/uiRootScale.y,
											   uiBgPosition.z/uiBgScale.z - uiRootPosition.z/uiRootScale.z);
			
			efShowHero.transform.localPosition = calcPosition;
		}
		
		efShowHero.SetActive(true);
	}
	
	void DisplayHero(GameObject prefab)
	{	
		// With a null prefab no model is shown, but confirm is still re-enabled.
		if(prefab != null)
		{
			cc = (GameObject.Instantiate(prefab) as GameObject).AddMissingComponent<KCharacterController>();
			cc.transform.position = heroPos;
			cc.transform.LookAt(cc.transform.position + new Vector3(0, 0, -1));
			// The win clip plays only if the model has one.
			if(cc.transform.animation["win"] != null)
				cc.transform.animation.Play("win");
			
			cc.character = hero;
		}
		GetConfirmButton().isEnabled = true;
	}
	
	public override void Open ()
	{
		KMainUI.Instance().ShowBg(2);
		KMainUI.Instance().heroCamera.SetActive(true);
		base.Open ();

	}
	
	public override void Close ()
	{
		base.Close ();
		
		KMainUI.Instance().ShowBg(1);

		// Without this step, the instantiated model would stay in the scene after the page closes.
		if(cc!=null)
		{
			GameObject.Destroy(cc.gameObject);
			cc = null;
		}
		
		// Once this page is closed, a map page left on top of the navigator gets its post-quest
		// processing call.
		if (KUIPage.navigator.Peek() is KPageMap) {
			(KUIPage.navigator.Peek() as KPageMap).OnReturnToMapAfterClearQuestPostProcess();
		}
	}
	
	public void OpenHero() {
		// To 1) hero list or formation page 2) Character page, 3) back to map or event list page for get hero from quest
		if (openType == 0) {
			Close();
			KMainUI.OpenHero(hero.heroId);
		} else if (openType == 1) {
			KUIPage.Back();
			KPopupGachaResult.nowShowResultPopup.BackFromShowHero();
		} else if (openType == 2) {
			KUIPage.Back();
			KMainUI.Instance().pgMap.ShowGotHeroFromQuest();
		} else {
			KUIPage.Back();
		}
	}
	
	/// <summary>
	/// Both getters fill the references lazily, so Init can use them before UpdatePage runs.
	/// </summary>
	public UIButton GetConfirmButton()
	{
		if(btnConfirm == null)
		{
			InitGameobjectVariable();
		}
		return btnConfirm;
	}
	
	public UILabel GetNameLabel()
	{
		if(lbName == null)
		{
			InitGameobjectVariable();
		}
		return lbName;
	}
	
	public void InitGameobjectVariable()
	{
		// Only direct children are searched, and names must match exactly; an absent name leaves
		// its field null. ClassIcon also supplies lbClass, taken from a UILabel found on it or its
		// children.
		for(int i = 0; i < transform.childCount; ++i)
		{
			Transform t = transform.GetChild(i);
			switch(t.name)
			{
			case "Hero Name":
				lbName = t.GetComponent<UILabel>();
				break;
			case "Button Confirm":
				btnConfirm = t.GetComponent<UIButton>();
				break;
			case "ClassIcon":
				classIcon = t.GetComponent<UISprite>();
				lbClass = t.GetComponentInChildren<UILabel>();
				break;
			case "SpriteS1":
				s1 = t.GetComponent<UISprite>();
				break;
			case "SpriteS2":
				s2 = t.GetComponent<UISprite>();
				break;
			case "SpriteS3":
				s3 = t.GetComponent<UISprite>();
				break;
			case "ToStoreLabel":
				toStoreLabel = t.GetComponent<UILabel>();
				break;
			case "NewFlag":
				newFlagSp = t.GetComponent<UISprite>();
				break;
			case "DesTitle":
				desTitleLable = t.GetComponent<UILabel>();
				break;
			case "DesLabel":
				desLable = t.GetComponent<UILabel>();
				break;
			}	
		}
	}
}

/*
 * A settings page. Init copies the sound, effect and status-bar values from KLocalConfig into the
 * toggles and shows the gift code, review and soul detail buttons according to KConfig. Each
 * change handler writes straight to KLocalConfig and sets dirty, and Close saves once if anything
 * changed. The other buttons hand off to KMainUI or open popups. The soul button runs a coroutine
 * that asks the server for soul amounts and shows them in a message.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using LitJson;

public class KPageConfig : KUIPage{
	public UIToggle togSE;
	public UIToggle togBGM;
	public UIToggle togBGEffect;
	public UIToggle togSkillEffect;
	public UIToggle[] togBloodPosition;

	public GameObject pfBind;
	public UIButton bindBtn;

	public GameObject btnGiftCode;
	public GameObject pfPopGiftCode;
	public GameObject btnReview;

	public GameObject btnSoulDetail;

	/// <summary>
	/// Set by every setting change handler and read only in Close to decide whether to save.
	/// </summary>
	private bool dirty;

	public override void Init(){
		base.Init();
		togSE.value = KLocalConfig.Instance().seOn;
		togBGM.value = KLocalConfig.Instance().bgmOn;
		togBGEffect.value = KLocalConfig.Instance().bgEffectOn;
		togSkillEffect.value = KLocalConfig.Instance().skillEffectOn;
		changeBloodPositionText(KLocalConfig.Instance().statusBarPosition);
		if(KConfig.enableGiftCode) {
			btnGiftCode.SetActive(true);
		} else {
			btnGiftCode.SetActive(false);
		}
		if(KConfig.enableReview) {
			btnReview.SetActive(true);
		} else {
			btnReview.SetActive(false);
		}
		if(KConfig.language == Language.jp){
			btnSoulDetail.SetActive(true);
		} else {
			btnSoulDetail.SetActive(false);
		}
	}
	
	public void OnTogSeChange(){
		dirty = true;
		KLocalConfig.Instance().seOn = togSE.value;
	}
	
	public void OnTogBgmChange(){
		dirty = true;
		KLocalConfig.Instance().bgmOn = togBGM.value;
		// Background music is switched at once, while the other toggles only store their value.
		KMainUI.Instance().changeMainSound(KLocalConfig.Instance().bgmOn);
	}

	public void OnTogBgEffectChange(){
		dirty = true;
		KLocalConfig.Instance().bgEffectOn = togBGEffect.value;
	}

	public void OnTogSkillEffectChange(){
		dirty = true;
		KLocalConfig.Instance().skillEffectOn = togSkillEffect.value;
	}
	
	public override void Close(){
		base.Close();
		// Values are already live in KLocalConfig, and this only persists them. Closing with no
		// change skips the save.
		if( dirty ){ KLocalConfig.Instance().Save(); }
	}
	
	public void goToHelp(){
		KMainUI.OpenHelp();
	}
	
	public void BindAccount(){
		KPopAccountCreate popup = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfBind).GetComponent<KPopAccountCreate>();
		popup.Open();
		// The popup is opened first and then flagged as a bind rather than a new account.
		popup.isBind = true;
	}
	
	public void Logout(){
		KMainUI.Instance().Logout();
	}
	
	public void PlayOP(){
		Handheld.PlayFullScreenMovie("op.mp4", Color.black, FullScreenMovieControlMode.CancelOnInput);
	}
	
	public void OpenMailApp(){
		KMainUI.OpenMailApp ();
	}
	
	public void OpenGiftCode() {
		KPopGiftCode popup = NGUITools.AddChild(this.gameObject, pfPopGiftCode).GetComponent<KPopGiftCode>();
		popup.Open();
	}

	public void OpenReview() {
		KMainUI.OpenRemindReview(false);
	}

	public void changeBloodPositionText(int index) {
		// index must be a valid position in togBloodPosition, since it both indexes the array and
		// is stored as statusBarPosition.
		togBloodPosition[index].value = true;
	}

	public void OnChangeBloodPosition(int index){
		dirty = true;
		KLocalConfig.Instance().statusBarPosition = index;
		changeBloodPositionText(index);
	}

	public void SoulButtonClicked() {
		StartCoroutine(PopupSoulDetail());
	}

	public IEnumerator PopupSoulDetail() {
		Hashtable tPostData = new  Hashtable();
		KConnectorApi tConnector = new KConnectorApi();
		// Waits for the request to finish. A response code other than 200 shows nothing.
		yield return tConnector.Request("logic.playerHandler.getSoul",tPostData);
		KResponse<JsonData> rs = tConnector.LastResponse();
		if (200 == rs.code)
		{
			// The first amount comes from the local player. The other two come from the response
			// and stay "0" when their key is missing. The format receives them in the order local,
			// pSoul, soul.
			string tSoul = KPlayer.Instance().soul.ToString();
			string fSoul = "0";
			string pSoul = "0";
			if(KPersist.ContainsKey(rs.data, "soul"))
			{
				fSoul = rs.data["soul"].ToString();
			}

			if(KPersist.ContainsKey(rs.data, "pSoul"))
			{
				pSoul = rs.data["pSoul"].ToString();
			}

			var text = string.Format(KConfig.Txt("ui_shop_53"), tSoul, pSoul, fSoul);
			var popup = KPopupMessage.Create("", text, false, null, null, KConfig.Txt("ui_shop_56"));
			popup.labelContent.alignment = NGUIText.Alignment.Center;
		}
	}
}

/*
 * Runs a two-tab friends page: one tab lists friends, the other lists pending friend applications,
 * and both are built from JSON data cached by KFriendTools. Open fills the text labels, the
 * player's own assist hero face, the count labels and the friend tab from that cached data. The
 * tab buttons and UpdateListWithModify ask KFriendTools for fresh data, and the named callbacks
 * rebuild the grid when it arrives. Both grids reuse pooled row objects through the shared cursor
 * tempRectIndex: a rebuild resets it to zero, moves it forward once per row filled, then walks it
 * to the end of the pool to hide leftover rows.
 */
using UnityEngine;
using System.Collections.Generic;
using LitJson;



public class KPageFriendList : KUIPage
{
	//---------------friend list tab-----------------------
	public UIGrid friendListGrid;
	public GameObject pfFriendItem;

	//------------------friend apply tab---------------------
	public UIGrid applyListGrid;
	public GameObject pfApplyItem;

	public KUIHeroFace selfAssist;
	public UILabel friendAssistCountLabel;
	public UILabel guildAssistCountLabel;
	public UIInput selfIDInput;
	public UIInput searchIDInput;
	public UILabel curFriendCount;
	public UILabel limitFriendCount;
	public UISprite friendListButton;
	public UISprite applyListButton;
	public UILabel applyCount;

	public GameObject pfPopupFriendDetial;
	public GameObject pfPopupChangeAssist;
	public GameObject pfHeroFace;
	public GameObject selfInfoBox;

	//-----------------string------------------------
	public UILabel assistTitle;
	public UILabel friendAssistTitle;
	public UILabel guildAssistTitle;
	public UILabel friendAssistSuf;
	public UILabel guildAssistSuf;
	public UILabel selfIdTitle;
	public UILabel searchIdTitle;
	public UILabel friendCountTitle;
	public UILabel friendTabLabel;
	public UILabel applyTabLabel;

	/// <summary>
	/// Shared row cursor for both rebuilds; after a rebuild it equals the number of visible rows in
	/// that grid.
	/// </summary>
	int tempRectIndex = 0;
	/// <summary>
	/// Row pools, one per grid; rows are created only when a rebuild needs more than the pool holds
	/// and are otherwise only shown or hidden.
	/// </summary>
	List<KUIFriendListItem> tempFriendRects = new List<KUIFriendListItem> ();
	List<KUIFriendListItem> tempApplyRects = new List<KUIFriendListItem> ();

	/// <summary>
	/// Fills everything from KFriendTools' cached data without sending a request, then hands over
	/// to the base page.
	/// </summary>
	public override void Open ()
	{
		UpdateUITexts ();
		UpdateSelfInfo ();
		UpdateFriendListRect ();
        
		curFriendCount.text = KFriendTools.GetCurrentFriendCount ().ToString ();
		limitFriendCount.text = "/" + KFriendTools.GetMaxFriendCount ().ToString ();
		friendAssistCountLabel.text = KFriendTools.GetHelpFriendTimes ().ToString ();
		guildAssistCountLabel.text = KFriendTools.GetHelpGuildTimes ().ToString ();
		UpdateApplyCount ();

		base.Open ();
	}

	public void UpdateUITexts(){
		assistTitle.text = KConfig.Txt ("ui_friend_01");
		friendAssistTitle.text = KConfig.Txt ("ui_friend_02");
		guildAssistTitle.text = KConfig.Txt ("ui_friend_03");
		friendAssistSuf.text = KConfig.Txt ("ui_pvp_20");
		guildAssistSuf.text = KConfig.Txt ("ui_pvp_20");
		selfIdTitle.text = KConfig.Txt ("ui_friend_04");
		searchIdTitle.text = KConfig.Txt ("ui_friend_05");
		friendCountTitle.text = KConfig.Txt ("ui_friend_06");
		friendTabLabel.text = KConfig.Txt ("ui_friend_07");
		applyTabLabel.text = KConfig.Txt ("ui_friend_08");
	}

	/// <summary>
	/// The hero face is refreshed only when the current attack formation id is a key in heroes;
	/// otherwise any existing face stays as it was.
	/// </summary>
	public void UpdateSelfInfo(){
		selfIDInput.label.text = KPlayer.Instance().inviteCode;
		searchIDInput.label.text = string.Empty;

		if (KPlayer.Instance ().heroes.ContainsKey (KPlayer.Instance ().currentFormationIdForAttack)) {
			KCharacter selfShip = KPlayer.Instance ().heroes [KPlayer.Instance ().currentFormationIdForAttack];
			// The face is created once and reused on later calls, which only re-Init it; comparing
			// as UnityEngine.Object uses Unity's equality, so a destroyed face also counts as null
			// here.
			if ((UnityEngine.Object)selfAssist == (UnityEngine.Object)null) {
				selfAssist = NGUITools.AddChild (selfInfoBox, pfHeroFace).GetComponent<KUIHeroFace>();
				selfAssist.transform.localPosition = new Vector3 (110f, 12f, 0f);
				selfAssist.transform.localScale = new Vector3 (0.8f, 0.8f, 1f);
				// A click on the face frame calls ChangeAssistButtonClicked on this page, looked
				// up by that method name.
				KClickEventButton kc = selfAssist.frame.gameObject.AddComponent<KClickEventButton>();
				kc.clickCallObj = base.gameObject;
				kc.clickCallFunc = "ChangeAssistButtonClicked";
			}
			selfAssist.Init (selfShip, true);
		}
	}

	public void UpdateFriendList(){
		GetFriendList ();

	}

	/// <summary>
	/// Builds the rows in a fixed order: newly accepted friends first, then the friend list, each
	/// walked from last to first.
	/// </summary>
	public void UpdateFriendListRect(){
		tempRectIndex = 0;

		//added friend on the very top
		for (int i = KFriendTools.GetAcceptFriendIds ().Count - 1; i >= 0; i--) {
			KDebug.Log ("blablabla!!");
			string friendID = KFriendTools.GetAcceptFriendIds () [i];

			// Linear search of the apply data; break keeps the first match, and an accepted id
			// with no match in the apply data adds no row.
			for (int j = 0; j < KFriendTools.GetFriendApplyData().Count; j++){
				JsonData data = KFriendTools.GetFriendApplyData () [j];

				if (KPersist.ContainsKey(data, "id") && data[ "id" ].ToString().Equals(friendID)){
					AddFriendItem(data);
					break;
				}
			}
		}

		if (KFriendTools.GetFriendListData ().IsArray) {
			for (int i = KFriendTools.GetFriendListData ().Count - 1; i >= 0; i--) {

				JsonData data = KFriendTools.GetFriendListData () [i];
				// An entry without "id" gets fid 0, so it is skipped only if "0" is in the delete
				// list.
				int fid = 0;
				if (KPersist.ContainsKey (data, "id")) {
					fid = KPersist.AsInt (data [ "id" ]);
				}
				
				//delete list contains deleted id
				if (KFriendTools.GetDeleteFriendIds ().Contains (fid.ToString())) {
					continue;
				}
				
				AddFriendItem (data);
			}
		}

		//hide unused rects
		while (tempFriendRects.Count > tempRectIndex) {
			tempFriendRects [tempRectIndex].gameObject.SetActive (false);

			tempRectIndex ++;
		}
		
		friendListGrid.Reposition ();
		curFriendCount.text = KFriendTools.GetCurrentFriendCount ().ToString ();
	}

	/// <summary>
	/// Reuses the pooled row at the cursor if there is one; otherwise it makes a new row and
	/// appends it. A new row is needed only when the cursor equals the pool size, so its pool index
	/// always matches the cursor.
	/// </summary>
	public void AddFriendItem(JsonData fData){
		KUIFriendListItem friendItem = null;
		if (tempFriendRects.Count > tempRectIndex) {
			friendItem = tempFriendRects[tempRectIndex];
			friendItem.gameObject.SetActive (true);
		}
		if (friendItem == null) {
			friendItem = NGUITools.AddChild (friendListGrid.gameObject, pfFriendItem).GetComponent<KUIFriendListItem>();
			// Lets a drag that starts on the row scroll the enclosing scroll view.
			UIDragScrollView dsvDragScrollView = friendItem.gameObject.AddComponent<UIDragScrollView>();
			dsvDragScrollView.scrollView = friendItem.GetComponentInParent<UIScrollView>();
			tempFriendRects.Add (friendItem);
		}
		tempRectIndex ++;
		// Type 1 marks a friend row; apply rows use type 2.
		friendItem.type = 1;
		friendItem.UpdateFriendInfos (fData);
	}

	public void GetFriendList(){
		// Asynchronous request; the callback is found by name, so the string must match
		// GetFriendListCallback.
		KFriendTools.GetFriendList (this.gameObject, "GetFriendListCallback", true);
	}

	public void GetFriendListCallback(object o){
		UpdateFriendListRect ();
	}

	public void GetFriendCount(){
		KFriendTools.GetFriendCount (this.gameObject, "GetLimitFriendCountCallback");
	}

	public void GetFriendCountCallback(object o){
		// Expects a boxed int; any other payload throws InvalidCastException.
		int count = (int)o;
		curFriendCount.text = count.ToString ();
	}

	public void UpdateFriendApply(){
		GetApplyList ();
	}

	/// <summary>
	/// Same pooling pass as the friend list, without the accepted-friends prefix and without
	/// updating the friend count label.
	/// </summary>
	public void UpdateFriendApplyRect(){
		tempRectIndex = 0;
		
		if (KFriendTools.GetFriendApplyData ().IsArray) {
			for (int i = KFriendTools.GetFriendApplyData ().Count - 1; i >= 0; i--) {
				
				
				JsonData data = KFriendTools.GetFriendApplyData () [i];
				int fid = 0;
				if (KPersist.ContainsKey (data, "id")) {
					fid = KPersist.AsInt (data [ "id" ]);
				}
				
				//delete list contains deleted id
				if (KFriendTools.GetDeleteApplyIds ().Contains (fid.ToString())) {
					continue;
				}
				
				AddApplyItem (data);
			}
		}
		
		//hide unused rects
		while (tempApplyRects.Count > tempRectIndex) {
			tempApplyRects [tempRectIndex].gameObject.SetActive (false);
			
			tempRectIndex ++;
		}
		

		applyListGrid.Reposition ();
	}

	public void AddApplyItem(JsonData aData){
		KUIFriendListItem applyItem = null;
		if (tempApplyRects.Count > tempRectIndex) {
			applyItem = tempApplyRects[tempRectIndex];
			applyItem.gameObject.SetActive (true);
		}
		if (applyItem == null) {
			applyItem = NGUITools.AddChild (applyListGrid.gameObject, pfApplyItem).GetComponent<KUIFriendListItem>();
			UIDragScrollView dsvDragScrollView = applyItem.gameObject.AddComponent<UIDragScrollView>();
			dsvDragScrollView.scrollView = applyItem.GetComponentInParent<UIScrollView>();
			tempApplyRects.Add (applyItem);
		}
		tempRectIndex ++;
		applyItem.type = 2;
		applyItem.UpdateFriendInfos (aData);
	}

	public void GetApplyList(){
		KFriendTools.GetFriendApply (this.gameObject, "GetApplyListCallback", true);
	}

	public void GetApplyListCallback(object o){
		UpdateFriendApplyRect ();
	}

	public void SearchFriend(string friendInviteId){
		KFriendTools.SearchFriend (friendInviteId, true);
	}

	public void ChangeAssistButtonClicked(){
		PopupChangeAssist ();
	}

	/// <summary>
	/// A new popup is created as a child of this page on each call.
	/// </summary>
	public void PopupChangeAssist(){
		KPopupChangeAssist popup = NGUITools.AddChild (this.gameObject, pfPopupChangeAssist).GetComponent<KPopupChangeAssist> ();
		popup.Open ();
	}
	
	public void CopySelfIDButtonClicked(){
		// Copies the text currently shown in the self ID field, which UpdateSelfInfo set to the
		// player's invite code.
		KUITools.ShareTools ().CopyTotClipboard (selfIDInput.label.text);

		KPopupMessage.Create (string.Empty, KConfig.Txt ("ui_friend_15"), false);
	}
	
	/// <summary>
	/// Checks in order: empty input, the player's own code, then format. Each failure shows its own
	/// message and stops. Only input that passes all three reaches SearchFriend.
	/// </summary>
	public void SearchFriendButtonClicked(){
		//friend id check
		string searchID = searchIDInput.label.text;
		if(searchID.Equals(string.Empty)){
			KPopupMessage.Create(string.Empty, KConfig.Txt("ui_friend_16"), false);
			return;
		}

		if (searchID.Equals (KPlayer.Instance().inviteCode)) {
			KPopupMessage.Create(string.Empty, KConfig.Txt("ui_friend_17"), false);
			return;
		}

		bool charError = false;
		// The format must be exactly 6 ASCII letters or digits. Example: "ab12C9" passes, "abc12"
		// fails on length and "ab-12C" fails on '-'.
		if (searchID.Length != 6) {
			charError = true;
		} else {
			// The loop does not stop at the first bad character; it only sets the flag.
			for (int i = 0; i < 6; i ++){
				char c = searchID.ToCharArray() [i];
				if ((c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')){
					continue;
				}
				charError = true;
			}
		}
		if (charError){
			KPopupMessage.Create(string.Empty, KConfig.Txt("ui_friend_18"), false);
			return;
		}
		
		SearchFriend (searchID);
	}

	public void FriendTabButtonClicked(){
		// Returns at once if this tab is already showing, so repeated clicks send no new request.
		if (friendListGrid.gameObject.activeSelf) {
			return;
		}
		// The request is sent before the grid is shown; rows are rebuilt only when the callback
		// arrives.
		UpdateFriendList ();
		friendListGrid.GetComponentInParent<UIScrollView> ().ResetPosition ();
		friendListGrid.gameObject.SetActive (true);
		applyListGrid.gameObject.SetActive (false);

		// The active tab button gets the 164x72 sprite at x 483 with its label at x 9; the
		// inactive one gets 130x68 at x 495 with its label at x -2. ApplyTabButtonClicked applies
		// the same values with the roles swapped.
		friendListButton.GetComponent<UIButton> ().normalSprite = "UI_Button_09";
		friendListButton.SetDimensions (164, 72);
		Vector3 tempV = friendListButton.transform.localPosition;
		friendListButton.transform.localPosition = new Vector3 (483f, tempV.y, tempV.z);
		UILabel tl = friendListButton.GetComponentInChildren<UILabel> ();
		tempV = tl.transform.localPosition;
		tl.transform.localPosition = new Vector3 (9f, tempV.y, tempV.z);

		applyListButton.GetComponent<UIButton> ().normalSprite = "UI_Button_08";
		applyListButton.SetDimensions (130, 68);
		tempV = applyListButton.transform.localPosition;
		applyListButton.transform.localPosition = new Vector3 (495f, tempV.y, tempV.z);
		tl = applyListButton.GetComponentInChildren<UILabel> ();
		tempV = tl.transform.localPosition;
		tl.transform.localPosition = new Vector3 (-2f, tempV.y, tempV.z);
	}

	public void ApplyTabButtonClicked(){
		if (applyListGrid.gameObject.activeSelf) {
			return;
		}
		// Mirrors FriendTabButtonClicked for the apply tab.
		UpdateFriendApply ();
		applyListGrid.GetComponentInParent<UIScrollView> ().ResetPosition ();
		friendListGrid.gameObject.SetActive (false);
		applyListGrid.gameObject.SetActive (true);
		
		applyListButton.GetComponent<UIButton> ().normalSprite = "UI_Button_09";
		applyListButton.SetDimensions (164, 72);
		Vector3 tempV = applyListButton.transform.localPosition;
		applyListButton.transform.localPosition = new Vector3 (483f, tempV.y, tempV.z);
		UILabel tl = applyListButton.GetComponentInChildren<UILabel> ();
		tempV = tl.transform.localPosition;
		tl.transform.localPosition = new Vector3 (9f, tempV.y, tempV.z);
		
		friendListButton.GetComponent<UIButton> ().normalSprite = "UI_Button_08";
		friendListButton.SetDimensions (130, 68);
		tempV = friendListButton.transform.localPosition;
		friendListButton.transform.localPosition = new Vector3 (495f, tempV.y, tempV.z);
		tl = friendListButton.GetComponentInChildren<UILabel> ();
		tempV = tl.transform.localPosition;
		tl.transform.localPosition = new Vector3 (-2f, tempV.y, tempV.z);
	}

	/// <summary>
	/// Refreshes whichever grid is active, judged by the friend grid's activeSelf, and refreshes
	/// the counts right away from cached data rather than waiting for the callback.
	/// </summary>
	public void UpdateListWithModify(){
		if (friendListGrid.gameObject.activeSelf) {
			UpdateFriendList();
		}
		else {
			UpdateFriendApply();
		}
		UpdateCountInfos ();
	}


	public void UpdateCountInfos(){
		curFriendCount.text = KFriendTools.GetCurrentFriendCount ().ToString ();
		limitFriendCount.text = "/" + KFriendTools.GetMaxFriendCount ().ToString ();
		friendAssistCountLabel.text = KFriendTools.GetHelpFriendTimes ().ToString ();
		guildAssistCountLabel.text = KFriendTools.GetHelpGuildTimes ().ToString ();
		UpdateApplyCount ();
	}

	public void UpdateApplyCount(){
		int count = KFriendTools.GetApplyCount();
		// The badge is hidden when there are no applications and shows the number otherwise.
		if (count == 0) {
			applyCount.gameObject.SetActive (false);
		} else {
			applyCount.gameObject.SetActive (true);
			applyCount.text = count.ToString();
		}
	}
}

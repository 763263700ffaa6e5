/*
 * Builds one row in an invite-friend list: a player name, friend and guild flags, and a selected
 * state that the select button toggles and GetSelectd reads.
 */
using UnityEngine;
using LitJson;

public class KPopupInviteFriendRect : MonoBehaviour {

    public KUIHeroFace heroFace;
    public UILabel playerName;
    public UILabel friendFlag;
    public UILabel guildFlag;
    public UIButton selectBtn;
    public UISprite selectFlag;
    bool isSelected;

    public int playerId;
    JsonData playerData;


    public void UpdateWithFriendId(int friendId, int type, JsonData friendData = null) {
        // isSelected is not reset here, so a reused row keeps its previous selection unless
        // SetSelected is called.
        selectFlag.gameObject.SetActive(isSelected);
        playerId = friendId;
        playerData = friendData;
        UpdatePlayerInfo();
        UpdateFlag(type);
    }

    public void AddDragScrollViewComponent(UIScrollView sView) {
        // The row and its select button each get a drag component, so a drag starting on either
        // one scrolls the list.
        UIDragScrollView dScroll = gameObject.AddComponent<UIDragScrollView>();
        dScroll.scrollView = sView;
        dScroll = selectBtn.gameObject.AddComponent<UIDragScrollView>();
        dScroll.scrollView = sView;
    }

    public void SelectButtonClicked() {
        isSelected = !isSelected;
        selectFlag.gameObject.SetActive(isSelected);
    }

    public void SetSelected(bool s) {
        isSelected = s;
        selectFlag.gameObject.SetActive(isSelected);
    }
    public bool GetSelectd() {
        return isSelected;
    }

    public void OnClick() {
    }

    public void UpdatePlayerInfo() {
        // Only the name is taken from the data. Without data the label shows "playerId : "
        // followed by the id.
        if (playerData != null) {
            if (KPersist.ContainsKey(playerData, "id")) {
            }
            if (KPersist.ContainsKey(playerData, "name")) {
                playerName.text = playerData["name"].ToString();
            }
            if (KPersist.ContainsKey(playerData, "avatar")) {
            }

        } else {
            playerName.text = "playerId : " + playerId;
        }
    }

    public void UpdateFlag(int type) { 
        // Type 1 shows only the friend flag, 2 only the guild flag, 3 both, and any other value
        // neither.
        if (type == 1) {
            friendFlag.gameObject.SetActive(true);
            guildFlag.gameObject.SetActive(false);
        } else if (type == 2) {
            friendFlag.gameObject.SetActive(false);
            guildFlag.gameObject.SetActive(true);
        } else if (type == 3) {
            friendFlag.gameObject.SetActive(true);
            guildFlag.gameObject.SetActive(true);
        } else {
            friendFlag.gameObject.SetActive(false);
            guildFlag.gameObject.SetActive(false);
        }

    }
}

/*
 * Shows one potion row in the add-experience popup. UpdateWithItemId shows the player's copy of
 * the item, or one from KItem.BuildItem when it is not owned. The add button is enabled and the
 * icon ungrayed only when the count is above zero. The button passes the id to the parent
 * KPopupHeroAddExp, adding only when that popup reports no add yet in this click.
 */
using UnityEngine;

public class KUIItemHeroAddExpRect : MonoBehaviour {

    public KUIItemRect itemIcon;
    public UILabel nameLable;
    public UILabel desLabel;
    public UILabel haveTitle;
    public UILabel haveLabel;
    public UIButton addButton;

    private int itemId;

    public void UpdateWithItemId(int iId) {
        itemId = iId;
        KItemPotion potion;
        if (KPlayer.Instance().items.ContainsKey(itemId)) {
            // The item must be a KItemPotion; the cast throws InvalidCastException otherwise.
            potion = (KItemPotion)(KPlayer.Instance().items[itemId]);
        }
        else {
            potion = (KItemPotion)(KItem.BuildItem(itemId, null, 0));
        }
        itemIcon.InitWithItem(potion, false, false, true);
        nameLable.text = potion.itemName;
        desLabel.text = potion.itemMsg;
        haveTitle.text = KConfig.Txt("26_count");
        haveLabel.text = potion.itemCount.ToString();
        if (potion.itemCount > 0) {
            addButton.isEnabled = true;
            itemIcon.GrayItem(false);
        }
        else {
            addButton.isEnabled = false;
            itemIcon.GrayItem(true);
        }
    }

    public void AddButtonClicked() {
        KPopupHeroAddExp popup = GetComponentInParent<KPopupHeroAddExp>();
        // Skips the add when the popup reports one already made in this click, so a click adds at
        // most once.
        if (!popup.HasAddInThisClick()) {
            popup.AddExpWithItemId(itemId);
        }
    }

    public void SetScrollView(UIScrollView sc) {
        // Both the button and the icon get drag handlers bound to the scroll view, so dragging on
        // them scrolls the list.
        UIDragScrollView dsc = addButton.gameObject.AddComponent<UIDragScrollView>();
        dsc.scrollView = sc;
        dsc = itemIcon.gameObject.AddComponent<UIDragScrollView>();
        dsc.scrollView = sc;
    }

}

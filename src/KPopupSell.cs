/*
 * Lets the player pick a sale count from one up to the item's stock, showing count over stock and
 * the total price; confirm hands the count to the caller's itemCount delegate.
 */
using UnityEngine;

/// <summary>
/// Chooses how many of an item to sell; confirm hands the count to itemCount.
/// </summary>
public class KPopupSell : KUIPopup
{
	public delegate void ItemCount(int count);
	public ItemCount itemCount;

	public KUIItemRect itemIcon;
	public UILabel nameLabel;
	public UILabel countLabel;
	public UILabel priceLabel;

	private KItem item;
	private int count = 1;

	public void InitWithItem(KItem item)
	{
		this.item = item;
		itemIcon.InitWithItem(item, false, true, false);
		nameLabel.text = item.itemName;
		UpdateCount();
	}

	void UpdateCount()
	{
		countLabel.text = count.ToString() + "/" + item.itemCount.ToString();
		// Price is count times the unit price: 3 of an item priced 50 shows 150.
		priceLabel.text = (count * item.price).ToString();
	}

	public void AddClicked()
	{
		if (count < item.itemCount)
			count++;
		UpdateCount();
	}

	public void MinusClicked()
	{
		if (count > 1)
			count--;
		UpdateCount();
	}

	public void MaxClicked()
	{
		count = item.itemCount;
		UpdateCount();
	}

	public void ConfirmClicked()
	{
		itemCount(count);
	}
}

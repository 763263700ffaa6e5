/// <summary>
/// Item that BuildItem creates for GachaTicket ids; it only sets itemType.
/// </summary>
public class KItemGachaTicket : KItem
{
	public KItemGachaTicket(int tid, string recordStr = null, int count = 0)  : base(tid, recordStr, count)
	{
		itemType = KItem.ItemType.GachaTicket;
	}
}

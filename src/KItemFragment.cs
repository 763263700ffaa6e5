/// <summary>
/// Item that BuildItem creates for Fragment ids; it only sets itemType.
/// </summary>
public class KItemFragment : KItem
{
	public KItemFragment(int tid, string recordStr = null, int count = 0)  : base(tid, recordStr, count)
	{
		itemType = KItem.ItemType.Fragment;
	}
}

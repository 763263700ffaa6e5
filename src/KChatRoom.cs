/// <summary>
/// The chat room's tabs as KPageChatRoom.SwitchToTab numbers them: 1 world, 2 guild, 3 private.
/// </summary>
public static class KChatRoom
{
	public static class RoomType
	{
		public const int Group = 2;
	}
}

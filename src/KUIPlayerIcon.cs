using UnityEngine;

/// <summary>
/// A player's avatar: the portrait of the hero the player chose as avatar.
/// </summary>
public class KUIPlayerIcon : MonoBehaviour
{
	public UISprite face;

	public void SetIcon(int heroTemplateId)
	{
		face.spriteName = "UIicon_" + heroTemplateId.ToString();
	}
}

/*
 * Declares a MonoBehaviour with only an empty parameterless constructor.
 */
using UnityEngine;
using LitJson;

public class KUIFriendApplyItem : MonoBehaviour

{
	public KUIFriendApplyItem ()
	{
	}
}

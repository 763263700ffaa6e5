/*
 * Stores only a chapter id on its GameObject.
 */
using UnityEngine;

public class KUIChapterMap : MonoBehaviour
{
	public int chapterId;
}

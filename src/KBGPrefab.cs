/// <summary>
/// An entry of KBackGroudController.BgPrefabS, set in the scene; the code reads none of its members.
/// </summary>
[System.Serializable]
public class KBGPrefab
{
}

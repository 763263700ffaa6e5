using UnityEngine;

public class KUIQuestButton : MonoBehaviour 
{
    ///<summary>
    ///任务名字
    ///</summary>
    public UILabel questName;
    ///<summary>
    ///任务简介
    ///</summary>
    public UILabel questBrief;
    /// <summary>
    /// The three star sprites of a quest entry.
    /// </summary>
    public UISprite star1, star2, star3;
    /// <summary>
    /// 体力
    /// </summary>
    public UILabel stamina;
}

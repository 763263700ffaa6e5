/*
 * Requests a skill level-up on click: once KMainUI.CheckGoldIsEnough accepts needGold, it passes
 * the skill id, index and grid to the component on the object tagged "PageHero".
 */
using UnityEngine;

public class KUIHeroSkillLevelUpButton : MonoBehaviour {

    public int skillId;
    public int skillInex;
    public int needGold;
    public GameObject skillGrid;

    private void OnClick() {
        KDebug.Log("skill (id)" + skillId.ToString() + "    clicked!");
        if (!KMainUI.CheckGoldIsEnough(needGold)) {
            return;
        }
        KPageHero kPageHero = GameObject.FindWithTag("PageHero").GetComponent<KPageHero>();
        kPageHero.skillLevelUp(skillId, skillInex, skillGrid);
    }
}

/*
 * Shows a skill's detail while its icon is held and hides it on release. A static flag shared by
 * all icons lets a drag carry over to other icons: after a press, dragging over another icon shows
 * that skill and dragging out hides it. Each change goes through update, which finds the object
 * tagged "PageHero" and calls showSkillDetail or disshowSkillDetail.
 */
using UnityEngine;

public class KUIHeroSkillIconButton : MonoBehaviour {

    public bool isOn = false;
    /// <summary>
    /// Static, so a press on any icon enables drag-over on every icon until release or hover ends.
    /// </summary>
    static public bool isBeginOver = false;
    public int skillId;
    public KSkill skill;
    public int skillIndex; //  ? skillShowGrid Child index

    private void OnPress(bool isPressed) {
        if (!isPressed) {
            isBeginOver = false;
            isOn = false;
        } else {
            isBeginOver = true;
            isOn = true;
        }
        update();
    }

    private void OnDragOver(){
        if(!isBeginOver){
            return;
        }
        isOn = true;
        update();
    }

    private void OnDragOut() {
        if (!isBeginOver) {
            return;
        }
        isOn = false;
        update();
    }

    private void OnHover(bool isOver) {
        if (isOver) {
            isBeginOver = true;
        } else {
            isBeginOver = false;
        }
    }

    private void update() {
        KPageHero kPageHero = GameObject.FindWithTag("PageHero").GetComponent<KPageHero>();
        if (isOn) {
            KDebug.Log("isOn : true");
            // The detail is placed 10 units above the sum of the parent's and great-grandparent's
            // local y positions.
            float yValura = transform.parent.localPosition.y;//bottomBar localPosition Y
            float yValbBarParent = transform.parent.parent.parent.localPosition.y;// skillshowgrid localPosition Y
            float y = yValbBarParent + yValura + 10;
            // The skill is built on first show and kept. Index 6 uses KPassiveSkill.Create, and
            // every other index uses KActiveSkill.Build.
            if (skill == null) {
                if (skillIndex == 5) {
                    skill = KActiveSkill.Build(skillId, 1, -1);
                } else if (skillIndex == 6) {
                    skill = KPassiveSkill.Create(skillId, 1, -1);
                } else {
                    skill = KActiveSkill.Build(skillId, 1, -1);
                }
            }
            kPageHero.showSkillDetail(skill, skillIndex, y);
        } else {
            KDebug.Log("isOn : false");
            kPageHero.disshowSkillDetail();
        }
    }
}

/*
 * Builds animation timing data for a hero's active skills. getSkillAnamtionData makes a temporary
 * character from the hero template, raises its rank and experience, and reads the sing and attack
 * clip lengths from the character prefab. getSkillData loads hero templates and then skills, and
 * the first method reads data from both.
 */
using UnityEngine;
using System.Collections.Generic;

public class KSkillExporter : MonoBehaviour
{
    public static KSkillAnimationConfig getSkillAnamtionData(int _cid)
    {
        KSkillAnimationConfig skillAnimationConfig = new KSkillAnimationConfig();
        skillAnimationConfig.cid = _cid;

        // Only hero template ids give a result; any other id returns null.
        if (KConfig.heroTemplates.ContainsKey(_cid)) {
            List<KSkillAnimation> skillAnimation = new List<KSkillAnimation>();

            KCharacter hc = KCharacter.SummonWithTemplateId(_cid, 1, 0, 0, 1);
            hc.RankUp(3, 3);
            hc.SetExp(80, 100000);

            // KAssetLoader.LoadAsset returns a character prefab only when it is already cached, so
            // the prefab must be loaded before this call.
            GameObject c = KAssetLoader.LoadAsset(_cid, KAssetType.Character) as GameObject;
            KDebug.Log(c.name);

            foreach (KActiveSkill skill in hc.activeSkills) {
                if (skill != null) {
                    float singTime = 0;
                    float attackTime = 0;
                    // Clips are named "sing" or "attack" plus the skill's animation field. A
                    // missing clip counts as 0 s, so a 0.8 s sing and a 1.2 s attack give a total
                    // of 2.0 s.
                    AnimationState singS = c.animation["sing" + skill.singAnimation];
                    AnimationState attackS = c.animation["attack" + skill.attackAnimation];
                    if (singS != null) {
                        singTime = singS.length;
                    }
                    if (attackS != null) {
                        attackTime = attackS.length;
                    }
                    float timeTotal = singTime + attackTime;
                    KSkillAnimation skillAni = new KSkillAnimation(_cid, skill.id, timeTotal, singTime, attackTime);
                    skillAnimation.Add(skillAni);
                }
            }

            // The list is copied into an array in the order of hc.activeSkills, with null skills
            // already skipped.
            skillAnimationConfig.skillAnimation = new KSkillAnimation[skillAnimation.Count];
            int j = 0;
            foreach (KSkillAnimation s in skillAnimation) {
                skillAnimationConfig.skillAnimation[j] = s;
                j++;
            }
            return skillAnimationConfig;
        }
        return null;
    }

    public static void getSkillData()
    {
        // read all
        KConfig.LoadHeroTemplates();
        KConfig.LoadSkills();
    }
}

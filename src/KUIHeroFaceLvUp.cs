/*
 * Plays a one-shot experience gain effect. Init shows the level-up label and effect only when the
 * new level is above the old one, sets the slider to the new rate, labels the gain as "+N" and
 * calls Play(0) on the effect's Animator.
 */
using UnityEngine;

public class KUIHeroFaceLvUp : MonoBehaviour {

    public UISlider expSlider;
    public UILabel lbExp;
    public UILabel lbLvUp;
    public GameObject animateEffect;
    public GameObject effectLvlUp;

    public void Init(int lvBefore, int lv, int addExp, float expRateBefore, float expRate) {

        if (lv <= lvBefore) {
            lbLvUp.gameObject.SetActive(false);
            effectLvlUp.gameObject.SetActive(false);
        }
        else {
            lbLvUp.gameObject.SetActive(true);
            effectLvlUp.gameObject.SetActive(true);
        }
        expSlider.value = expRate;
        lbExp.text = "+" + addExp.ToString();
        animateEffect.SetActive(true);
        animateEffect.GetComponent<Animator>().Play(0);
    }

}

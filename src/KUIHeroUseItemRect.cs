/*
 * Draws one hero row in an item or equipment screen and turns taps and long presses into
 * onClickDelegate calls with the hero id, an item count and the row itself. Init builds the face
 * and fills equipment slots, and SetMode picks the visible widgets. In useItem mode, a press seen
 * through UICamera.onPress starts a timer, and after one second Update grows the count over time.
 * Each step simulates experience and level locally, shows a gain effect and updates the face
 * level. Release sends the accumulated count in one delegate call.
 */
using UnityEngine;
using System.Collections;

public class KUIHeroUseItemRect : MonoBehaviour {
    /// <summary>
    /// Seconds a press must last before counting starts.
    /// </summary>
    private const float LongPressTime = 1f;

    public enum Mode {
        useItem,
        equip,
        select,
    }

    Mode mode;
    public KCharacter hero;
    public KUIHeroFace prefabHeroFace;
    public UIWidget heroFaceRoot;
    public UILabel labelName;
    public UIWidget widgetEquip;
    public UIWidget widgetSummon;
    public UIWidget widgetLvUp;
    public UnityEngine.GameObject pfHeroIntro;
    public KUIFragmentBar bar;
    public UISprite summon;
    public delegate void ClickDelegate(int id, int count, KUIHeroUseItemRect rect);
    public ClickDelegate onClickDelegate;
    public UISprite highlightSprite;
    public KUIItemRect helmet;
    public KUIItemRect armor;
    public KUIItemRect ring;
    public KUIItemRect necklace;
    public KUIItemRect weapon;
    public KUIItemRect shoes;
    public GameObject pfFaceLvUp;
    public KUIHeroFace face;
    public UILabel labelPower;
    public UISlider slider;

    private bool isPressed;
    private float pressStartTime;
    /// <summary>
    /// Items counted per second of holding; Update switches it to 20 after three seconds of
    /// counting and back to 10 otherwise.
    /// </summary>
    private int Speed = 10; // 1s 速度增加n次
    private int baseNum;
    private int useCount;
    /// <summary>
    /// The count already turned into experience, so each frame only newly added items are
    /// simulated.
    /// </summary>
    private int lastUseCount;
    /// <summary>
    /// Set when the simulated level reaches the cap or every owned item is counted, which stops
    /// Update counting during this press.
    /// </summary>
    private bool isMax;
    private KItem item;
    /// <summary>
    /// Local level and experience for the simulation, copied from the hero at press start; the hero
    /// itself is not changed here.
    /// </summary>
    private int curLv;
    private int curExp;
    private float scrollPosY;

    /// <summary>
    /// Must run before SetMode, because SetMode(useItem) reads the hero's experience.
    /// </summary>
    public void Init(KCharacter hero, KItem item) {
        face = NGUITools.AddChild(heroFaceRoot.gameObject, prefabHeroFace.gameObject).GetComponent<KUIHeroFace>();
        face.Init(hero, false);
        this.hero = hero;
        this.item = item;
        labelName.text = hero.Name();
        labelName.color = KUtil.ColorForRarity(hero.heroTemplate.rarity);
        labelPower.text = hero._heroPower.ToString();

        //检测是否有该位置的装备
        EquipForPos(0, helmet);
        EquipForPos(1, necklace);
        EquipForPos(2, armor);
        EquipForPos(3, ring);
        EquipForPos(4, shoes);
        EquipForPos(5, weapon);
    }

    public void SetMode(Mode m) {
        mode = m;
        switch (mode) {
            case Mode.equip:
                widgetEquip.gameObject.SetActive(true);
                widgetSummon.gameObject.SetActive(false);
                slider.gameObject.SetActive(false);
                break;
            case Mode.useItem:
                // Cast to float so partial experience fills the slider, for example 300 of 1200
                // giving 0.25.
                slider.value = (float)hero.exp / hero.getMaxExp();
                slider.gameObject.SetActive(true);
                widgetEquip.gameObject.SetActive(true);
                widgetSummon.gameObject.SetActive(false);
                break;
            case Mode.select:
                widgetEquip.gameObject.SetActive(true);
                widgetSummon.gameObject.SetActive(false);
                slider.gameObject.SetActive(false);
                break;
        }
    }

    /// <summary>
    /// Removes the slot's BoxCollider so the icon receives no NGUI input, then shows the first
    /// equipped item whose slotPos matches. A slot with no match is left as it is.
    /// </summary>
    private void EquipForPos(int pos, KUIItemRect rect) {
        Destroy(rect.GetComponent<BoxCollider>());
        foreach (KEquipment eq in hero.equips) {
            if (eq.slotPos == pos) {
                //显示该装备
                rect.InitWithEquip(eq, false, false, true);
                return;
            }
        }
    }

    private void Close() {
        KUIPopup.CloseTop();
    }

    IEnumerator OnClick() {
        switch (mode) {
            case Mode.equip:
                onClickDelegate(hero.id, 1, this);
                break;
            case Mode.useItem:
                // A tap uses one item only when the hero is below the cap. At the cap, the
                // max-level popup shows instead. With no items left, a message is shown with
                // "Close" as its callback name.
                if (!CheckMaxExpAndPop(true)) {
                    if (item.itemCount == 0) {
                        KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_bag_7"), false, this, "Close", null);
                    }
                    else {
                        onClickDelegate(hero.id, 1, this);
                    }
                }
                break;
            case Mode.select:
                onClickDelegate(hero.id, 1, this);
                break;
        }

        yield return null;
    }

    /// <summary>
    /// The hero counts as maxed when its level exceeds the cap from GetHeroLvMinForAccountRank, or
    /// equals it with experience at or above getMaxExp. For example, a cap of 30 with level 30 and
    /// full experience returns true. Passing pop as true also shows the max-level message.
    /// </summary>
    public bool CheckMaxExpAndPop(bool pop = true) {
        if (hero._heroLvl > KCharacter.GetHeroLvMinForAccountRank() ||
            hero._heroLvl == KCharacter.GetHeroLvMinForAccountRank() && hero.exp >= hero.getMaxExp()) {
            if (pop) {
                PopMaxLevel();
            }
            return true;
        }
        return false;
    }

    private void PopMaxLevel() {
        int maxLvClass = KCharacter.CLASS_LV_MAX;
        string des = null;
        // A non-negative CLASS_LV_MAX is formatted into the ui_bag_45 text; a negative one uses
        // ui_bag_46 instead.
        if (maxLvClass >= 0) {
            des = string.Format(KConfig.Txt("ui_bag_45"), maxLvClass.ToString());
        }
        else {
            des = KConfig.Txt("ui_bag_46");
        }
        KPopupMessage.Create(KConfig.Txt("ui_hero_18"), des, false, null, null, null);
    }

    // highlight rect after equip
    public void HighlightRect(bool highlight) {
        highlightSprite.gameObject.SetActive(highlight);
    }

    void Start() {
        // UICamera.onPress fires for every press, so longPressed filters on this object; OnDestroy
        // unsubscribes so the static event stops calling a destroyed row.
        UICamera.onPress += longPressed;
    }

    void OnDestroy() {
        UICamera.onPress -= longPressed;
    }

    /// <summary>
    /// Any count built up by the previous press is flushed first, so a release sends one delegate
    /// call with the total; holding until 25 items are counted sends 25. A new press with items
    /// owned resets the simulation from the hero's current level and experience.
    /// </summary>
    void longPressed(GameObject obj, bool state) {

        if (obj == this.gameObject) {
            if (mode == Mode.useItem) {
                if (isPressed && useCount > 0) {
                    onClickDelegate(hero.id, useCount, this);
                }
                isPressed = state;
                useCount = 0;
                if (isPressed) {
                    if (item.itemCount == 0) {
                        KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_bag_7"), false, this, "Close", null);
                    }
                    else {
                        pressStartTime = RealTime.time;
                        baseNum = 0;
                        lastUseCount = 0;
                        useCount = 0;
                        isMax = CheckMaxExpAndPop(false);
                        curLv = hero._heroLvl;
                        curExp = hero.exp;
                        // Grandparent position at press start; Update cancels the press if it
                        // moves more than 20 units before counting begins.
                        scrollPosY = transform.parent.parent.localPosition.y;
                    }
                }

                else {
                    pressStartTime = 0;
                }
            }
        }

    }

    void Update() {
        // instanceTime is the time held beyond the first second, and counting begins only once it
        // is positive.
        if (isPressed && !isMax) {
            float instanceTime = (RealTime.time - pressStartTime) - LongPressTime;
            if (instanceTime > 3) {
                Speed = 20;
            }
            else {
                Speed = 10;
            }
            if (instanceTime > 0) {
                // The count grows by Speed per second of holding, capped at the items owned, so 2
                // seconds past the delay at 10 per second gives 20.
                useCount = Mathf.Min((int)(baseNum + instanceTime * Speed), item.itemCount);
                if (useCount > lastUseCount) {

                    int temp = curLv;
                    //处理经验变动
                    int lvBefore = temp;
                    // Experience from only the newly counted items, so an effectValue of 100 with
                    // 5 new items gives 500.
                    int itemExpAll = item.effectValue * (useCount - lastUseCount);
                    int playerNextLvExp;
                    // Spends experience level by level, using heroExpData[level]["exp"] as the
                    // amount needed to leave that level. For example, at level 3 with 50 of 200,
                    // 500 experience spends 150 to reach level 4 at 0, and the remaining 350 is
                    // checked against level 4's need.
                    while (true) {
                        playerNextLvExp = int.Parse(KConfig.heroExpData[curLv.ToString()]["exp"].ToString());
                        int needExpNextToLvUp = playerNextLvExp - curExp;
                        if (itemExpAll >= needExpNextToLvUp) {
                            itemExpAll = itemExpAll - needExpNextToLvUp;
                            curLv = curLv + 1;
                            curExp = 0;
                        }
                        else {
                            curExp = curExp + itemExpAll;
                            break;
                        }
                    }

                    //超过最大等级，不处理增加经验
                    if (curLv > KCharacter.GetHeroLvMinForAccountRank()) {
                        // Passing the cap clamps the simulation to the cap level with full
                        // experience, shows the max-level popup and stops counting.
                        isMax = true;
                        PopMaxLevel();
                        curLv = KCharacter.GetHeroLvMinForAccountRank();
                        curExp = playerNextLvExp;
                    }
                    if (useCount == item.itemCount) {
                        isMax = true;
                    }

                    // One effect per frame that added items, showing this frame's experience and
                    // the new fill. temp holds the level before this step, so the level-up label
                    // appears only when this step leveled up.
                    ShowEffect(temp, curLv, item.effectValue * (useCount - lastUseCount),0, (float)(curExp) / playerNextLvExp);
                    SetFaceLv(curLv);
                    lastUseCount = useCount;
                }
            }
            else if(Mathf.Abs(scrollPosY - transform.parent.parent.localPosition.y) > 20) {
                isPressed = false;
            }
        }
    }

    public void ShowEffect(int lvBefore, int lv, int addExp, float expRateBefore, float expRate) {
        slider.value = expRate;
        KUIHeroFaceLvUp lvUp = NGUITools.AddChild(this.gameObject, pfFaceLvUp).GetComponent<KUIHeroFaceLvUp>();
        // Placed 133 units to the left at widget depth 66 with its own slider hidden; RemoveEffect
        // destroys it after 1.2 seconds.
        lvUp.transform.localPosition = new Vector3(-133, 0, 0);
        lvUp.gameObject.GetComponent<UIWidget>().depth = 66;
        lvUp.expSlider.gameObject.SetActive(false);
        lvUp.Init(lvBefore, lv, addExp, expRateBefore, expRate);
        StartCoroutine(RemoveEffect(lvUp));
    }

    IEnumerator RemoveEffect(KUIHeroFaceLvUp lvUp) {
        yield return new WaitForSeconds(1.2f);
        lvUp.transform.parent = null;
        Destroy(lvUp.gameObject);
    }

    public void SetFaceLv(int lv) {
        face.lv.text = lv.ToString();
    }

    /// <summary>
    /// Resets the face level and power label from the hero's stored values, replacing any simulated
    /// level.
    /// </summary>
    public void UpdateValues() {
        //调用到使用经验药水的界面后回调

        SetFaceLv(hero._heroLvl);
        labelPower.text = hero._heroPower.ToString();
    }


}

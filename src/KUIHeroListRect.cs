/*
 * Renders one entry in a hero list, either for an owned hero (Init with KCharacter) or for a hero
 * template (Init with KHeroTemplate). Each Init fills labels, portrait and rarity sprites, then
 * calls SetMode. The stored mode decides which widgets are visible and what OnClick does: open the
 * hero page, open the template page, run the summon request, or forward the id to onClickDelegate.
 * Star, crystal and hole icons are cloned from hidden template sprites into tempRoot. SummonHero
 * sends a server request and, on code 200, adds the new hero to the player and opens the summon
 * result page.
 */
using UnityEngine;
using System.Collections;
using LitJson;

public class KUIHeroListRect : MonoBehaviour {

    public enum Mode {
        mine,
        intro,
        summon,
        lvUp,
        useItem,
        equip,
    }
    /// <summary>
    /// Set only through SetMode and read by OnClick to choose the click action.
    /// </summary>
    Mode mode;

    public int id;
    public KUIHeroFace prefabHeroFace;
    public UIWidget heroFaceRoot;
    public UISprite portrait;
    public UILabel labelName;
    public UILabel labelLv;
    public UILabel labelClass;
    public UILabel labelHeroTempClass;
    public UILabel labelPowerTitle;
    public UILabel labelPower;
    public UILabel labelBrief;
    public UIWidget widgetInfo;
    public UIWidget widgetSummon;
    public UIWidget widgetLvUp;
    public UISprite star1;
    public UISprite crystal1;
    public GameObject hole;
    public UISprite portraitFrame;
    public UISprite crystalFrame;
    public UISprite rarity;
    public GameObject slots;
    public GameObject newIcon;
    public GameObject pfHeroIntro;
    public KUIFragmentBar bar;
    public UISprite summon;
    /// <summary>
    /// Invoked with the entry id in useItem and equip modes, so it must be assigned before a click
    /// in those modes.
    /// </summary>
    public delegate void ClickDelegate(int id);
    public ClickDelegate onClickDelegate;
    public UISprite highlightSprite;
    public GameObject tempRoot;
    public UILabel lbClassLvPlus;
    public UISlider rankLvBar;

    /// <summary>
    /// Rarity below 4 shows only the base sprite as "UI_S_1". Rarity 4 shows the base and first
    /// child as "UI_S_2". Rarity 5 or more shows the base and both children as "UI_S_3". The rarity
    /// sprite therefore needs at least two children.
    /// </summary>
    void SetRarity(int r) {
        if (r < 4) {
            rarity.spriteName = "UI_S_1";
        }
        else if (r < 5) {
            rarity.spriteName = "UI_S_2";
        }
        else {
            rarity.spriteName = "UI_S_3";
        }
        Transform t = rarity.transform.GetChild(0);
        if (r < 4) {
            t.gameObject.SetActive(false);
        }
        else if (r < 5) {
            t.gameObject.SetActive(true);
            t.GetComponent<UISprite>().spriteName = "UI_S_2";
        }
        else {
            t.gameObject.SetActive(true);
            t.GetComponent<UISprite>().spriteName = "UI_S_3";
        }
        t = rarity.transform.GetChild(1);
        if (r < 5) {
            t.gameObject.SetActive(false);
        }
        else {
            t.gameObject.SetActive(true);
            t.GetComponent<UISprite>().spriteName = "UI_S_3";
        }
    }

    public void Init(KCharacter hero) {
        // tempRoot is moved onto the star row's parent position and emptied of clones from a
        // previous Init, so a reused entry does not stack icons. Destroy is deferred to the end of
        // the frame, so looping by childCount stays valid.
        tempRoot.transform.localPosition = star1.transform.parent.localPosition;
        for (int i = 0; i < tempRoot.transform.childCount; i++) {
            Destroy(tempRoot.transform.GetChild(i).gameObject);
        }
        SetMode(Mode.mine);
        id = hero.id;
        // Portrait sprite names are "c" plus the hero id, so heroId 105 gives "c105", looked up in
        // the atlas that KPrefabSet picks for that hero.
        string name = "c" + hero.heroId.ToString();
        portrait.atlas = KPrefabSet.Instance().GetPortraitAtlasWithHero(hero.heroId);
        portrait.spriteName = name;
        labelName.text = hero.Name();
        labelName.color = KUtil.ColorForRarity(hero.heroTemplate.rarity);
        labelLv.text = "Lv. " + hero._heroLvl.ToString();
        labelClass.text = KConfig.Txt("hct_" + hero.type.ToString());
        labelPowerTitle.text = KConfig.Txt("4_power");
        labelPower.text = hero._heroPower.ToString();

        // A class level above zero shows as "+N"; zero or less shows nothing.
        lbClassLvPlus.text = hero._classLv > 0 ? ("+" + hero._classLv.ToString()) : string.Empty;
        crystalFrame.color = KUtil.ColorForHeroRarityFrame(hero.heroTemplate.rarity);
        portraitFrame.color = KUtil.ColorForFrame(hero.heroTemplate.rarity);
        portraitFrame.transform.GetChild(0).GetComponent<UISprite>().color = KUtil.ColorForFrame(hero.heroTemplate.rarity);
        SetRarity(hero.heroTemplate.rarity);

        if (hero.isnewhero) {
            newIcon.SetActive(true);
        }
        else {
            newIcon.SetActive(false);
        }

        // The star template is activated so its clones are created active, one per class level, 15
        // units apart (0, 15, 30...). It is then hidden again so only the clones show.
        star1.gameObject.SetActive(true);
        Transform t;
        int cur = 0;
        for (int i = 0; i < hero._classLv; i++) {
            t = NGUITools.AddChild(tempRoot, star1.gameObject).transform;
            t.localPosition = star1.transform.localPosition + new Vector3(cur, 0, 0);
            cur += 15;
        }
        star1.gameObject.SetActive(false);

        // Rarity below 5 draws one slot per rank step up to maxRankLvOfRanks[rarity], 16 units
        // apart: filled crystals for the first _heroRank slots and holes for the rest. For
        // example, a maximum of 5 with rank 2 gives two crystals then three holes. Rarity 5 and
        // above uses a bar instead.
        if (hero.heroTemplate.rarity < 5) {
            rankLvBar.gameObject.SetActive(false);
            crystal1.gameObject.SetActive(true);
            crystal1.color = KUtil.ColorForFrame(hero.heroTemplate.rarity);
            hole.SetActive(true);
            cur = 0;
            for (int i = 0; i < KConfig.maxRankLvOfRanks[hero.heroTemplate.rarity]; i++) {
                if (hero._heroRank > i) {
                    t = NGUITools.AddChild(tempRoot, crystal1.gameObject).transform;
                }
                else {
                    t = NGUITools.AddChild(tempRoot, hole).transform;
                }
                t.localPosition = crystal1.transform.localPosition + new Vector3(cur, 0, 0);
                cur += 16;
            }
        }
        else {
            rankLvBar.gameObject.SetActive(true);
            // Cast to float before dividing so a partial rank gives a fraction, such as 3 of 6
            // filling 0.5, instead of integer division giving 0.
            rankLvBar.value = (float)hero._heroRank / KConfig.maxRankLvOfRanks[hero.heroTemplate.rarity];
            rankLvBar.backgroundWidget.GetComponent<UISprite>().color = KUtil.ColorForFrame(hero.heroTemplate.rarity);
            rankLvBar.foregroundWidget.GetComponent<UISprite>().color = KUtil.ColorForFrame(hero.heroTemplate.rarity);
        }

        // The templates are hidden again after cloning, which is why they were activated above.
        crystal1.gameObject.SetActive(false);
        hole.SetActive(false);
        // Six entries start at -1, meaning empty, and each equipped item writes its rarity at its
        // slotPos. slotPos must therefore lie in 0 to 5, and slots may have at most six children.
        int[] rs = new int[] {-1, -1, -1, -1, -1, -1};
        foreach (KEquipment eq in hero.equips) {
            rs[eq.slotPos] = eq.equipTemplate.rarity;
        }
        UISprite sp;
        for (int i = 0; i < slots.transform.childCount; i++) {
            t = slots.transform.GetChild(i);
            // A filled slot shows the sprite "equipSlot_" plus its index, tinted by the item's
            // rarity; an empty slot is hidden.
            if (rs[i] >= 0) {
                t.gameObject.SetActive(true);
                sp = t.GetComponent<UISprite>();
                sp.spriteName = "equipSlot_" + i.ToString();
                sp.color = KUtil.ColorForRarity(rs[i]);
            }
            else {
                t.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Fills the entry for a hero template: the rank bar's parent is hidden and the name and frames
    /// use rarity-0 colors. Mode becomes summon when the fragments held reach the required count,
    /// and intro otherwise.
    /// </summary>
    public void Init(KHeroTemplate ht) {
        this.id = ht.id;
        string name = "c" + ht.id.ToString();
        portrait.atlas = KPrefabSet.Instance().GetPortraitAtlasWithHero(ht.id);
        portrait.spriteName = name;
        labelName.text = ht.name;
        labelName.color = KUtil.ColorForRarity(0);
        labelHeroTempClass.text = KConfig.Txt("hct_" + KHeroTemplate.GetClassCategory(ht.type).ToString());

        labelBrief.text = ht.brief;
        SetRarity(ht.rarity);
        rankLvBar.transform.parent.gameObject.SetActive(false);
        crystalFrame.color = KUtil.ColorForHeroRarityFrame(ht.rarity);
        portraitFrame.color = KUtil.ColorForFrame(0);
        portraitFrame.transform.GetChild(0).GetComponent<UISprite>().color = KUtil.ColorForFrame(0);

        // The fragment requirement defaults to 10 and is replaced by the "fragment" field of
        // heroClassLvData under "<id>+1" when that key exists, so id 12 looks up "12+1". A missing
        // fragment item counts as zero held.
        int itemId = KItem.FragmentId(ht.id);
        int fragCount = 0;
        int fragMax = 10;
        if (KPlayer.Instance().items.ContainsKey(itemId)) {
            fragCount = KPlayer.Instance().items[itemId].itemCount;
        }
        string classLvKey = ht.id.ToString() + "+1";
        if (((IDictionary)KConfig.heroClassLvData).Contains(classLvKey)) {
            fragMax = KPersist.AsInt(KConfig.heroClassLvData[classLvKey]["fragment"]);
        }
        if (fragCount >= fragMax) {
            SetMode(Mode.summon);
        }
        else {
            SetMode(Mode.intro);
        }
        bar.Init(fragCount, fragMax);
    }

    /// <summary>
    /// mine and equip show the info widget with a white portrait, and useItem does the same. summon
    /// and intro both show the summon widget and hide the new icon. intro grays the portrait and
    /// shows the brief, while summon shows the summon sprite and hides the brief.
    /// </summary>
    public void SetMode(Mode m) {
        mode = m;
        switch (mode) {
            case Mode.mine:
            case Mode.equip:
                widgetInfo.gameObject.SetActive(true);
                widgetSummon.gameObject.SetActive(false);
                portrait.color = Color.white;
                break;
            case Mode.summon:
                widgetInfo.gameObject.SetActive(false);
                widgetSummon.gameObject.SetActive(true);
                summon.gameObject.SetActive(true);
                portrait.color = Color.white;
                labelBrief.gameObject.SetActive(false);
                newIcon.SetActive(false);
                break;
            case Mode.intro:
                widgetInfo.gameObject.SetActive(false);
                widgetSummon.gameObject.SetActive(true);
                summon.gameObject.SetActive(false);
                portrait.color = Color.gray;
                labelBrief.gameObject.SetActive(true);
                newIcon.SetActive(false);
                break;
            case Mode.useItem:
                widgetInfo.gameObject.SetActive(true);
                widgetSummon.gameObject.SetActive(false);
                portrait.color = Color.white;
                break;
        }
    }

    /// <summary>
    /// NGUI runs this click message as a coroutine. mine and intro add the id to the hero page's
    /// update list before opening a page, and summon waits for SummonHero to finish.
    /// </summary>
    IEnumerator OnClick() {
        switch (mode) {
            case Mode.mine:
                KPageHeroList.instance.updateMyHeros.Add(id);
                KMainUI.OpenHero(id);
                break;
            case Mode.intro:
                KPageHeroList.instance.updateMyHeros.Add(id);
                KMainUI.OpenHeroWithTemplateId(id);
                break;
            case Mode.summon:
                yield return StartCoroutine(SummonHero(id));
                break;
            case Mode.useItem:
            case Mode.equip:
                onClickDelegate(id);
                break;
        }

        yield return null;
    }

    /// <summary>
    /// When the player holds the fragment item with fewer than 10, the method logs and stops before
    /// any request is sent.
    /// </summary>
    public IEnumerator SummonHero(int tid) {
        if (KPlayer.Instance().items.ContainsKey(KItem.FragmentId(tid))) {
            KItem fragment = KPlayer.Instance().items[KItem.FragmentId(tid)];
            if (fragment == null || fragment.itemCount < 10) {
                KDebug.Log("Not enough fragment to summon hero " + tid.ToString());
                yield break;
            }
        }

        Hashtable ht = new Hashtable();
        ht["heroId"] = tid;

        KConnectorApi api = new KConnectorApi();
        // Yielding the request suspends the coroutine until the call completes; LastResponse then
        // holds the server's reply.
        yield return api.Request("logic.heroHandler.summonHero", ht);
        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code == 200) {
            // Fields absent from the reply fall back to level 1, class level 1, rank 0 and rank
            // level 0, while id and fragmentCount must be present.
            int level = 1;
            int classLv = 1;
            int rank = 0;
            int rankLv = 0;
            if (KPersist.ContainsKey(rs.data, "level"))
                level = KPersist.AsInt(rs.data["level"]);
            if (KPersist.ContainsKey(rs.data, "classLv"))
                classLv = KPersist.AsInt(rs.data["classLv"]);
            if (KPersist.ContainsKey(rs.data, "rank"))
                rank = KPersist.AsInt(rs.data["rank"]);
            if (KPersist.ContainsKey(rs.data, "rankLv"))
                rankLv = KPersist.AsInt(rs.data["rankLv"]);
            KCharacter hero = KCharacter.SummonWithTemplateId(tid, level, rank, rankLv, classLv);
            hero.id = KPersist.AsInt(rs.data["id"]);

            // The new hero is registered under its server id, and the fragment count is
            // overwritten with the server's remaining count rather than decremented locally.
            KPlayer.Instance().heroes.Add(hero.id, hero);

            KItem fragment = KPlayer.Instance().items[KItem.FragmentId(tid)];
            fragment.itemCount = KPersist.AsInt(rs.data["fragmentCount"]);

            // Marks the hero for refresh in the list page and recounts summonable heroes before
            // showing the result page.
            KPageHeroList.instance.updateMyHeros.Add(hero.id);
            KPageHeroList.instance.UpdateCanSummonCount();
            KMainUI.OpenPageSummonResult(hero, 0, true, 0);
        }
        else {
            // A non-200 code ends the coroutine without changing local data.
            yield break;
        }
    }

    public void HighlightRect(bool highlight) {
    }
}

/*
 * Previews what decomposing one piece of equipment returns and, on confirmation, asks the server
 * to decompose it. InitWithEquip shows 80% of the stone and paper build cost and 80% of all
 * upgrade gold as icons. DecomposeEquip removes the equipment locally and grants the server's
 * bonus only after a 200 response, then runs the callback and closes the popup.
 */
using UnityEngine;
using System.Collections;

public class KPopupDecompose : KUIPopup
{
    public GameObject itemContainer;
    KEquipment eq;
    System.Action callback;

    public void InitWithEquip(KEquipment eq, System.Action decomposeDone)
    {
        this.eq = eq;
        this.callback = decomposeDone;
        // Stone refunds truncate: a cost of 7 gives 5.
        int stoneCount = (int)(KItemStone.StoneForBuild(eq.equipTemplate) * 0.8f);
        // Any nonzero paper cost refunds at least one: a cost of 1 gives 0.8, truncated to 0,
        // raised to 1.
        int paperCount = KItemPaper.NeedCountForBuild(eq.equipTemplate) == 0 ? 0 : System.Math.Max((int)(KItemPaper.NeedCountForBuild(eq.equipTemplate) * 0.8f),1);

        int stoneId = KItemStone.IdForEquipLevel(eq.equipTemplate);
        int paperId = KItemPaper.IdForEquipBuild(eq.equipTemplate);

        // Sums the "gold" cost of upgrade levels 1 through eq.level, loading the upgrade table on
        // first use; costs of 100 and 150 refund 200.
        int gold = 0;
        if(eq.level > 0)
        {
            if(KConfig.equipUpgradeData == null)
            {
                KConfig.equipUpgradeData = KResManager.LoadJsonData("equipUpgrade.json");
            }

            for(int i=1; i<=eq.level; i++)
            {
                gold += KPersist.AsInt(KConfig.equipUpgradeData[i.ToString()]["gold"]);
            }

            gold = (int)(gold * 0.8);
        }

        // The stone icon is always added; paper and gold icons are added only when their amount is
        // positive.
        KUIItemRect stoneRect = NGUITools.AddChild (itemContainer, KPrefabSet.Instance ().pfItemIcon).GetComponent<KUIItemRect> ();
        stoneRect.InitWithItem (KItem.BuildItem(stoneId,null,stoneCount), false, true, true);

        if(paperCount > 0)
        {
            KUIItemRect paperRect = NGUITools.AddChild (itemContainer, KPrefabSet.Instance ().pfItemIcon).GetComponent<KUIItemRect> ();
            paperRect.InitWithItem (KItem.BuildItem(paperId,null,paperCount), false, true, true);
        }

        if (gold > 0) {
            KUIItemRect goldRect = NGUITools.AddChild (itemContainer, KPrefabSet.Instance ().pfItemIcon).GetComponent<KUIItemRect> ();
            goldRect.InitWithName ("gold", true, false);
            goldRect.Count = gold;
        }

        // Spaces icons 130 units apart and shifts the container left by half the row width to
        // center it: three icons sit at 0, 130 and 260, with the container at -130.
        for (int i = 0; i < itemContainer.transform.childCount; i ++) {
            Transform trans = itemContainer.transform.GetChild(i);
            trans.localPosition = new Vector3(130 * i, 0, 0);
        }

        itemContainer.transform.localPosition = new Vector3( (itemContainer.transform.childCount - 1) * 130 / -2, 0, 0);
    }

    public void ConfirmClicked()
    {
        StartCoroutine(DecomposeEquip());
    }

    IEnumerator DecomposeEquip()
    {
        KConnectorApi api = new KConnectorApi ();
        Hashtable h = new Hashtable ();
        h ["playerEquipId"] = eq.id;
        yield return api.Request ("logic.itemHandler.decomposeEquip", h);

        var res = api.LastResponse ();

        // On failure the equipment and the popup are left unchanged.
        if (res.code != 200) {
            yield break;
        }

        eq.RemoveEffect ();
        KPlayer.Instance().equips.Remove (eq.id);

        KBonusTools.GetBonusWithBonusListJson (res.data);

        KMainUI.CreateFloatMsg (KConfig.Txt ("ui_bag_53"), 0, 0, 0);

        if (this.callback != null) {
            this.callback ();
        }

        KUIPopup.CloseTop ();
    }
}

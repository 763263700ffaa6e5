/*
 * Defines item kinds built on KItem. Each constructor passes its arguments to the base and sets
 * itemType. Summon, paper and stone items also read extra fields from config or from the digits of
 * their template id. Paper and stone add static helpers that look up how many of a template's
 * material the player holds, and that pass an id-derived stride and level to MergeableCount and to
 * the four-argument MergeMaterialForId.
 */
using System.Collections.Generic;
using UnityEngine;
public class KItemSummon : KItem
{
    private int sumEpicLv;
    public KItemSummon(int tid, string recordStr = null, int count = 0) : base(tid, recordStr, count)
    {
        this.itemType = ItemType.Summon;
        // The config entry is looked up by the id's decimal string and converted with
        // KPersist.AsInt.
        this.sumEpicLv = KPersist.AsInt(KConfig.itemData[tid.ToString()]["sumEpicLv"]);
    }
}
public class KItemPaper : KItem
{
        public PaperColor color;
        public int paperType;
        public int level;
        public int showLevel;
        public KItemPaper(int tid, string recordStr = null, int count = 0) :
            base(tid, recordStr, count)
        {
            itemType = ItemType.Paper;

            // The last digit gives paperType and the tens digit gives color; for example, 300523
            // gives type 3 and Blue.
            this.paperType = tid % 10;
            this.color = (PaperColor) ((tid / 10) % 10);
            // Ids from 300000 up keep level and showLevel equal, so 300523 gives level 3005 - 3000
            // = 5 and showLevel 5.
            if (tid >= 300000)
            {
                showLevel = level = (tid / 100) - 3000;
            }
            else
            {
                level = (tid / 100) - 300;
                // Lower ids spread each level across a wider display scale: 30523 gives level 5
                // and showLevel 41.
                showLevel = level * 10 - 9;
            }
        }

        /// <summary>
        /// Falls back to 0 when the player's items dictionary has no entry for the template's
        /// paperId.
        /// </summary>
        public static int CurrentCountForBuild(KEquipTemplate template)
        {
            int id = IdForEquipBuild(template);
            int cur;
            if (KPlayer.Instance().items.ContainsKey(id))
            {
                cur = KPlayer.Instance().items[id].itemCount;
            }
            else
            {
                cur = 0;
            }
            return cur; 
        }

        public static int IdForEquipBuild(KEquipTemplate template)
        {
            return template.paperId;
        }

        public static int NeedCountForBuild(KEquipTemplate template)
        {
            return template.paperCount;
        }

        public static int MergeCountForId(int id)
        {
            int cost;
            if (id >= 300000)
            {
                // High ids group levels into tiers of ten: 300523 gives (3005 - 1 - 3000) / 10 + 1
                // = 1, and 301123 gives tier 2. Lower ids use their level directly, with a stride
                // of 100.
                cost = MergeableCount(id, 1000, ((id / 100) - 1 - 3000) / 10 + 1);
            }
            else
            {
                cost = MergeableCount(id, 100, (id / 100) - 300);
            }

            return cost;
        }

        public static Dictionary<int, int> MergeMaterialForId(int id, int count)
        {
            Dictionary<int, int> dict;
            // The branch mirrors MergeCountForId, so each id gets the same stride and level for
            // both its count and its materials.
            if (id >= 300000)
            {
                dict = MergeMaterialForId(id, count, 1000, ((id / 100) - 1 - 3000) / 10 + 1);
            }
            else
            {
                dict = MergeMaterialForId(id, count, 100, (id / 100) - 300);
            }
            return dict;
        }

        /// <summary>
        /// Subtracts the same stride the merge helpers use: 1000 for ids from 300000, and 100 for
        /// lower ids.
        /// </summary>
        public int GetLowId()
        {
            int lowId;
            if (itemId >= 300000)
            {
                lowId = itemId - 1000;
            }
            else
            {
                lowId = itemId - 100;
            }
            return lowId;
        }

        public enum PaperColor
        {
            White,
            Green,
            Blue,
            Yellow,
            Purple
        }

    public Color Color
    {
        get
        {
            switch (this.color)
            {
                case PaperColor.Green:
                    return new Color(0.6980392f, 1f, 0.7490196f);

                case PaperColor.Blue:
                    return new Color(0.1843137f, 0.6588235f, 1f);

                case PaperColor.Yellow:
                    return new Color(1f, 0.8666667f, 0.1098039f);

                case PaperColor.Purple:
                    return new Color(0.8392157f, 0.5803922f, 0.8666667f);

                case PaperColor.White:
                    return Color.white;
            }
            // Unmatched colours fall back to the Green colour.
            return new Color(0.6980392f, 1f, 0.7490196f);
        }
    }
}
public class KItemStone : KItem
{
    public int level;
    public KItemStone(int tid, string recordStr = null, int count = 0) : base(tid, recordStr, count)
    {
        this.itemType = ItemType.Stone;
        // The level is the id's last two digits, so 1207 gives 7.
        this.level = tid % 100;
    }
    public static int CurrentCountForBuild(KEquipTemplate template)
    {
        int id = IdForEquipLevel(template);
        int cur;
        if (KPlayer.Instance().items.ContainsKey(id))
        {
            cur = KPlayer.Instance().items[id].itemCount;
        }
        else
        {
            cur = 0;
        }
        return cur;
    }

    public static int IdForEquipLevel(KEquipTemplate template)
    {
        return template.stoneId;
    }

    public static int MergeCountForId(int id)
    {
        // Stones use a stride of 1, with the level taken from the last two digits of the id.
        return KItem.MergeableCount(id, 1, id%100);
    }

    public static Dictionary<int, int> MergeMaterialForId(int id, int count)
    {
        return MergeMaterialForId(id, count, 1, id%100);
    }

    public static int StoneForBuild(KEquipTemplate template)
    {
        return template.stoneCount;
    }

}

public class KItemRandom : KItem
{
    public KItemRandom(int tid, string recordStr = null, int count = 0)
        : base(tid, recordStr, count)
    {
        this.itemType = ItemType.Rand;
    }
}

public class KItemRareStone : KItem
{
    public KItemRareStone(int tid, string recordStr = null, int count = 0)
        : base(tid, recordStr, count)
    {
        this.itemType = ItemType.RareStone;
    }
}

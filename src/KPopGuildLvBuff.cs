/*
 * Lists the player's guild level buffs in a fixed attribute order, one two-line row per attribute,
 * and shows +0 for attributes that have no buff.
 */
using UnityEngine;
using LitJson;

public class KPopGuildLvBuff : MonoBehaviour
{
    public UIGrid grid;
    public Font font;

    public void Init()
    {
        // Display order of attribute ids; each id gets exactly one row.
        int[] attri = new[] { 4, 0, 1, 2, 3, 5, 6, 7, 8, 10, 9, 11, 12 };
        bool canadd = false;
        for (int i = 0; i < attri.Length; i++)
        {
            foreach (KBuff buf in KPlayer.Instance().guildLvBuffs)
            {
                // Only the first matching buff is used. break ends the search, and canadd records
                // that a row was added.
                if (buf.attribute == attri[i])
                {
                    string buff_name = "[4e95ff]" + KUtil.GetAttributeKeyText(attri[i]) + "[-]";
                    string buff_add = "+";
                    string buff_value = buf.modifier.flat.Value.ToString();
                    string buff_per;
                    if (buf.modifier.rate.Value == 0)
                    {
                        buff_per = " ";
                    }
                    else
                    {
                        // rate is shown divided by 10 with one decimal, so 25 gives " +2.5%". A
                        // zero rate adds only a space.
                        buff_per = string.Format(" +{0:F1}%", buf.modifier.rate.Value*1.0f/10);
                    }
                    AddLabel(buff_name, buff_add + buff_value + buff_per);
                    canadd = true;
                    break;
                }
            }
            if (!canadd)
            {
                string buff_name = "[4e95ff]" + KUtil.GetAttributeKeyText(attri[i]) + "[-]";
                AddLabel(buff_name, "+0");
            }
            else { canadd = false; }
        }
        grid.Reposition();
    }

    void AddLabel(string text1, string text2)
    {
        // The name label and a value label 20 units below it as its child share font, size and
        // depth, so they move together in the grid.
        GameObject obj1 = NGUITools.AddChild(grid.gameObject);
        UILabel l1 = obj1.AddComponent<UILabel>();
        l1.trueTypeFont = font;
        l1.width = 400;
        l1.height = 50;
        l1.depth = 10;
        l1.fontSize = 18;
        l1.text = text1;
        l1.alignment = NGUIText.Alignment.Left;
        GameObject obj2 = NGUITools.AddChild(obj1.gameObject);
        UILabel l2 = obj2.AddComponent<UILabel>();
        l2.trueTypeFont = l1.trueTypeFont;
        l2.width = l1.width;
        l2.height = l1.height;
        l2.depth = l1.depth;
        l2.fontSize = l1.fontSize;
        l2.text = text2;
        l2.alignment = NGUIText.Alignment.Left;
        l2.transform.localPosition = new Vector3(0, -20, 0);
    }
}

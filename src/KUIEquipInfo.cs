/*
 * Fills an info panel for an equipment piece, an equipment template, or a plain item. Both
 * equipment entry points go through UpdateWithTemplateAttr. It clears container, sets the title,
 * level and rarity colour, and stacks detail rows downward: a type row, one row per nonzero flat
 * or rate attribute, an optional equip-skill row, and a usable-class row for templates with heroId
 * 0. Attribute rows can show a comparison value taken from compareList. The panel's sprite height
 * is set to the height added up along the way; the item view instead shows a description and an
 * optional count at a fixed height.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class KUIEquipInfo : MonoBehaviour
{
    public UILabel title;
    public UILabel upgradeLv;
    public UILabel lv;
    public UISprite split;

    public UILabel description;
    public GameObject pfDetail;

    public GameObject container;

    public void Start()
    {
        int depth = gameObject.GetComponent<UISprite>().depth;
    }

    public void UpdateWithEquipment(KEquipment equip, List<KeyValuePair<int, KAttributeModifier>> compareList = null)
    {
        // level is passed as both the level and the enhance level, so level 3 shows "Name +3" in
        // the title and 3 in lv.
        UpdateWithTemplateAttr(equip.equipTemplate, equip.Attributes, equip.level, compareList, equip.level, equip.equipSkill);
    }

    public void UpdateWithTemplate(KEquipTemplate template, List<KeyValuePair<int, KAttributeModifier>> compareList = null)
    {
        // enhanceLv 0 keeps the title without a "+" suffix, and the level shown comes from
        // template.lv.
        UpdateWithTemplateAttr(template, template.attributes, template.lv, compareList, 0, template.equipSkill);
    }

    private void UpdateWithTemplateAttr(KEquipTemplate template, Dictionary<int, KAttributeModifier> attr, int level, List<KeyValuePair<int, KAttributeModifier>> compareList = null, int enhanceLv = 0, KEquipSkill skill = null)
    {
        EmptyContainer();
        lv.gameObject.SetActive(true);
        description.gameObject.SetActive(false);
        upgradeLv.gameObject.SetActive(true);
        title.text = template.Name + (enhanceLv > 0 ? " +" + enhanceLv : string.Empty);
        upgradeLv.text = string.Empty;
        lv.text = level.ToString();
        if (lv.transform.childCount > 0)
        {
            lv.transform.GetChild(0).GetComponent<UILabel>().text = "LV";
        }
        title.color = KUtil.ColorForRarity(template.rarity);

        // Rows run downward from y -56 in steps of 29 while the height grows by 29 from a base of
        // 40. The skill row moves y by 64 and adds 51. Example: a type row and two attribute rows
        // with no skill give a height of 127.
        int height = 40;
        float startX = -36f;
        float y = -56f;
        List<KeyValuePair<int, KAttributeModifier>> kvList = new List<KeyValuePair<int, KAttributeModifier>>();
		// An attribute with both a flat and a rate value gives two rows, each with only one part
		// nonzero. The rate is divided by 1000, so 150 becomes 0.15.
		foreach (var kv in attr)
		{
			if (kv.Value.flat.Value != 0)
			{
				kvList.Add(new KeyValuePair<int, KAttributeModifier>(kv.Key, new KAttributeModifier(kv.Value.flat.Value, 0)));
			}
			if (kv.Value.rate.Value != 0)
			{
				kvList.Add(new KeyValuePair<int, KAttributeModifier>(kv.Key, new KAttributeModifier(0, kv.Value.rate.Value / 1000.0f)));
			}
		}

		KEquipDetailItem detail = NGUITools.AddChild(container, pfDetail).GetComponent<KEquipDetailItem>();
		detail.InitWithEquipType(template.type);
        detail.gameObject.transform.localPosition = new Vector3(startX, y, 0);
        height += 29;
        y -= 29;
        foreach (var kv in kvList)
        {
            detail = NGUITools.AddChild(container, pfDetail).GetComponent<KEquipDetailItem>();
            if (compareList == null || compareList.Count == 0)
            {
                detail.InitWithPair(kv.Key, kv.Value, null);
            }
            else
            {
                // A row with no compare entry of the same id and kind shows its value alone.
                detail.InitWithPair(kv.Key, kv.Value, null);
                // Each row has only one nonzero part. A zero flat means a rate row, which is
                // matched against compare entries whose flat is zero; otherwise the row is flat
                // and is matched against entries whose rate is zero. The first entry with the same
                // id wins.
                if (kv.Value.flat.Value == 0)
                {
                    foreach (var value in compareList)
                    {
                        if (value.Key == kv.Key && value.Value.flat.Value == 0)
                        {
                            detail.InitWithPair(value.Key, kv.Value, value.Value);
                            break;
                        }
                    }
                }
                else if (kv.Value.rate.Value == 0)
                {
                    foreach (var value in compareList)
                    {
                        if (value.Key == kv.Key && value.Value.rate.Value == 0)
                        {
                            detail.InitWithPair(value.Key, kv.Value, value.Value);
                            break;
                        }
                    }
                }
            }
            detail.gameObject.transform.localPosition = new Vector3(startX, y, 0);
            height += 29;
            y -= 29;
        }
        if (skill != null)
        {
            detail = NGUITools.AddChild(container, pfDetail).GetComponent<KEquipDetailItem>();
            // The second argument tells the skill row whether there is nothing to compare with.
            detail.InitWithEquipSkill(skill, compareList == null || compareList.Count == 0);
            detail.gameObject.transform.localPosition = new Vector3(startX, y + 32 - 23, 0);
            height += 51;
            y -= 64;
        }
        // Only templates with heroId 0 get a row listing who may use them; this row adds nothing
        // to height.
        if (template.heroId == 0)
        {
            detail = NGUITools.AddChild(container, pfDetail).GetComponent<KEquipDetailItem>();
            detail.GetComponent<UILabel>().text = KConfig.Txt("ui_bag_13");
            string targets = string.Empty;
            // Classes are mapped to categories with duplicates dropped. Categories 1 to 3 each
            // have their own text, and any other category uses ui_hero_08. The names are joined
            // with spaces and the trailing space is removed. An empty list, or a first class of 0,
            // shows the ui_bag_14 text instead.
            if (template.classes.Count > 0 && template.classes[0] != 0)
            {
                HashSet<int> uniqHeroSet = new HashSet<int>();
                foreach (var v in template.classes)
                {
                    uniqHeroSet.Add(KHeroTemplate.GetClassCategory(v));
                }

                foreach (var v in uniqHeroSet)
                {
                    if (v == 1)
                    {
                        targets += KConfig.Txt("ui_hero_05") + " ";
                    }
                    else if (v == 2)
                    {
                        targets += KConfig.Txt("ui_hero_06") + " ";
                    }
                    else if (v == 3)
                    {
                        targets += KConfig.Txt("ui_hero_07") + " ";
                    }
                    else
                    {
                        targets += KConfig.Txt("ui_hero_08") + " ";
                    }
                }
                targets = targets.Remove(targets.Length - 1);
            }
            else
            {
                targets = KConfig.Txt("ui_bag_14");
            }
            detail.valueLabel.text = targets;
            detail.gameObject.transform.localPosition = new Vector3(startX, y, 0);
            detail.HideLine();
        }

        UpdateHeight(height);
    }

    private void EmptyContainer()
    {
        for (int i = 0; i < container.transform.childCount; i++)
        {
            // Destroy takes effect only at the end of the frame, so DetachChildren removes the
            // children from container right away, keeping them apart from the new rows.
            UnityEngine.Object.Destroy(container.transform.GetChild(i).gameObject);
        }

        container.transform.DetachChildren();
    }

    public void UpdateWithItem(KItem item, bool showCount = false)
    {
        description.gameObject.SetActive(true);
        upgradeLv.gameObject.SetActive(false);
        EmptyContainer();
        title.color = KUtil.ColorForRarity(0);
        // A null item shows "??" with an empty description. The count appears only when showCount
        // is true and the item is non-null, and it is labelled through lv's first child.
        if (item != null)
        {
            description.text = item.itemMsg;
            title.text = item.itemName;
        }
        else
        {
            title.text = "??";
            description.text = string.Empty;
        }
        if (showCount && item != null)
        {
            lv.gameObject.SetActive(true);
            lv.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("26_count");
            lv.text = item.itemCount.ToString();
        }
        else
        {
            lv.gameObject.SetActive(false);
        }

        UISprite s = gameObject.GetComponent<UISprite>();
        // The item view always uses a fixed height of 150.
        UpdateHeight(150);
    }

    private void UpdateHeight(int height)
    {
        UISprite sprite = gameObject.GetComponent<UISprite>();
        sprite.height = height;
    }
}

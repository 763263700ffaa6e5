/*
 * Turns JSON configuration into equipment templates and server records into owned equipment, and
 * turns both into per-attribute modifiers that are added to or removed from a hero. Templates are
 * built once per id through GetTemplate and cached in KConfig.equipTemplates; each KEquipment then
 * points at its template. Ordinary templates read their attributes from a JSON list, while
 * hero-locked templates (heroId > 0) compute them from the special1/2/3/5 strings at a given
 * level. The modifiers of an owned item are built lazily and then scaled by its enhancement level.
 * Selling and enhancing are coroutines that wait on a server request and change player state only
 * after a 200 response.
 */
using System.Collections.Generic;
using LitJson;

// 模板表：相当于英雄模板表，里面包含装备可成长属性倍率
public class KEquipTempAttrs
{
    // type-装备类型(护手，项链，护具，戒指，鞋子，武器) lv-等级(转生阶级) requiredLv-所需人物等级
    // attribute:attribute-属性类型(力量，敏捷...), attriVar-属性初始值

    public int type;
    public int lv;
    public int requiredLv;
    public int quality;

    /// <summary>
    /// Outer key is the attribute id, parsed from the JSON object key; inner map is name to value
    /// as read from each nested object.
    /// </summary>
    public Dictionary<int, Dictionary<string, int>> attributes;  //<attribute, <attriVar, varMul>>

    public KEquipTempAttrs(LitJson.JsonData json)
    {
        type = KPersist.AsInt(json["type"]);
        lv = KPersist.AsInt(json["lv"]);
        requiredLv = KPersist.AsInt(json["requiredLv"]);

        attributes = new Dictionary<int, Dictionary<string, int>>();
        // Each key of the "attribute" object must parse as an int, or int.Parse throws; every
        // value must itself be a JSON object of integer fields.
        foreach (System.Collections.DictionaryEntry e in (System.Collections.Specialized.IOrderedDictionary)json["attribute"])
        {
            var attTmp = new Dictionary<string, int > ();
            foreach (System.Collections.DictionaryEntry w in (System.Collections.Specialized.IOrderedDictionary)e.Value)
            {
                attTmp.Add((string)w.Key, KPersist.AsInt((LitJson.JsonData)w.Value));
            }
            attributes.Add(int.Parse((string)e.Key), attTmp);
        }

    }
}

public class KEquipTemplate
{
    // 作用：用于表示装备（及其属性）模板
    // 用于装备属性以及基本信息的读取
    public int id;              // id - 装备编号
    public int slot;              // slot - 装备槽位
    public int type;              // type - 装备类型
    public int rarity;             // rarity - 状态（颜色）
    public int lv;               // Lv - 可升级等级
    public List<int> classes;   // class - 适用英雄职业
    public int heroId;              // 锁定英雄
    public int strengthLv;              // strengthLv - 强化等级
    public int price;          // price - 价格
    public string comItem1;      // comItem1 -材料1
    public string comItem2;      // comItem2 -材料2
    public string special1;          // special1 - 特殊属性1
    public string special2;          // special2 - 特殊属性2
    public string special3;          // special3 - 特殊属性3
    public string special4;          // special4 - 特殊词条
    public string special5;          // special5 - 特殊属性5
    public Dictionary<int, KAttributeModifier> attributes; // attributes - 属性列表
    public string icon;
    public string baseIcon;
    public string bgIcon;

    public KEquipSkill equipSkill;
    public int stoneId;
    public int stoneCount;
    public int paperId;
    public int paperCount;

    public bool hide;

    public KEquipTemplate(JsonData json)
    {
        id = KPersist.AsInt(json["id"]);
        slot = KPersist.AsInt(json["slot"]);
        type = KPersist.AsInt(json["type"]);
        rarity = KPersist.AsInt(json["rarity"]);
        lv = KPersist.AsInt(json["Lv"]);
        classes = new List<int>();
        // "class" is either one int or a comma-separated string such as "1,3"; empty entries are
        // skipped, and any other JSON type leaves the list empty.
        if (json["class"].IsInt)
        {
            classes.Add(KPersist.AsInt(json["class"]));
        }
        else if (json["class"].IsString)
        {
            var classStr = json["class"].ToString();
            foreach (var item in classStr.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                classes.Add(int.Parse(item));
            }
        }

        heroId = KPersist.AsInt(json["heroId"]);
        price = KPersist.AsInt(json["price"]);

        strengthLv = KPersist.AsInt(json["strengthLv"]);
        comItem1 = json["comItem1"].ToString();
        comItem2 = json["comItem2"].ToString();
        // The special strings must be assigned before the heroId branch below, because
        // AttributesForSpecialEquip reads them.
        special1 = json["special1"].ToString();
        special2 = json["special2"].ToString();
        special3 = json["special3"].ToString();
        special4 = json["special4"].ToString();
        special5 = json["special5"].ToString();

        if (heroId > 0)
        {
            // Hero-locked templates ignore the "attributes" list and compute their values from the
            // template's own lv. As a side effect this also sets equipSkill from special4.
            attributes = AttributesForSpecialEquip(lv);
        }
        else
        {
            attributes = new Dictionary<int, KAttributeModifier>();
            for (var i = 0; i < json["attributes"].Count; i++)
            {
                var attr = json["attributes"][i];
                int varAttr;
                // A missing attriVar or varMul defaults to 0, so an entry can carry only a flat
                // value or only a rate. Attribute ids repeated in the list make Add throw.
                if (KPersist.ContainsKey(attr, "attriVar"))
                {
                    varAttr = KPersist.AsInt(attr["attriVar"]);
                }
                else
                {
                    varAttr = 0;
                }
                float varAttrMul;
                if (KPersist.ContainsKey(attr, "varMul"))
                {
                    varAttrMul = KPersist.AsFloat(attr["varMul"]);
                }
                else
                {
                    varAttrMul = 0;
                }
                var modifier = new KAttributeModifier(varAttr, varAttrMul);

                attributes.Add(KPersist.AsInt(attr["attribute"]), modifier);
            }
        }

        icon = (heroId == 0) ? string.Format("eq_0_{0}_{1}", type, lv) : string.Format("eq_{0}", id);
        // Rounds lv down to the first level of its block of ten: lv 15 gives (15-1)%10 = 4, so 11;
        // lv 10 gives 1; lv 0 gives 0-(-1) = 1.
        baseIcon = (heroId == 0) ? string.Format("eq_0_{0}_{1}", type, lv - (lv - 1) % 10) : string.Format("eq_{0}", id);
        bgIcon = "eqb_" + rarity;

        // Only a "hide" value of exactly 1 hides the template; an absent key leaves it visible.
        hide = KPersist.ContainsKey(json, "hide") && KPersist.AsInt(json["hide"]) == 1;

        ParseMaterial(comItem1);
        ParseMaterial(comItem2);
    }

    public string Name
    {
        get { return KConfig.Txt("eq_" + id); }
    }

    /// <summary>
    /// Reads "itemId,count". A string without exactly two comma parts is ignored, as is an item
    /// that is neither Paper nor Stone. When comItem1 and comItem2 are the same type, the second
    /// call overwrites the first.
    /// </summary>
    private void ParseMaterial(string str)
    {
        if (!string.IsNullOrEmpty(str))
        {
            var parts = str.Split(new[] { ',' });
            if (parts != null && parts.Length == 2)
            {
                var itemId = int.Parse(parts[0]);
                var count = int.Parse(parts[1]);
                if (KItem.IsItemType(KItem.ItemType.Paper, itemId))
                {
                    paperId = itemId;
                    paperCount = count;
                }
                else if (KItem.IsItemType(KItem.ItemType.Stone, itemId))
                {
                    stoneId = itemId;
                    stoneCount = count;
                }
            }
        }
    }

    // 特殊装备属性增加
    public Dictionary<int, KAttributeModifier> AttributesForSpecialEquip(int level)
    {
        var result = new Dictionary<int, KAttributeModifier>();
        ModifierForSpecialEquip(special1, result, level);
        ModifierForSpecialEquip(special2, result, level);
        ModifierForSpecialEquip(special3, result, level);
        ModifierForSpecialEquip(special5, result, level);
        // The skill is created at level 0 here. KEquipment.BuildEquipSkill builds its own skill at
        // the item's enhancement level.
        if (special4 != null && special4.Length > 0)
        {
            equipSkill = new KEquipSkill(special4, 0);
        }

        return result;
    }

    //AttributesForSpecialEquip方法的子方法，用来处理每个属性
    public void ModifierForSpecialEquip(string str, Dictionary<int, KAttributeModifier> dict, int level)
    {
        // Parses one special string and adds its computed flat value under its attribute id. Two
        // strings with the same attribute id make dict.Add throw.
        int attrId;
        string[] parts;
        if (str == string.Empty)
        {
            return;
        }
        else
        {
            parts = ParseSpecialParams(str, out attrId);
            KAttributeModifier modifier = null;
            // value = ((p0 + p1*(p2 + p3*L))*L + p4) / (p5 + ((L - p6)/p7 + p8)*p9) * p10,
            // truncated to int, where (L - p6)/p7 is integer division. With p =
            // 10,2,3,0.5,5,1,0,2,0,0.5,1 and L = 4: the numerator is (10 + 2*5)*4 + 5 = 85, the
            // denominator is 1 + (2 + 0)*0.5 = 2, and the result is 42.
            int value = (int)(((int.Parse(parts[0]) + int.Parse(parts[1]) * (int.Parse(parts[2]) + float.Parse(parts[3]) * level)) * level + int.Parse(parts[4])) / (int.Parse(parts[5]) + ((level - int.Parse(parts[6])) / int.Parse(parts[7]) + int.Parse(parts[8])) * float.Parse(parts[9])) * float.Parse(parts[10]));

            modifier = new KAttributeModifier(value, 0);
            dict.Add(attrId, modifier);
        }
    }

    /// <summary>
    /// Expects "attrId,...[a,b,...]". The id is the text before the first comma, and the parameters
    /// run from just after the first '[' up to but not including the last character. For "3,[1,2]"
    /// this gives attrId 3 and parts {"1","2"}.
    /// </summary>
    public static string[] ParseSpecialParams(string str, out int attrId)
    {
        attrId = int.Parse(str.Substring(0, str.IndexOf(',')));
        var start = str.IndexOf('[') + 1;
        var inner = str.Substring(start, str.Length - start - 1);

        var parts = inner.Split(new[] { ',' });
        return parts;
    }

    /// <summary>
    /// Builds a template once per id and reuses the cached instance afterwards, so every KEquipment
    /// with the same equipId shares one template object.
    /// </summary>
    public static KEquipTemplate GetTemplate(int templateId)
    {
        var template = (KEquipTemplate)null;
        if (KConfig.equipTemplates.ContainsKey(templateId))
        {
            template = KConfig.equipTemplates[templateId];
        }
        else
        {
            template = new KEquipTemplate(KConfig.equipData[templateId.ToString()]);
            KConfig.equipTemplates.Add(templateId, template);
        }

        return template;
    }

    public int TierPrice()
    {
        // One price step per ten levels: lv 0–9 gives 1000, and lv 25 gives 3000.
        return (lv / 10 + 1) * 1000;
    }

    // 改變材料配置
    void MaterialConfig(string str)
    {
        this.ParseMaterial(str);
    }

    // ######################################################################
    // 方便使用
    // ######################################################################
    public static string[] SpecialAttrAttributeParams(string str, out int attrId)
    {
        return ParseSpecialParams(str, out attrId);
    }

    public static KEquipTemplate GetEquipTemplateWithTemplateId(int templateId)
    {
        return GetTemplate(templateId);
    }


}

// 装备表
// 代表每一件具体的装备，每个英雄可以装备6件装备
// （2017/02/23：即类似于英雄模板与英雄的关系）
public class KEquipment
{
    public enum EquipType
    {
        Helmet = 0,   // 护手
        Necklace,      // 项链
        Armour,      // 防具
        Ring,      // 戒指
        Shoes,        // 靴子
        Weapon,         // 武器
        EquipTypeMax
    }

    // 装备的属性
    public int id;
    public int equipId;
    public int slotPos;
    /// <summary>
    /// Enhancement level. It scales the attribute values through LevelMultiplier and sets the level
    /// of the equipment skill.
    /// </summary>
    public int level;
    /// <summary>
    /// Id of the hero wearing this item; 0 means not worn, which makes ApplyEffect and RemoveEffect
    /// do nothing.
    /// </summary>
    public int heroId;
    public int requiredLv;
    public bool isNew;
    public KEquipSkill equipSkill;
    public EquipType equipType;
    public KEquipTemplate equipTemplate;

    /// <summary>
    /// Built lazily through Attributes and never rebuilt afterwards, so a level change on the same
    /// instance does not change it.
    /// </summary>
    private Dictionary<int, KAttributeModifier> attributes;

    // 从服务器传来更新玩家数据
    public KEquipment(JsonData json)
    {
        id = KPersist.AsInt(json["id"]);
        equipId = KPersist.AsInt(json["equipId"]);
        slotPos = KPersist.AsInt(json["slotPos"]);
        level = KPersist.AsInt(json["level"]);
        heroId = KPersist.AsInt(json["onHero"]);
        requiredLv = KPersist.AsInt(json["requiredLv"]);

        equipTemplate = KEquipTemplate.GetTemplate(equipId);
        // The template's slot number is cast directly to EquipType, so 0 is Helmet and 5 is
        // Weapon.
        equipType = (EquipType)equipTemplate.slot;

        BuildEquipSkill();
    }

    // 赋予全部，用于强化生成一个新装备
    public KEquipment(KEquipment other)
    {
        id = other.id;
        equipId = other.equipId;
        slotPos = other.slotPos;
        heroId = other.heroId;
        equipTemplate = other.equipTemplate;
        equipType = other.equipType;
        requiredLv = other.requiredLv;
        level = other.level;
        equipSkill = other.equipSkill;
    }


    // ==========================================================================================
    public Dictionary<int, KAttributeModifier> Attributes
    {
        get
        {
            if (attributes == null)
            {
                BuildAffectDict();
            }

            return attributes;
        }
    }

    // 创建属性字典：用于人装配新装备时属性修正
    private void BuildAffectDict()
    {
        // 创建该装备的现属性
        attributes = new Dictionary<int, KAttributeModifier>();
        // 如果是专属装备
        if (equipTemplate.heroId > 0)
        {
            // Hero-locked items evaluate the special formulas at requiredLv, not at the template
            // lv. This call also replaces the template's equipSkill.
            var specialAttributes = equipTemplate.AttributesForSpecialEquip(requiredLv);
            foreach (var pair in specialAttributes)
            {
                // Template rates are stored in thousandths: a stored 150 becomes 0.15.
                var modifier = new KAttributeModifier(pair.Value.flat.Value, pair.Value.rate.Value / 1000f);

                if (level > 0)
                {
                    // Level 5 scales by 1.5, so a flat 100 becomes 150. The result is truncated by
                    // the int cast.
                    modifier.flat.Value = (int)(modifier.flat.Value * LevelMultiplier(level));
                    modifier.rate.Value = (int)(modifier.rate.Value * LevelMultiplier(level));
                }

                attributes[pair.Key] = modifier;
            }
        }
        else
        {
            foreach (var pair in equipTemplate.attributes)
            {
                var modifier = new KAttributeModifier(pair.Value.flat.Value, pair.Value.rate.Value / 1000f);

                if (level > 0)
                {
                    modifier.flat.Value = (int)(modifier.flat.Value * LevelMultiplier(level));
                    modifier.rate.Value = (int)(modifier.rate.Value * LevelMultiplier(level));
                }

                attributes[pair.Key] = modifier;
            }
        }
    }

    // ==========================================================================================
    // 技能信息
    public void BuildEquipSkill()
    {
        // Only hero-locked templates with a non-empty special4 get a skill; in every other case
        // equipSkill keeps its current value.
        if (equipTemplate.heroId > 0)
        {
            if (equipTemplate.special4.Length > 0)
            {
                equipSkill = new KEquipSkill(equipTemplate.special4, level);
            }
        }
    }

    // 配置现价格
    public int Cost()
    {
        return equipTemplate.price;
    }
    
    /// <summary>
    /// The request sends a one-item list under "equipList". On a non-200 response nothing local
    /// changes. On success the item leaves the player's equips and gold is set to the server's
    /// total, not incremented. Hero modifiers are not removed here.
    /// </summary>
    public System.Collections.IEnumerator SellRoutine()
    {
        var api = new KConnectorApi();

        var table = new System.Collections.Hashtable();
        var equips = new List<int>();

        const string apiRoute = "logic.bagHandler.sellEquips";

        table["equipList"] = equips;
        equips.Add(id);

        yield return api.Request(apiRoute, table);

        var response = api.LastResponse();
        if (response.code != 200)
        {
            yield break;
        }

        KPlayer.Instance().equips.Remove(id);
        var totalMoney = KPersist.AsLong(response.data["gold"]);
        KPlayer.Instance().gold = totalMoney;
    }

    // 强化
    public System.Collections.IEnumerator Enhance(bool useSoul, System.Action<KEquipment> callback)
    {
        // Captured before the request so the message below can compare the old level with the
        // level the server returns.
        var oldLevel = level;
        var api = new KConnectorApi();
        var table = new System.Collections.Hashtable();

        table["playerEquipId"] = id;
        table["useSoul"] = useSoul ? 1 : 0;

        yield return api.Request("logic.itemHandler.equipUpgradeLevel", table);

        var response = api.LastResponse();
        if (response.code != 200)
        {
            yield break;
        }

        // A new instance is used so its attributes are rebuilt lazily at the new level, while this
        // instance still holds the old values for RemoveEffect to subtract.
        var newEquip = new KEquipment(this);
        newEquip.level = KPersist.AsInt(response.data["newUpgradeLevel"]);
        newEquip.BuildEquipSkill();

        KPlayer.Instance().gold = KPersist.AsLong(response.data["gold"]);
        KPlayer.Instance().soul = KPersist.AsInt(response.data["soul"]);

        if (oldLevel < newEquip.level)
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_build_67"), 0, 255, 0);
        }
        else
        {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_build_68"), 255, 0, 0);
        }

        // The old item is removed first; RemoveEffect clears this.heroId but not newEquip.heroId,
        // which was copied earlier. The copy is then applied, so the hero ends up with only the
        // new-level modifiers and skill.
        if (newEquip.heroId > 0)
        {
            this.RemoveEffect();
            newEquip.ApplyEffect(KPlayer.Instance());
        }

        // Replaces the entry under the same id, so later lookups return the enhanced copy.
        KPlayer.Instance().equips[id] = newEquip;

        if (callback != null)
        {
            callback(newEquip);
        }
    }

    /// <summary>
    /// Adds each modifier to the hero attribute with the same index and skips indexes the hero
    /// lacks. RemoveEffect subtracts the same Attributes dictionary, so both must see the same
    /// level for the totals to cancel out.
    /// </summary>
    public void ApplyEffect(KPlayer player)
    {
        if (heroId > 0)
        {
            var hero = player.heroes[heroId];
            foreach (var pair in Attributes)
            {
                var attribute = hero.GetAttrWithIndex(pair.Key);
                if (attribute != null)
                {
                    attribute.modifier.Add(pair.Value);
                }
            }

            hero.equips.Add(this);
            if (equipSkill != null)
            {
                hero.equipSkills.Add(equipSkill);
            }
        }
    }

    public void RemoveEffect()
    {
        if (heroId > 0)
        {
            // Unlike ApplyEffect, this looks the hero up through KPlayer.Instance() rather than
            // through a passed player.
            var hero = KPlayer.Instance().heroes[heroId];
            foreach (var pair in Attributes)
            {
                var attribute = hero.GetAttrWithIndex(pair.Key);
                if (attribute != null)
                {
                    attribute.modifier.Minus(pair.Value);
                }
            }

            hero.equips.Remove(this);
            if (equipSkill != null)
            {
                hero.equipSkills.Remove(equipSkill);
            }
        }

        // heroId is cleared even when it was already 0, which marks the item as unworn.
        heroId = 0;
    }


    public static double LevelMultiplier(int level)
    {
        // Each level adds 10%: level 0 gives 1.0 and level 3 gives 1.3.
        return 1 + level * 0.1;
    }

    // ===========================================================================
    //给定人物，计算当前装备针对该人物的属性提升的绝对值
    public int AttributeGain(KCharacter hero)
    {
        // For each equipment attribute the hero has, copies the hero's base, flat and rate into
        // the scratch attribute, adds the item's modifier, and sums the change in Total(). All
        // three fields are overwritten on each pass, so nothing carries over between attributes.
        var total = 0;

        var temp = new KAttribute(0, true);
        var equipAttributes = this.Attributes; // 装备属性
        foreach (var pair in equipAttributes)
        {
            var current = hero.GetAttrWithIndex(pair.Key); // 当前人物属性
            if (current == null)
            {
                continue;
            }
            var hasReturn = current.Total();
            temp.baseValue.Value = current.baseValue.Value;
            temp.modifier.flat.Value = current.modifier.flat.Value;
            temp.modifier.rate.Value = current.modifier.rate.Value;

            // The rate is divided by 1000 a second time here, on top of the division already done
            // in BuildAffectDict.
            var modifier = new KAttributeModifier(pair.Value.flat.Value, pair.Value.rate.Value / 1000f);
            temp.modifier.Add(modifier);
            total = total + (temp.Total() - hasReturn);
        }

        return total;
    }

    private void CreateAffectDict()
    {
        this.BuildAffectDict();
    }

    public void UpdateEquipSkill()
    {
        this.BuildEquipSkill();
    }

    public System.Collections.IEnumerator Sell()
    {
        return SellRoutine();
    }

    public void EquipOnEffect(KPlayer player)
    {
        this.ApplyEffect(player);
    }

    public void EquipOffEffect()
    {
        this.RemoveEffect();
    }
}

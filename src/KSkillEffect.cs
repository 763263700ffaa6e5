/*
 * Holds one effect of a skill: targeting rules, hit and crit bonuses, damage and resistance
 * numbers that grow with level, and any buffs. ParseJson reads the fields from a JSON object, then
 * ApplyLv turns the base and growth values into dmgModifier and resModifier for a level and passes
 * that level on to the buffs. A field is replaced only when its key is present and not null, so
 * the initializer defaults stay otherwise (chance 1, opponentTarget true, targetType 1, targetPos
 * 2, targetSel 2).
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using LitJson;

public class KSkillEffect
{
    public float interval;
    public bool opponentTarget = true;

    public float chance = 1;
    public int precondition;
    public int preconVar;
    public bool sameTarget;
    public int targetType = 1;
    public int targetPos = 2;
    public int targetSel = 2;
    public int targetSelVar;
    public bool excludePre;

    public int skillId; // parent skill's id
    public int addCriChance;
    public int addHitRate;
    public float dmgMul;
    public float dmgMulGro;
    public int dmgInc;
    public float dmgIncGro;
    public int extraDmg;
    public int debAddDmg;
    public float debAddDmgMul;
    public float[] eachEnemyMul;
    public float resMul;
    public float resMulGro;
    public int resInc;
    public float resIncGro;
    public KBuff[] buffs;
    public KAttributeModifier dmgModifier; // attack increment
    public KAttributeModifier resModifier; // resistant increment
    public int hitEId;

    public KSkillEffect(int skillId)
    {
        this.skillId = skillId;
    }

    public void ParseJson(JsonData data, int lv)
    {
        IDictionary dict = (IDictionary)data;

        if (dict.Contains("interval") && data["interval"] != null)
            interval = KPersist.AsFloat(data["interval"]);
        if (dict.Contains("opponentTarget") && data["opponentTarget"] != null)
            opponentTarget = KPersist.AsBool(data["opponentTarget"]);

        if (dict.Contains("chance") && data["chance"] != null)
            chance = KPersist.AsFloat(data["chance"]);
        if (dict.Contains("precondition") && data["precondition"] != null)
            precondition = KPersist.AsInt(data["precondition"]);
        if (dict.Contains("preconVar") && data["preconVar"] != null)
            preconVar = KPersist.AsInt(data["preconVar"]);
        if (dict.Contains("sameTarget") && data["sameTarget"] != null)
            sameTarget = KPersist.AsBool(data["sameTarget"]);

        // targetType also has to be a JSON integer; any other value leaves the default of 1.
        if (dict.Contains("targetType") && data["targetType"] != null && data["targetType"].IsInt)
            targetType = KPersist.AsInt(data["targetType"]);
        if (dict.Contains("targetPos") && data["targetPos"] != null)
            targetPos = KPersist.AsInt(data["targetPos"]);
        if (dict.Contains("targetSel") && data["targetSel"] != null)
            targetSel = KPersist.AsInt(data["targetSel"]);
        if (dict.Contains("targetSelVar") && data["targetSelVar"] != null)
            targetSelVar = KPersist.AsInt(data["targetSelVar"]);
        if (dict.Contains("excludePre") && data["excludePre"] != null)
            excludePre = KPersist.AsBool(data["excludePre"]);

        if (dict.Contains("dmgMul") && data["dmgMul"] != null)
            dmgMul = KPersist.AsFloat(data["dmgMul"]);
        if (dict.Contains("dmgMulGro") && data["dmgMulGro"] != null)
            dmgMulGro = KPersist.AsFloat(data["dmgMulGro"]);
        if (dict.Contains("dmgInc") && data["dmgInc"] != null)
            dmgInc = KPersist.AsInt(data["dmgInc"]);
        if (dict.Contains("dmgIncGro") && data["dmgIncGro"] != null)
            dmgIncGro = KPersist.AsFloat(data["dmgIncGro"]);
        if (dict.Contains("extraDmg") && data["extraDmg"] != null)
            extraDmg = KPersist.AsInt(data["extraDmg"]);

        if (dict.Contains("addCriChance") && data["addCriChance"] != null)
            addCriChance = KPersist.AsInt(data["addCriChance"]);
        if (dict.Contains("addHitRate") && data["addHitRate"] != null)
            addHitRate = KPersist.AsInt(data["addHitRate"]);

        if (dict.Contains("debAddDmg") && data["debAddDmg"] != null)
            debAddDmg = KPersist.AsInt(data["debAddDmg"]);
        if (dict.Contains("debAddDmgMul") && data["debAddDmgMul"] != null)
            debAddDmgMul = KPersist.AsFloat(data["debAddDmgMul"]);

        // The value is read as text and handed to SetEachEnemyMul, which expects three
        // comma-separated numbers.
        if (dict.Contains("eachEnemyMul") && data["eachEnemyMul"] != null)
            SetEachEnemyMul(data["eachEnemyMul"].ToString());

        if (dict.Contains("resMul") && data["resMul"] != null)
            resMul = KPersist.AsFloat(data["resMul"]);
        if (dict.Contains("resMulGro") && data["resMulGro"] != null)
            resMulGro = KPersist.AsFloat(data["resMulGro"]);
        if (dict.Contains("resInc") && data["resInc"] != null)
            resInc = KPersist.AsInt(data["resInc"]);
        if (dict.Contains("resIncGro") && data["resIncGro"] != null)
            resIncGro = KPersist.AsFloat(data["resIncGro"]);

        if (dict.Contains("hitEId") && data["hitEId"] != null)
            hitEId = KPersist.AsInt(data["hitEId"]);

        // This runs after every growth field is read so the modifiers use the parsed values; buffs
        // built below load their own level from LoadData.
        ApplyLv(lv);

        if (data["buffs"] != null && data["buffs"].Count > 0) {
            buffs = new KBuff[data["buffs"].Count];
            for (int i = 0; i < data["buffs"].Count; ++i) {
                buffs[i] = new KBuff(skillId);
                buffs[i].LoadData(data["buffs"][i], lv);
            }
        }
    }

    public void ApplyLv(int lv)
    {
        // A level of zero or below leaves both modifiers untouched. Worked example at lv 3 with
        // dmgInc 10, dmgIncGro 2.5, dmgMul 1.2 and dmgMulGro 0.1: the increment is (int)(10 + 2 *
        // 2.5) = 15 and the multiplier is 1.2 + 2 * 0.1 = 1.4. The resistance modifier uses the
        // same formula with the res fields.
        if (lv > 0) {
            dmgModifier = new KAttributeModifier((int)(dmgInc + (lv - 1) * dmgIncGro), dmgMul + (lv - 1) * dmgMulGro);
            resModifier = new KAttributeModifier((int)(resInc + (lv - 1) * resIncGro), resMul + (lv - 1) * resMulGro);
            if (buffs != null) {
                foreach (KBuff bf in buffs)
                    bf.ApplyLevel(lv);
            }
        }
    }

    /// <summary>
    /// Reads the modifier that ApplyLv builds, so it depends on ApplyLv having run with a positive
    /// level.
    /// </summary>
    public bool HasDamageModifier()
    {
        return dmgModifier.IsActive();
    }

    public bool HasResistModifier()
    {
        return resModifier.IsActive();
    }

    public void SetEachEnemyMul(string str)
    {
        // An empty string keeps any earlier eachEnemyMul.
        if (str == string.Empty)
            return;

        string[] eachEnemyStr = Regex.Split(str, ",", RegexOptions.IgnoreCase);

        // The first three parts are used: "2,1.5,0.5" gives [2, 1.5, 0.5]. The first part goes
        // through int.Parse, so it must be a whole number.
        eachEnemyMul = new float[3];
        eachEnemyMul[0] = int.Parse(eachEnemyStr[0]);
        eachEnemyMul[1] = float.Parse(eachEnemyStr[1]);
        eachEnemyMul[2] = float.Parse(eachEnemyStr[2]);
    }

    /// <summary>
    /// InitWithJson, UpdateWithLv and parseEachEnemyMul only forward to ParseJson, ApplyLv and
    /// SetEachEnemyMul.
    /// </summary>
    public void InitWithJson(JsonData data, int lv)
    {
        this.ParseJson(data, lv);
    }

    public void UpdateWithLv(int lv)
    {
        this.ApplyLv(lv);
    }

    public void parseEachEnemyMul(string str)
    {
        this.SetEachEnemyMul(str);
    }
}

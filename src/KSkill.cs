/*
 * Base for skills: the display name and description are looked up in KConfig text by skill id, and
 * each subclass formats the description. Level changes go through SetLv, which LvUp calls, so a
 * subclass can override either one.
 */
using UnityEngine;
using LitJson;

public abstract class KSkill
{
    public int id;
    public int lv;
    public int templateLv; // template-level
    public int iconId;

    // accessors

    public virtual string Name
    {
        get
        {
            string r = KConfig.Txt("sk_" + id);
            return r;
        }
    }

    public virtual string Description
    {
        get
        {
            string r = KConfig.Txt("skd_" + id);
            // The raw text for key "skd_" + id is passed through the subclass's FormatDescription
            // before it is returned.
            return FormatDescription(r);
        }
    }

    // methods

    public virtual void LvUp(int lv)
    {
        SetLv(lv);
    }

    public virtual void SetLv(int lv)
    {
        this.lv = lv;
    }

    protected abstract string FormatDescription(string arg);

    protected KSkill()
    {

    }
}

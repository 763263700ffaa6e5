/*
 * Fills the guild activity log from a JSON array. Each record becomes one label in a scrolling
 * grid, showing how long ago it happened and a localized sentence chosen by its content type.
 * InitWithJson parses the records and builds the text, CreateLabel builds each row with its
 * background, and Open lifts the scroll panel above the popup. InitWithJson must run before Open,
 * since it is what assigns scroll.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using LitJson;

public class KPopGuildLog : KUIPopup {

    public UIGrid grid;
    private UIScrollView scroll;
    public Font font;
    public UIAtlas outbox;
	public void InitWithJson (JsonData data) {
        // Sets the culture of the language before the record times below are parsed.
        KConfig.SetCultureInfo();
        scroll = grid.gameObject.transform.parent.gameObject.GetComponent<UIScrollView>();
        
        Dictionary<string, List<JsonData>> dateToJsonList = new Dictionary<string, List<JsonData>>();
        if(data!=null && data.IsArray && data.Count > 0){
            for (int i=0; i<data.Count; ++i) {
                // recordTime is parsed under the culture set above, and its age in whole minutes
                // is measured against server time.
                DateTime recordTime = DateTime.Parse(data[i]["recordTime"].ToString());
                JsonData b = data[i];
                string time = null;
                int diffminute = (int)(KUtil.NowServerDateTime() - recordTime).TotalMinutes;
                // Ages up to 60 minutes show minutes, at least 1, so 0 or a negative age shows 1.
                // Under a day shows whole hours, e.g. 135 becomes 2. A day or more shows whole
                // days, e.g. 3000 becomes 2.
                if (diffminute <= 60)
                {
                    time = Math.Max(1, diffminute ) + KConfig.Txt("ui_raid_44");
                }else if(diffminute > 60 && diffminute < 24 * 60){
                    time = (diffminute/60) + KConfig.Txt("40_hr");
                }else{
                    time = (diffminute/24/60) + KConfig.Txt("42_dy");
                }
                // The row is created before the type is checked, so every record adds one child to
                // the grid. A type not listed below leaves its label empty.
                UILabel l = CreateLabel();
                // Each case picks a text template and fills it with the time first, then names,
                // roles from KGuild.StringForRole and other fields, in the order that template
                // expects.
                switch (KPersist.AsInt(b["content"]["type"]))
                {
                    case 1:
                        l.text = string.Format(KConfig.Txt("ui_guild_56"),time, KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])), b["content"]["myName"].ToString());
                        break;
                    case 2:
                        // A record naming a raid missing from KConfig.raidBoss keeps its row
                        // hidden, and continue moves on to the next record.
                        if (!KConfig.raidBoss.ContainsKey(KPersist.AsInt(b["content"]["raidId"])))
                        {
                            l.gameObject.SetActive(false);
                            continue;
                        }
                        string stageName = KConfig.raidBoss[KPersist.AsInt(b["content"]["raidId"])].name;
                        l.text = string.Format(KConfig.Txt("ui_guild_57"), time, KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])), b["content"]["myName"].ToString(), stageName);
                        break;
                    case 3:
                        l.text = string.Format(KConfig.Txt("ui_guild_58"),time, KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])), b["content"]["myName"].ToString());
                        break;
                    case 4:
                        l.text = string.Format(KConfig.Txt("ui_guild_59"), time, KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])), b["content"]["myName"].ToString(), b["content"]["oName"].ToString());
                        break;
                    case 5:
                        l.text = string.Format(KConfig.Txt("ui_guild_60"), time, b["content"]["myName"].ToString());
                        break;
                    case 6:
                        l.text = string.Format(KConfig.Txt("ui_guild_61"),time, b["content"]["myName"].ToString(), b["content"]["oName"].ToString(), KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])));
                        break;
                    case 7:
                        l.text = string.Format(KConfig.Txt("ui_guild_62"), time, KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])), b["content"]["myName"].ToString(), b["content"]["oName"].ToString(), KGuild.StringForRole(KPersist.AsInt(b["content"]["oPrivileges"])));
                        break;
                    case 8:
                        l.text = string.Format(KConfig.Txt("ui_guild_63"), time, KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])), b["content"]["myName"].ToString(), b["content"]["oName"].ToString());
                        break;
                    case 9:
                        l.text = string.Format(KConfig.Txt("ui_guild_64"), time, b["content"]["myName"].ToString());
                        break;
                    case 10:
                        l.text = string.Format(KConfig.Txt("ui_guild_65"), time, KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])), b["content"]["myName"].ToString());
                        break;
                    case 11:
                        l.text = string.Format(KConfig.Txt("ui_guild_66"), time, KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])), b["content"]["myName"].ToString());
                        break;
                    case 12:
                        // Types 12 and 13 also add a grade name resolved by KGuildDiscoveryTools.
                        l.text = string.Format(KConfig.Txt("ui_guild_156"), time, KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])), b["content"]["myName"].ToString(), KGuildDiscoveryTools.GetNameForGrade(KPersist.AsInt(b["content"]["gradeId"])));
                        break;
                    case 13:
                        l.text = string.Format(KConfig.Txt("ui_guild_157"), time, KGuild.StringForRole(KPersist.AsInt(b["content"]["myPrivileges"])), b["content"]["myName"].ToString(), KGuildDiscoveryTools.GetNameForGrade(KPersist.AsInt(b["content"]["gradeId"])));
                        break;
                }
            }
            // Reposition runs only when there were records, while the scroll view is reset in both
            // cases.
            grid.Reposition();
        }
        scroll.ResetPosition();
	}

    UILabel CreateLabel()
    {
        // Each row is a 650x50 left-aligned label at depth 10 that shrinks long text. Its
        // background sprite sits at depth 9 behind it, shifted 5 to the left. The drag component
        // lets a row scroll the list.
        GameObject obj = NGUITools.AddChild(grid.gameObject);
        UILabel l = obj.AddComponent<UILabel>();
        l.trueTypeFont = font;
        l.width = 650;
        l.height = 50;
        l.depth = 10;
        l.fontSize = 25;
        l.alignment = NGUIText.Alignment.Left;
        l.overflowMethod = UILabel.Overflow.ShrinkContent;
        GameObject o = NGUITools.AddChild(obj);
        UISprite s = NGUITools.AddSprite(o, outbox, "UI_Bg_9");
        s.depth = 9;
        s.width = l.width;
        s.height = l.height;
        s.transform.localPosition = new Vector3(-5, 0, 0);
        obj.AddComponent<UIDragScrollView>().scrollView = scroll;
        return l;
    }

    public override void Open()
    {
        base.Open();
        // Puts the scroll panel one depth above the popup so the rows draw on top.
        scroll.gameObject.GetComponent<UIPanel>().depth = Depth+1;
    }

}

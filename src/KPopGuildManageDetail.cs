/*
 * Builds one popup that serves several guild management screens, chosen by GuildManageType:
 * setting the level requirement, handling applications, assigning posts, kicking members and the
 * chairman options. InitWithType shows the matching container and fills it from the JsonData it
 * receives. Member rows are KUIGuildMemberItem instances; each gets callbacks that lead to the
 * ignore, pass or kick coroutines here. Each coroutine sends a guildHandler request, then updates
 * the player's local guild data. It also removes the handled row and repositions the grid. The
 * requirement screen uses an input limited to digits, two mutually exclusive check marks and
 * setRequirement to save.
 */
using System.Collections;
using System.Collections.Generic;
using System;
using UnityEngine;
using LitJson;

public class KPopGuildManageDetail : KUIPopup {
    public GameObject reqContainer;
    public GameObject applyContainer;
    public GameObject assignContainer;
    public GameObject kickContainer;
    public GameObject chairmanContainer;
    public UILabel titleLabel;
    public UILabel reqLabel1Left;
    public UILabel reqLabel1Right;
    public UILabel reqLabel2;
    public UILabel cancelLabel;
    public UILabel confirmLabel;
    public UILabel chairmanSelect;
    public UILabel selectButtonLabel;
    public UILabel dismissLabel;
    public UISprite checkMark1;
    public UISprite checkMark2;
    public UIInput input;
    public GameObject pfMemberItem;
    public UIScrollView applyScroll;
    public UIGrid applyGrid;
    public GameObject pfSelectChairman;
    public UIScrollView assignScroll;
    public UIGrid assignGrid;
    public UILabel memberLabel;
    /// <summary>
    /// The ordinal doubles as an index into containers, which has five entries. Only the first five
    /// values can be passed to InitWithType.
    /// </summary>
    public enum GuildManageType {
        RequirementMange,
        ApplyManage,
        AssignManage,
        KickManage,
        ChairmanManage,
        SelectChairman,
        ShowMembers
    }
    /// <summary>
    /// Rebuilt on each InitWithType call in enum order, so containers[(int)type] is the panel for
    /// that type.
    /// </summary>
    GameObject[] containers;
    /// <summary>
    /// Holds the row chosen in KickClicked until the argument-less KickConfirm callback runs.
    /// </summary>
    KUIGuildMemberItem kickItem;

    public void InitWithType(GuildManageType type, JsonData data = null) {
        KGuild guild = KPlayer.Instance().guild;
        input.keyboardType = UIInput.KeyboardType.NumberPad;

        // Kick mode reuses the apply container, along with its grid and scroll view, so index 3
        // activates the same object as ApplyManage.
        kickContainer = applyContainer;
        containers = new GameObject[] { reqContainer, applyContainer, assignContainer, kickContainer, chairmanContainer };
        // Every panel is hidden first, so only the selected one stays visible.
        for (int i = 0; i < containers.Length; i++) {
            containers[i].SetActive(false);
        }

        containers[(int)type].SetActive(true);
        cancelLabel.text = KConfig.Txt("24_cancel");
        confirmLabel.text = KConfig.Txt("23_confirm");
        switch (type) {
            case GuildManageType.RequirementMange:
                titleLabel.text = KConfig.Txt("ui_guild_67");
                reqLabel1Right.text = KConfig.Txt("ui_guild_141");
                reqLabel2.text = KConfig.Txt("ui_guild_77");
                
                // The field shows thresholdLv modulo 1000, or 1 when that is zero. For example, 35
                // shows "35", while 0 and 1000 both show "1".
                input.value = (guild.thresholdLv % 1000 != 0 ? guild.thresholdLv % 1000 : 1).ToString(); 
                // A threshold of 1 or more ticks the first box, exactly 0 ticks the second, and a
                // negative value ticks neither.
                checkMark1.gameObject.SetActive(guild.thresholdLv >= 1);
                checkMark2.gameObject.SetActive(guild.thresholdLv == 0);
                // The validator filters each typed character; the change and submit handlers are
                // bound by method name.
                input.onValidate = OnInputValidate;
                input.onChange.Add(new EventDelegate(this, "OnChange"));
                input.onSubmit.Add(new EventDelegate(this, "OnSubmit"));
                break;
            case GuildManageType.ApplyManage:
                titleLabel.text = KConfig.Txt("ui_guild_68");
                // create applyarrays
                if (data != null && data.IsArray && data.Count > 0) {
                    for (int i = 0; i < data.Count; i++) {
                        KUIGuildMemberItem item = NGUITools.AddChild(applyGrid.gameObject, pfMemberItem).GetComponent<KUIGuildMemberItem>();
                        // The first callback handles ignoring an application and the second
                        // handles accepting it.
                        item.InitWithJson(data[i], GuildManageType.ApplyManage, IgnoreApplyClicked, PassApplyClicked);
                        // Dragging on a row then scrolls the list instead of being swallowed by
                        // the row.
                        item.gameObject.AddComponent<UIDragScrollView>().scrollView = applyScroll;

                    }
                    applyGrid.Reposition();

                }
                break;

            case GuildManageType.AssignManage:
                titleLabel.text = KConfig.Txt("ui_guild_69");
                // Shows how many vice and elder posts are filled against the caps for the guild's
                // level.
                UpdateMemberCount();
                if (data != null && data.IsArray && data.Count > 0) {
                    for (int i = 0; i < data.Count; i++) {
                        KUIGuildMemberItem item = NGUITools.AddChild(assignGrid.gameObject, pfMemberItem).GetComponent<KUIGuildMemberItem>();
                        item.InitWithJson(data[i], GuildManageType.AssignManage, null, null) ;

                        item.gameObject.AddComponent<UIDragScrollView>().scrollView = assignScroll;
                    }
                    // Alphabetic sorting orders the rows by GameObject name when the grid
                    // repositions.
                    assignGrid.sorting = UIGrid.Sorting.Alphabetic;
                    assignGrid.Reposition();

                }
                break;
            case GuildManageType.KickManage:
                titleLabel.text = KConfig.Txt("ui_guild_70");
                if (data != null && data.IsArray && data.Count > 0) {
                    for (int i = 0; i < data.Count; i++) {
						
                        // A member is listed only when their privileges value is greater than the
                        // player's guildPosition. With guildPosition 2, a member at 3 is listed;
                        // members at 2 or 1 are not.
                        if (KPersist.AsInt(data[i]["privileges"]) > KPlayer.Instance().guildPosition) {
                            KUIGuildMemberItem item = NGUITools.AddChild(applyGrid.gameObject, pfMemberItem).GetComponent<KUIGuildMemberItem>();
                            item.InitWithJson(data[i], GuildManageType.KickManage, KickClicked, null);
                            item.gameObject.AddComponent<UIDragScrollView>().scrollView = applyScroll;
                        }
                    }
                    applyGrid.sorting = UIGrid.Sorting.Alphabetic;
                    applyGrid.Reposition();

                }
                break;
            case GuildManageType.ChairmanManage:
                titleLabel.text = KConfig.Txt("ui_guild_71");
                chairmanSelect.text = KConfig.Txt("ui_guild_78");
                selectButtonLabel.text = KConfig.Txt("ui_guild_79");
                dismissLabel.text = KConfig.Txt("ui_guild_80");
                break;
        }
    }

    public override void Open() {
        base.Open();
        // Both list panels are set one level above the popup, so the rows draw over its
        // background.
        assignScroll.GetComponent<UIPanel>().depth = applyScroll.GetComponent<UIPanel>().depth = Depth + 1;
    }

    public void SelectNextClicked() {
        // Same successor picker as the manage popup, opened with the member list from
        // SearchMember.
        StartCoroutine(KPlayer.Instance().guild.SearchMember((JsonData data) => {
            KPopSelectChairman manageDetail = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfSelectChairman).GetComponent<KPopSelectChairman>();
            manageDetail.InitWithJson(data);
            manageDetail.Open();
        }));
    }

    public void DismissClicked() {
        KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_81"), true, this, "DismissConfirm", null);
    }

    void DismissConfirm() {
        StartCoroutine(dismissGuild());
    }

    /// <summary>
    /// Follows the same dissolve flow as the manage popup: code 22020 gets a message, and on 200
    /// the local guild is cleared and the page reset.
    /// </summary>
    IEnumerator dismissGuild() {

        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.dissolve", null);
        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code == 22020) {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_124"), false, null, null, null);
            yield break;
        }
        if (rs.code != 200) {
            yield break;
        }
        KPlayer.Instance().guild = null;
        KPlayer.Instance().guildId = 0;
        KMainUI.ClearPopups();
        (KUIPage.navigator.Peek() as KPageGuild).InitPage(KPageGuild.ShowType.Index);

    }

    /// <summary>
    /// The type code decides the action: 1 ignores the application and 0 accepts it.
    /// </summary>
    void IgnoreApplyClicked(KUIGuildMemberItem item) {
        StartCoroutine(passApply(item, 1));
    }

    void PassApplyClicked(KUIGuildMemberItem item) {
        StartCoroutine(passApply(item, 0));
    }

    void KickClicked(KUIGuildMemberItem item) {
        kickItem = item;
        KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_82"), true, this, "KickConfirm", null);
    }

    void KickConfirm() {
        StartCoroutine(fireGuildPlayer(kickItem));
    }

    public void UpdateMemberCount() {
        KGuild g = KPlayer.Instance().guild;
        // The format arguments, in order, are the vice count, the vice cap for the level, the
        // elder count and the elder cap.
        memberLabel.text = string.Format(KConfig.Txt("ui_guild_122"), g.viceCount, g.ViceChairmanMaxCount(g.lv), g.elderCount, g.ElderMaxCount(g.lv));
                                         
    }

    /// <summary>
    /// On failure only a message is shown and the row stays. On success the member count drops by
    /// one and the row is removed.
    /// </summary>
    IEnumerator fireGuildPlayer(KUIGuildMemberItem item) {
        Hashtable p = new Hashtable();
        p["playerId"] = (item.id);
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.fireGuildPlayer", p);
        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code != 200) {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_123"), 0, 0, 0);
            yield break;
        }
        KPlayer.Instance().guild.personNumber--;
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_49"), 0, 0, 0);
        // Destroy takes effect only at the end of the frame. Detaching first keeps the row out of
        // the grid's children when Reposition lays them out.
        item.transform.parent = null;
        Destroy(item.gameObject);

        applyGrid.Reposition();
    }

    IEnumerator passApply(KUIGuildMemberItem item, int type) {
        // Only accepting is checked against the local cap of 50 members, and that check runs
        // before any request. Ignoring always goes to the server.
        if (type == 0) {
            if (KPlayer.Instance().guild.personNumber >= 50) {
                KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_121"), false, null, null, null);
            yield break;
            }

        }
        Hashtable p = new Hashtable();
        p["playerId"] = (item.id);
        p["type"] = type;
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.dealWithApply", p);
        KResponse<JsonData> rs = api.LastResponse();
        // Code 22012 shows the same message as the local cap check, and the row stays.
        if (rs.code == 22012) {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_121"), false, null, null, null);
            yield break;
        }
        // These two codes show a notice and remove the row without changing the member count.
        if (rs.code == 22000 || rs.code == 22014) {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_83"), 0, 0, 0);
            item.transform.parent = null;
            Destroy(item.gameObject);
            applyGrid.Reposition();
            yield break;
        }


        if (rs.code == 200) {
            // On 200, delete equal to 1 removes the row and takes the member count from the server
            // when it is sent. Any other delete value shows only a notice, and a missing key does
            // nothing.
            if (rs.data != null && rs.data.IsObject && KPersist.ContainsKey(rs.data, "delete")) {
                if (KPersist.AsInt(rs.data["delete"]) == 1) {
                    KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_49"), 0, 0, 0);
                    if (KPersist.ContainsKey(rs.data, "personNumber")) {
                        KPlayer.Instance().guild.personNumber = KPersist.AsInt(rs.data["personNumber"]);
                    }
                    item.transform.parent = null;

                    Destroy(item.gameObject);
                    applyGrid.Reposition();


                } else {
                    KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_83"), 0, 0, 0);
                }

            }
        }
    }

    public void CheckBoxClicked() {
        // Both marks flip together, so after Init set exactly one of them, they stay opposite.
        checkMark1.gameObject.SetActive(!checkMark1.gameObject.activeSelf);
        checkMark2.gameObject.SetActive(!checkMark2.gameObject.activeSelf);
    }

    public void ConfirmClicked() {
        StartCoroutine(setRequirement());
    }

    /// <summary>
    /// Saves the level requirement: a number from the input when the first box is ticked, otherwise
    /// 0.
    /// </summary>
    IEnumerator setRequirement() {
        int tmp = 0;
        // An empty field counts as "1" before it is parsed.
        if (input.value == string.Empty) {
            input.value = "1";
        }
        if (checkMark1.gameObject.activeSelf) {
            bool isNumber = int.TryParse(input.value, out tmp);
            if (isNumber) {
                // Zero is rejected with its own message, and text that does not parse gets a
                // different one.
                if (tmp == 0) {
                    KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_84"), false, null, null, null);
                    yield break;
                }
                
            }
            else{
             	KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_85"), false, null, null, null);
                    yield break;
            }
            
        } else if (checkMark2.gameObject.activeSelf) {
            tmp = 0;
        }
        Hashtable p = new Hashtable();
        p["level"] = (tmp);
        // An unchanged value skips the request. For example, with a threshold of 20 and input
        // "20", only the notice shows and the popup closes.
        if (KPlayer.Instance().guild.thresholdLv == tmp) {
            KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_86"), 0, 0, 0);
            KUIPopup.CloseTop();
            yield break;
        }

        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.setThresholdLv", p);
        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code != 200) {
            yield break;
        }
        // The local threshold changes only after the server returns 200.
        KPlayer.Instance().guild.thresholdLv = tmp;
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_86"), 0, 0, 0);
        KUIPopup.CloseTop();
    }

    public override void Close() {
        base.Close();
        if (KPlayer.Instance().guildId != 0) {
            (KUIPage.navigator.Peek() as KPageGuild).UpdateIndexInfo();
        }
    }

    /// <summary>
    /// Returning (char)0 makes the input reject the character, so only 0 to 9 can be typed.
    /// </summary>
    char OnInputValidate(string text, int charIndex, char addedChar) {
        if (addedChar < '0' || addedChar > '9') {
            return (char)0;
        }
        return addedChar;
    }

    /// <summary>
    /// Clamps the value to 1..80 on submit: "95" becomes "80", "0" becomes "1", and text that does
    /// not parse becomes "1".
    /// </summary>
    void OnSubmit() {
        int result;
        if (int.TryParse(input.value, out result)) {
            input.value = Math.Max(1, Math.Min(result, 80)).ToString();
        } else {
            input.value = "1";
        }
    }

    /// <summary>
    /// Uses the same clamp as OnSubmit, but text that does not parse empties the field so it can be
    /// cleared while typing. setRequirement later treats empty as "1".
    /// </summary>
    void OnChange() {
        int result;
        if (int.TryParse(input.value, out result)) {
            input.value = Math.Max(1, Math.Min(result, 80)).ToString();
        } else {
            input.value = string.Empty;
        }
    }
}

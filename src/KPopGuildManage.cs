/*
 * Builds the guild management popup. Init sets each button's label from config text and enables
 * each button according to the player's guild authorities. It also shows dismiss and select-next
 * for the chairman, or quit for everyone else. Most buttons open a KPopGuildManageDetail, made
 * from pfManageDetail under the UI root, in a chosen mode; the apply, assign and kick modes first
 * fetch their data through a server request or the guild's SearchMember coroutine. Quit and
 * dismiss ask for confirmation first, then send a request and, on success, reset the guild page on
 * top of the navigator. Closing refreshes that page's index info while the player still has a
 * guild.
 */
using System.Collections;
using UnityEngine;
using LitJson;

public class KPopGuildManage : KUIPopup {
    public UIButton requireBtn;
    public UIButton applyBtn;
    public UIButton assignBtn;
    public UIButton kickBtn;
    public UIButton dismissBtn;
    public UIButton selectNextBtn;
    public UIButton quitBtn;
    /// <summary>
    /// Prefab for every detail popup opened here; each click adds a new instance under the UI root.
    /// </summary>
    public GameObject pfManageDetail;
    public GameObject pfSelectChairman;

    public override void Init() {
        base.Init();
        // Each button's text label is expected to be its first child; selectNextBtn carries a
        // second label at child 1.
        requireBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_67");
        applyBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_68");
        assignBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_69");
        kickBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_70");
        quitBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_72");
        selectNextBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_78");
        selectNextBtn.transform.GetChild(1).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_79");
        dismissBtn.transform.GetChild(0).GetComponent<UILabel>().text = KConfig.Txt("ui_guild_80");

        // Only isEnabled is set, so buttons stay visible but greyed out. Kick needs any one of the
        // three kick/assign authorities, while assign needs only the vice or elder one.
        applyBtn.isEnabled = KGuild.PlayerHaveAuthority(KGuild.Authority.HandleApply);
        kickBtn.isEnabled = KGuild.PlayerHaveAuthority(KGuild.Authority.KickAssginVice) ||
                            KGuild.PlayerHaveAuthority(KGuild.Authority.KickAssginMember) ||
                            KGuild.PlayerHaveAuthority(KGuild.Authority.KickAssginElder);
        assignBtn.isEnabled = KGuild.PlayerHaveAuthority(KGuild.Authority.KickAssginVice) ||
                              KGuild.PlayerHaveAuthority(KGuild.Authority.KickAssginElder);
        requireBtn.isEnabled = KGuild.PlayerHaveAuthority(KGuild.Authority.SetRequirements);
		
		// Exactly one branch runs, so the chairman never sees quit and other members never see
		// dismiss or select-next.
		if (KPlayer.Instance().guild.chairmanId == KPlayer.Instance().id) {
			dismissBtn.gameObject.SetActive (true);
			selectNextBtn.gameObject.SetActive (true);
			quitBtn.gameObject.SetActive (false);
		} else {
			dismissBtn.gameObject.SetActive (false);
			selectNextBtn.gameObject.SetActive (false);
			quitBtn.gameObject.SetActive (true);
		}
    }

    public void RequireClicked() {
        // No data is passed; the requirement mode reads the current threshold from the player's
        // guild itself.
        KPopGuildManageDetail manageDetail = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfManageDetail).GetComponent<KPopGuildManageDetail>();
        manageDetail.InitWithType(KPopGuildManageDetail.GuildManageType.RequirementMange);
        manageDetail.Open();
    }

    public void ApplyClicked() {
        StartCoroutine(applyList());
    }

    /// <summary>
    /// Fetches pending applications before opening the detail popup. On any code other than 200 it
    /// stops, and no popup appears.
    /// </summary>
    IEnumerator applyList() {
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.applyList", null);
        KResponse<JsonData> rs = api.LastResponse();
        if (rs.code != 200) {
            yield break;
        }
        KPopGuildManageDetail manageDetail = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfManageDetail).GetComponent<KPopGuildManageDetail>();
        manageDetail.InitWithType(KPopGuildManageDetail.GuildManageType.ApplyManage, rs.data);
        manageDetail.Open();
    }

    public void AssignClicked() {
        
        // The detail popup is created only when SearchMember invokes this callback with the member
        // list.
        StartCoroutine(KPlayer.Instance().guild.SearchMember((JsonData data) => {
            KPopGuildManageDetail manageDetail = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfManageDetail).GetComponent<KPopGuildManageDetail>();
            manageDetail.InitWithType(KPopGuildManageDetail.GuildManageType.AssignManage, data);
            manageDetail.Open();
        }));
    }

    public void KickClicked() {
        StartCoroutine(KPlayer.Instance().guild.SearchMember((JsonData data) => {
            KPopGuildManageDetail manageDetail = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfManageDetail).GetComponent<KPopGuildManageDetail>();
            manageDetail.InitWithType(KPopGuildManageDetail.GuildManageType.KickManage, data);
            manageDetail.Open();
        }));
    }

    public void ChairmanClicked() {
        // Opens the chairman panel, which needs no data and only sets its labels.
        KPopGuildManageDetail manageDetail = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfManageDetail).GetComponent<KPopGuildManageDetail>();
        manageDetail.InitWithType(KPopGuildManageDetail.GuildManageType.ChairmanManage);
        manageDetail.Open();
    }

    public void QuitClicked() {
        // The confirm callback is named by string, so renaming StartQuit must be matched here.
        KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_73"), true, this, "StartQuit", null);
    }

    void StartQuit() {
        StartCoroutine(quit());
    }

    /// <summary>
    /// Sends the leave-guild request. Only a 200 response shows the success message and leaves the
    /// popup.
    /// </summary>
    IEnumerator quit() {
        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.outOfGuild", null);
        KResponse<JsonData> res = api.LastResponse();

        if (res.code != 200) {
            yield break;
        }
        KMainUI.CreateFloatMsg(KConfig.Txt("ui_guild_74"), 0, 0, 0);
        // Close runs first, so its UpdateIndexInfo sees the guildId as it is now. InitPage then
        // resets the page, which must be a KPageGuild on top of the navigator.
        Close();
        (KUIPage.navigator.Peek() as KPageGuild).InitPage(KPageGuild.ShowType.Index);

    }

    public void DismissClicked() {
        KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_81"), true, this, "DismissConfirm", null);
    }

    void DismissConfirm() {
        StartCoroutine(dismissGuild());
    }

    /// <summary>
    /// Sends the dissolve request for the guild.
    /// </summary>
    IEnumerator dismissGuild() {

        KConnectorApi api = new KConnectorApi();
        yield return api.Request("logic.guildHandler.dissolve", null);
        KResponse<JsonData> rs = api.LastResponse();
        // Code 22020 gets its own explanatory message; any other non-200 code ends silently.
        if (rs.code == 22020) {
            KPopupMessage.Create(KConfig.Txt("ui_hero_18"), KConfig.Txt("ui_guild_124"), false, null, null, null);
            yield break;
        }
        if (rs.code != 200) {
            yield break;
        }
        // Local guild state is cleared before the popups are removed and the guild page returns to
        // its index view.
        KPlayer.Instance().guild = null;
        KPlayer.Instance().guildId = 0;
        KMainUI.ClearPopups();
        (KUIPage.navigator.Peek() as KPageGuild).InitPage(KPageGuild.ShowType.Index);

    }

    public void SelectNextClicked() {
        // Opens the successor picker from pfSelectChairman with the member list from SearchMember.
        StartCoroutine(KPlayer.Instance().guild.SearchMember((JsonData data) => {
            KPopSelectChairman manageDetail = NGUITools.AddChild(KMainUI.UIRoot().gameObject, pfSelectChairman).GetComponent<KPopSelectChairman>();
            manageDetail.InitWithJson(data);
            manageDetail.Open();

        }));
    }

    public override void Close() {
        base.Close();
        // A guildId of 0 means the player has left the guild, so the page is not refreshed then.
        if (KPlayer.Instance().guildId != 0) {
            (KUIPage.navigator.Peek() as KPageGuild).UpdateIndexInfo();
        }

    }

}

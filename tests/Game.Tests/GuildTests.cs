/*
 * Drives the game through scripted command lists on a player at level 20 and checks the text that
 * Start.Run returns. Run puts the player, Start.ToHome's commands and the header's guild button
 * ahead of every list it is given. Tests that need a reply before that button, a changed player or
 * a config switch build the list themselves. The constant replies and the two index builders go
 * into the lists as reply commands, each placed ahead of the action that leads to it. Where
 * several screens are dumped, the text is cut at each scene header and read from the end.
 */
using LitJson;
using Xunit;

/// <summary>The guild jobs: create, manage, donate and bless, tasks, level-up, the guild shop, guild discovery and
/// the guild battle (kept off by the code). The guild unlocks at level 20: the player's reply is the base one at
/// that level.</summary>
public class GuildTests
{
    /// <summary>
    /// Each guild count and time in the player record starts at zero; NoGuild and Created both
    /// embed this record.
    /// </summary>
    const string Player = "\"honor\": 0, \"lastContributeTime\": 0, \"todayContributeCount\": 0, \"lastFinishTaskTime\": 0, \"lastClearCDTime\": 0, \"todayClearCDCount\": 0, \"lastTaskRefreshTime\": 0, \"todayTaskRefreshCount\": 0, \"lastBlessTime\": 0, \"lastGetOutTime\": 0";
    /// <summary>
    /// A getInfo reply with the player record only: no guild object and no guildId, the state
    /// before a guild is created.
    /// </summary>
    const string NoGuild = "reply logic.guildHandler.getInfo {\"player\": {" + Player + "}}";
    /// <summary>
    /// The getInfo reply after creation: guild 7, named Lions, at level 1 with one member, and a
    /// player record whose guildId matches the guild's id. The create test's LV1 and 1/50 come from
    /// its level and personNumber.
    /// </summary>
    const string Created = "reply logic.guildHandler.getInfo {\"guild\": {\"id\": 7, \"name\": \"Lions\", \"avatar\": 3, \"level\": 1, \"guildGold\": 0, \"guildMaxGold\": 5000, \"personNumber\": 1, \"chairmanId\": 1, \"thresholdLv\": 0, \"codeId\": \"G7\"}, \"guildSagaSt\": {}, \"player\": {\"guildId\": 7, \"privileges\": 1, " + Player + "}}";

    /// <summary>
    /// A discovery index after the fight: node 10501 has status 2 and stands in the joined list,
    /// while 10502 carries no status. The discovery test replies with it before leaving the win
    /// popup, so the reopened page shows 10501's box.
    /// </summary>
    const string Cleared = "reply logic.guildMazeExploreHandler.index {\"openTime\": 2000000000, \"gradeId\": 1, \"nodeInfos\": {\"10501\": {\"taskType\": 1, \"status\": 2, \"rival\": {\"questId\": 40001}}, \"10502\": {\"taskType\": 4, \"rival\": {\"questId\": 40002}}}, \"playerInfos\": {\"joined\": [\"10501\"]}}";

    /// <summary>
    /// The given commands follow the GoToGuild call, so a reply meant for what happens on that call
    /// cannot be put ahead of it through Run.
    /// </summary>
    static string Run(params string[] commands)
    {
        return Start.Run(new[] { Start.PlayerAt(20) }.Then(Start.ToHome).Then("call KUIHeader GoToGuild").Then(commands));
    }

    [Fact]
    public void AGuildIsCreatedWithAnEmblemAndANameForItsSoul()
    {
        // NoGuild comes before GoToGuild, so the page opens without a guild. Created is queued
        // after the name is typed and before the confirm.
        string screen = Start.Run(new[] { Start.PlayerAt(20) }.Then(Start.ToHome).Then(NoGuild, "call KUIHeader GoToGuild", "call KPageGuild OpenCreateContainer", "call KPageGuild ChooseAvatarClicked",
            "click grid/3", "call KPopGuildChooseAvatar ConfirmClicked", "type guildNameInput Lions", Created, "call KPageGuild CreateConfirmClicked", "screen"));
        Assert.Contains("nameLabel \"Lions(LV1)\"", screen);
        Assert.Contains("memCountLabel \"1/50\"", screen);
        Assert.Contains("labelSoul \"0\"", screen);
    }

    [Fact]
    public void CreatingAGuildWithoutTheSoulItCostsShowsTheMessageAndSendsNothing()
    {
        // Soul is set to 100 and no Created reply is queued. Routes are dumped before the screen,
        // so a createGuild request would appear in the text that DoesNotContain checks.
        string screen = Start.Run(new[] { Start.PlayerAt(20, p => p["playerInfo"]["soul"] = 100) }.Then(Start.ToHome).Then(NoGuild,
            "call KUIHeader GoToGuild", "call KPageGuild OpenCreateContainer", "call KPageGuild ChooseAvatarClicked", "click grid/3",
            "call KPopGuildChooseAvatar ConfirmClicked", "type guildNameInput Lions", "call KPageGuild CreateConfirmClicked", "routes", "screen"));
        Assert.Contains("labelContent \"Not enough soul. Buy some?\"", screen);
        Assert.DoesNotContain("createGuild", screen);
    }

    [Fact]
    public void TheChairmanMakesAMemberAnElder()
    {
        // The expected block spans three indented lines, so it holds only when Elder is shown in
        // the same row as Rin's name and level.
        string screen = Run("call KPageGuild ManageClicked", "call KPopGuildManage AssignClicked", "call KUIGuildMemberItem ButtonLeftClicked",
            "call KPopGuildRoleSelect ElderClicked", "screen");
        Assert.Contains("nameLabel \"Rin\"\n        lv \"LV22\"\n        role \"Elder\"", screen);
    }

    [Fact]
    public void TheSuccessorListLeavesOutTheChairmanHimself()
    {
        string screen = Run("call KPageGuild ManageClicked", "call KPopGuildManage SelectNextClicked", "screen");
        // The check starts at the successor popup's clone, so names dumped earlier on the guild
        // page do not count.
        string list = screen.Substring(screen.IndexOf("pfSelectChairman(Clone)"));
        Assert.Contains("nameLabel \"Rin\"", list);
        Assert.DoesNotContain("nameLabel \"Tester\"", list);
    }

    [Fact]
    public void ADonationRaisesTheGuildGoldAndABlessGivesItsBonusForHonour()
    {
        // The opening screen records the guild before the donation, so the whole text holds both
        // guild gold values the asserts look for.
        string screen = Run("screen", "call KPageGuild DonateClicked", "call KPopGuildDonate PlusClicked", "call KPopGuildDonate ConfirmClicked",
            "call KPopGuildDonate Close", "call KPageGuild BlessClicked", "call KPopGuildBless Button1Clicked", "screen");
        Assert.Contains("unionMoneyLabel \"Guild gold [00d000]500[-][00d000]/5000[-]\"", screen);
        Assert.Contains("unionMoneyLabel \"Guild gold [00d000]510[-][00d000]/5000[-]\"", screen);
        Assert.Contains("labelGold \"11345\"", screen);
        Assert.Contains("button1 [button]\n      Child0 \"Blessed\"", screen);
        Assert.Contains("honorLabel \"50\"", screen);
        Assert.Contains("New Game Object \"100\"", screen);
    }

    [Fact]
    public void AGuildTaskIsTakenAndFinishedForItsReward()
    {
        // The task popup is dumped before and after Finish: the first dump shows the reward, the
        // second the countdown and the received guild gold.
        string screen = Run("call KPageGuild OpenQuest", "screen", "call KPopGuildQuest Finish", "screen");
        Assert.Contains("reward \"Guild gold 30\"\n    rewardHonor \"20\"", screen);
        // The pattern accepts 20:00 and 19:50 to 19:59, so up to about ten seconds may pass
        // between finishing and the dump.
        Assert.Matches("countdownLabel \"Next quest in 00:(20:00|19:5[0-9])\"", screen);   // a countdown on the real clock
        Assert.Contains("title \"Guild gold\"\n        countLabel \"30\"", screen);
    }

    [Fact]
    public void ALevelUpIsStartedSpedUpAndFinished()
    {
        // The screen between ConfirmLvUpClicked and SouldSpeedUp shows the level-up in progress at
        // 0/8000; the one after it shows LV2 as the maximum.
        string screen = Run("call KPageGuild ShowLvUpClicked", "call KPageGuild ConfirmLvUpClicked", "screen", "call KPageGuild SouldSpeedUp", "screen");
        Assert.Contains("lvUpText \"Levelling up to LV2\"", screen);
        Assert.Contains("progressLabel \"0/8000\"", screen);
        Assert.Contains("unionMoneyLabel \"Guild gold [00d000]100[-][00d000]/5000[-]\"", screen);
        Assert.Contains("lvLabel \"LV2 (MAX)\"", screen);
        Assert.Contains("pfGuildLvUp(Clone)", screen);
        Assert.Contains("labelSoul \"290\"", screen);
    }

    [Fact]
    public void AGuildShopPurchaseIsPaidInGuildHonour()
    {
        // The shop is dumped before and after buying item 1. The honour label goes from 100 to 60,
        // so the purchase took 40.
        string screen = Run("call KPageGuild ShopButtonClicked", "screen", "click itemGrid/1", "call KPopupShopBuyConfirm ConfirmButtonClicked", "screen");
        Assert.Contains("titleLabel \"Guild shop\"\n    typeIcon\n    goldLabel \"100\"", screen);
        Assert.Contains("titleLabel \"Guild shop\"\n    typeIcon\n    goldLabel \"60\"", screen);
        Assert.Contains("1 [button]\n        nameLabel \"Small potion\"", screen);
    }

    [Fact]
    public void AGuildDiscoveryNodeIsFoughtAndWonByTwoHeroesAndItsBoxIsOpened()
    {
        // Formation 3, of type 103, fills positions 1 and 2 and leaves the rest at 0. The two
        // lbExp asserts, +30 and +20, each expect their own line.
        string player = Start.PlayerAt(20, p => p["formationList"].Add(JsonMapper.ToObject("{\"id\": 3, \"type\": 103, \"pos1\": 1, \"pos2\": 2, \"pos3\": 0, \"pos4\": 0, \"pos5\": 0, \"pos6\": 0, \"pos7\": 0, \"pos8\": 0, \"pos9\": 0}")));
        string screen = Start.Run(new[] { player }.Then(Start.ToHome).Then("call KUIHeader GoToGuild", "call KPageGuild OpenPageGuildDiscovery",
            "click gradeRects/pfGradeRect(Clone)", "screen", "click questsGOBJ/10501", "call KPopupGuildDiscoveryQuest ConfirmButtonClicked",
            "call KPageFormation SaveFormStartBattle", "wait 60", "screen", "routes", Cleared, "call KPopBattleWin ContinueButtonClicked", "wait 10",
            "screen", "click questsGOBJ/10501", "call KPopupGuildDiscoveryQuest ConfirmButtonClicked", "screen"));
        // Cut at each scene header, the last four parts are the four screen dumps. The routes
        // printed after the battle screen fall into that same part, which is why the route matches
        // read s[^3].
        string[] s = screen.Split("\nscene ");
        Assert.Contains("20501 [button]\n        percent\n          barSp\n          perLabel \"0/10\"", s[^4]);
        Assert.StartsWith("Battle", s[^3]);
        Assert.Contains("labelGold \"+50\"", s[^3]);
        Assert.Contains("lbExp \"+30\"", s[^3]);
        Assert.Contains("lbExp \"+20\"", s[^3]);
        Assert.Matches("route logic.guildMazeExploreHandler.getLock .*\"stageId\":\"10501\"", s[^3]);
        Assert.Matches("route logic.guildMazeExploreHandler.finishExplore .*\"win\":1", s[^3]);
        // s[^2], after Cleared and the win popup, shows 10501 with its box effect. s[^1], after
        // the node is opened again, shows the plain box and the bonus popup.
        Assert.Contains("10501 [button]\n        box\n          pfDiscoveryBoxBGEffect(Clone)", s[^2]);
        Assert.Contains("10501 [button]\n        box\n      10502 [button]", s[^1]);
        Assert.Contains("pfDiscoveryBonusPopup(Clone)\n    title\n    guildGold\n    itemList\n      pfItemIcon(Clone) [button]\n        contentSp\n        countLabel \"300\"", s[^1]);
    }

    [Fact]
    public void AGuildDiscoveryNodesDamageRankingListsThePlayersInOrder()
    {
        // The detail popup lists the damage ranking; each expected block ties a rank label to a
        // name and a number, so the order is checked along with the values.
        string screen = Run("call KPageGuild OpenPageGuildDiscovery", "click gradeRects/pfGradeRect(Clone)", "click questsGOBJ/10501",
            "call KPopupGuildDiscoveryQuest DetailButtonClicked", "screen");
        Assert.Contains("rectList\n      1\n        rank \"1\"\n        namelabel \"Rin\"\n        number \"500\"", screen);
        Assert.Contains("      2\n        rank \"2\"\n        namelabel \"Tester\"\n        number \"300\"", screen);
    }

    /// <summary>The guild discovery's index with one node of NODE's JSON; the player has the stamina to challenge.</summary>
    static string DiscoveryIndex(string node)
    {
        // The joined list is empty, so no node counts as taken on by this player.
        return "reply logic.guildMazeExploreHandler.index {\"openTime\": 2000000000, \"gradeId\": 1, \"nodeInfos\": {" + node
            + "}, \"playerInfos\": {\"exploreStamina\": 8, \"lastExpStaminaTime\": 0, \"joined\": []}}";
    }

    [Fact]
    public void AGuildDiscoveryNodeThatOthersHaveBegunIsStillChallenged()
    {
        // The node has status 1, unlike Cleared's 2, and is absent from joined. The lock request
        // for 10501 and the formation page are expected all the same.
        string screen = Run(DiscoveryIndex("\"10501\": {\"taskType\": 1, \"status\": 1, \"rival\": {\"questId\": 40001}}"), "call KPageGuild OpenPageGuildDiscovery",
            "click gradeRects/pfGradeRect(Clone)", "click questsGOBJ/10501", "call KPopupGuildDiscoveryQuest ConfirmButtonClicked", "routes", "screen");
        Assert.Matches("route logic.guildMazeExploreHandler.getLock .*\"stageId\":\"10501\"", screen);
        Assert.Contains("PageFormation(Clone)", screen);
    }

    [Fact]
    public void AGuildDiscoveryDispatchOffersOnlyTheHeroesThatMeetEveryCondition()
    {
        // The condition asks for strength 1 and hero level 5. The check starts at the last
        // heroGrid, so only the dispatch popup's grid counts: there a level 5 hero is expected and
        // no level 3 one.
        string screen = Run(DiscoveryIndex("\"20501\": {\"taskType\": 2, \"heroCount\": 0, \"rival\": {\"task\": {\"condition\": {\"strength\": 1, \"heroLv\": 5}}}}"),
            "call KPageGuild OpenPageGuildDiscovery", "click gradeRects/pfGradeRect(Clone)", "click questsGOBJ/20501", "call KPopupGuildDiscoveryQuest ConfirmButtonClicked", "screen");
        string grid = screen.Substring(screen.LastIndexOf("heroGrid"));
        Assert.Contains("pfHeroFace(Clone)\n        lv \"5\"", grid);
        Assert.DoesNotContain("lv \"3\"", grid);
    }

    /// <summary>The guild battle's index in status TYPE (1 sign-up, 2 formations, 4 battles) with the guild in area JOINED.</summary>
    static string BattleIndex(int type, int joined)
    {
        // All six areas carry the same bonus, so the clicked node's labels read 1000 guild gold
        // and 500 gold whichever area it is.
        const string area = "{\"guildBonus\": {\"top1\": {\"guildGold\": 1000}}, \"memberBonus\": {\"top1\": {\"gold\": 500}}}";
        return "reply logic.guildBattleHandler.index {\"scheduleId\": 5, \"scheduleNumber\": 2, \"lastScheduleId\": 4, \"timeRange\": {\"start\": 1700000000, \"end\": 2000000000}, "
            + "\"timeInfo\": {\"type\": " + type + ", \"start\": 1700000000, \"end\": 2000000000}, \"joinedAreaId\": " + joined + ", \"roundTime\": 600, \"joinNeedMemberCount\": 2, "
            + "\"formationCountLimit\": 3, \"areaInfo\": {\"1\": " + area + ", \"2\": " + area + ", \"3\": " + area + ", \"4\": " + area + ", \"5\": " + area + ", \"6\": " + area + "}}";
    }

    [Fact]
    public void TheGuildBattleSetOnIsJoinedGivenAFormationAndReplayed()
    {
        // Formation 4, of type 301, is what the addFormation route is expected to send; registered
        // keys myFormations by the same id 4.
        string player = Start.PlayerAt(20, p => p["formationList"].Add(JsonMapper.ToObject("{\"id\": 4, \"type\": 301, \"pos1\": 1, \"pos2\": 2, \"pos3\": 0, \"pos4\": 0, \"pos5\": 0, \"pos6\": 0, \"pos7\": 0, \"pos8\": 0, \"pos9\": 0}")));
        // The guild's one registered formation holds two heroes with p values 333 and 200. Their
        // sum, 533, is the power that the list row is expected to show.
        const string registered = "reply logic.guildBattleHandler.listFormationInfo {\"myFormations\": {\"4\": {\"seqId\": 1}}, \"guildFormations\": {\"formationInfo\": [{\"playerId\": 1, \"heroInfo\": "
            + "[{\"id\": 1, \"lv\": 5, \"r\": 0, \"rl\": 0, \"cl\": 1, \"clp\": 0, \"p\": 333, \"dbid\": 1}, {\"id\": 2, \"lv\": 3, \"r\": 0, \"rl\": 0, \"cl\": 1, \"clp\": 0, \"p\": 200, \"dbid\": 2}]}], "
            + "\"playerInfo\": {\"1\": {\"name\": \"Tester\", \"level\": 20, \"avatar\": 1}}}, \"guildFormationCount\": 1}";
        // The battle is switched on through KConfig first. The index is then replied three times,
        // each before the page is reopened: at sign-up (type 1, no area), at formations (type 2,
        // area 1) and at battles (type 4, area 1).
        string screen = Start.Run(new[] { player }.Then(Start.ToHome).Then("set KConfig.enableGuildBattle true", BattleIndex(1, 0), "call KUIHeader GoToGuild",
            "call KPageGuild OpenGuildBattlePage", "click nodesContainer/pfGuildMapNode(Clone)", "screen", "settle 0.5", "call KPopGuildBattleJoin ConfirmClicked", "screen", "settle 2",
            BattleIndex(2, 1), "call KUIPage Back", "call KPageGuild OpenGuildBattlePage", "click nodesContainer/pfGuildMapNode(Clone)", registered,
            "click scrollMine/verticalScrollBar/verticalScrollBar/Child2", "screen",
            BattleIndex(4, 1), "call KUIPage Back", "call KUIPage Back", "call KPageGuild OpenGuildBattlePage", "click nodesContainer/pfGuildMapNode(Clone)", "wait 3", "screen",
            "wait 20", "screen", "routes"));
        // The five screen dumps are the last five parts: sign-up popup, sign-up message, formation
        // list, battle and result. The routes dumped last fall into s[^1].
        string[] s = screen.Split("\nscene ");
        Assert.Contains("statusLabel \"Sign-up\"", s[^5]);
        Assert.Contains("guildGoldLabel \"1000\"\n        memberGoldLabel \"500\"", s[^5]);
        Assert.Contains("pfJoinConfirm(Clone)", s[^5]);
        Assert.Contains("pfFloatMsg(Clone)\n    label \"Signed up for the guild battle.\"", s[^4]);
        Assert.Contains("Child3 [button]", s[^3]);
        Assert.Contains("pfGuildFormation(Clone)\n          rankLabel \"1\"", s[^3]);
        Assert.Contains("nameLabel \"Tester\"\n          powerLabel \"Power 533\"", s[^3]);
        Assert.StartsWith("Battle", s[^2]);
        Assert.Contains("Label \"500\"", s[^2]);
        Assert.Contains("pfGuildResult(Clone)\n    icon1\n    icon2\n    nameLabel1 \"Lions\"\n    nameLabel2 \"Wolves\"", s[^1]);
        Assert.Contains("winLabel \"Lions wins!\"", s[^1]);
        Assert.Contains("loseLabel \"Wolves loses.\"", s[^1]);
        Assert.Contains("route logic.guildBattleHandler.join {\"areaId\":1}", s[^1]);
        Assert.Contains("route logic.guildBattleHandler.addFormation {\"type\":301}", s[^1]);
        Assert.Matches("route logic.guildBattleHandler.getBattleProcess .*\"battleId\":1", s[^1]);
    }

    [Fact]
    public void TheGuildBattleIsKeptOffByTheCodeAndSaysSo()
    {
        // Without the KConfig switch that the battle test sets, opening the battle page gives the
        // not-open message and no map page.
        string screen = Run("settle 0.5", "call KPageGuild OpenGuildBattlePage", "screen");
        Assert.Contains("pfFloatMsg(Clone)\n    label \"Guild battles are not open yet.\"", screen);
        Assert.DoesNotContain("pfPageGuildBattleMap", screen);
    }
}

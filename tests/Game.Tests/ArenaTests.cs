/*
 * Scripts arena play as text steps that Start.Run plays and answers with one output of screen
 * dumps and, where asked, the routes sent. Home and Challenge are shared prefixes joined onto each
 * test's steps with Then. A reply or code line sets the server's answer for a route from that
 * point on, so it can sit mid-script, just before the request it shapes. Assertions search the
 * output for labels in their dumped indentation, which pins each label to its parent.
 */
using Xunit;

/// <summary>The arena jobs: a 1v1 challenge, its ranking and history, the 3v3 arena, a battle shared to chat and
/// watched from there, the arena shop. The player is the base one at level 30 (the 3v3 arena and the chat) with quests
/// 7 and 20 cleared (the shop and the arena unlock).</summary>
public class ArenaTests
{
    /// <summary>
    /// The quest-list reply comes ahead of ToHome so the cleared quests are in place when the home
    /// loads; news is closed before the PVP page opens.
    /// </summary>
    public static readonly string[] Home = new[] { Start.PlayerAt(30), "reply logic.questHandler.listInstance {\"mopUpPrice\":2,\"questList\":[{\"questId\":7,\"grade\":3},{\"questId\":20,\"grade\":3}]}" }
        .Then(Start.ToHome).Then("call KPageNews Close", "call KUIHeader GoToPVP");

    /// <summary>
    /// Picks the listed rival and starts the battle with the saved formation, then waits before the
    /// next step.
    /// </summary>
    static readonly string[] Challenge = { "click pfPlayerRect(Clone)", "call KPageFormation SaveFormStartBattle", "wait 30" };

    [Fact]
    public void A1v1ChallengeIsReplayedToItsResultAndTheArenaShowsTheNewRankAndHonour()
    {
        // The listInfo reply is set after the battle and before Continue, so the arena page that
        // opens afterwards shows these numbers.
        string screen = Start.Run(Home.Then(Challenge).Then("screen",
            "reply logic.arenaHandler.listInfo {\"rank\":101,\"maxRank\":101,\"pvpHonor\":530,\"challengeTimes\":4,\"challengeTimesMax\":5}",
            "call KPopBattleWin ContinueButtonClicked", "wait 10", "screen"));
        Assert.Contains("scene Battle", screen);
        Assert.Contains("Label \"500\"", screen);
        Assert.Contains("labelPvpP \"+30\"", screen);
        // The newline-and-indent pattern ties the four labels to one block in this order: rank
        // 101, best 101, honour 530 and 4 of 5 attempts, all from the reply above.
        Assert.Contains("rankLabel \"101\"\n    maxRankLabel \"101\"\n    honorLabel \"530\"\n    challengeTimesLabel \"4/5\"", screen);
    }

    [Fact]
    public void TheRankingAndTheHistoryShowTwoRowsEach()
    {
        // The rank list is closed before the history opens, and both are dumped into the same
        // output.
        string screen = Start.Run(Home.Then("call KPagePVP RankClicked", "screen", "call KPopupPVPRankList Close", "call KPagePVP RecordClicked", "screen"));
        Assert.Contains("nameLabel \"Champion\"", screen);
        Assert.Contains("nameLabel \"Runner-up\"", screen);
        Assert.Contains("pfRecordRect(Clone)\n          nameLabel \"Rival A\"", screen);
        Assert.Contains("pfRecordRect(Clone)\n          nameLabel \"Rival B\"", screen);
    }

    [Fact]
    public void A3v3ChallengeWithItsThreeFormationsEndsInItsResultWhoseRoundIsReplayed()
    {
        string screen = Start.Run(Home.Then("call KPagePVP Pvp3Clicked", "click pfPlayerRect(Clone)", "screen", "call KPopupMultiFormations Confirm", "screen",
            "call KPopupPvp3Result ReplayRoundClicked 1", "wait 30", "call KPopBattleWin ContinueButtonClicked", "wait 10", "screen"));
        Assert.Contains("lbTitle \"3v3 formations\"", screen);
        Assert.Contains("pfPopupPvp3Result(Clone)\n    rivalNameLabel \"Trio A\"\n    resultSprite\n    rankLabel \"51\"", screen);
        // Only the last dump is matched, so the game must be back on the main UI with the PVP page
        // after the replayed round.
        Assert.Matches("^scene MainUI(.|\n)*pfPagePVP\\(Clone\\)", screen.Substring(screen.LastIndexOf("scene ")));
    }

    [Fact]
    public void ABattleSharedToChatIsReplayedFromTheChatLine()
    {
        string screen = Start.Run(Home.Then(Challenge).Then("call KPopBattleWin ShareButtonClicked", "wait 5", "call KPopupInputToShare ButtonOkClicked",
            "call KPopBattleWin ContinueButtonClicked", "wait 10", "call KMainUI OpenChatRoom 1", "wait 5", "screen", "click chatList/9997",
            "click Watch", "wait 40", "routes", "screen"));
        Assert.Contains("contentLabel \"Arena replay: [u][EDC06D]Tester(Win) VS Rival A[-][/u] \"", screen);
        Assert.Contains("route logic.arenaHandler.battleLog {\"battlesId\":[77]}", screen);
        Assert.Matches("scene Battle(.|\n)*pfPopupWin\\(Clone\\)", screen);
    }

    [Fact]
    public void AnArenaShopPurchaseIsPaidInHonour()
    {
        // The same header is dumped before and after the purchase; honour falls from 500 to 460, a
        // price of 40 for the first item.
        string screen = Start.Run(Home.Then("call KPagePVP ShopClicked", "screen", "click itemGrid/1", "call KPopupShopBuyConfirm ConfirmButtonClicked", "screen"));
        Assert.Contains("titleLabel \"Arena shop\"\n    typeIcon\n    goldLabel \"500\"", screen);
        Assert.Contains("titleLabel \"Arena shop\"\n    typeIcon\n    goldLabel \"460\"", screen);
    }

    [Fact]
    public void AChallengeWithNoAttemptsLeftShowsTheServersMessage()
    {
        // The code line makes startArena answer 13001, which the game shows as a message, and no
        // battle scene is entered.
        string screen = Start.Run(Home.Then("code logic.arenaHandler.startArena 13001", "click pfPlayerRect(Clone)", "call KPageFormation SaveFormStartBattle", "screen"));
        Assert.Contains("labelContent \"Error Code 13001: No challenges left today.\"", screen);
        Assert.DoesNotContain("scene Battle", screen);
    }

    [Fact]
    public void TheThree3v3TeamsAreSavedEachWithItsType()
    {
        string[] save = { "call KPageFormation SaveFormStartBattle", "call KPageFormation CloseButtonClicked" };
        // Tabs 1 and 2 take hero 1001 and tab 3 takes 1002, each saved and closed in turn; the
        // three saves must carry types 201, 202 and 203.
        string screen = Start.Run(Home.Then("call KPagePVP Pvp3Clicked", "click pfPlayerRect(Clone)", "click 1", "click 1001/frame").Then(save)
            .Then("click 2", "click 1001/frame").Then(save).Then("click 3", "click 1002/frame").Then(save).Then("routes"));
        for (int type = 201; type <= 203; type++)
            Assert.Matches("route logic.playerHandler.saveFormation [^\n]*\"type\":" + type, screen);
        // Guards against a swallowed error logged into the output during the saves.
        Assert.DoesNotContain("Exception", screen);
    }
}

/*
 * Runs the maze page for players built by Start.PlayerAt, first below the unlock level and then at
 * level 20. Each output is split on scene headers and read from the end. s[^1] is the last screen,
 * and s[^3] is the third from last, which also holds the routes listed after it.
 */
using LitJson;
using Xunit;

/// <summary>The personal maze (discovery): its nodes, a node's battle, a chest, a type-3 node's countdown, the reset,
/// and its unlock level (20).</summary>
public class MazeTests
{
    [Fact]
    public void BelowItsUnlockLevelTheMazeShowsTheMessageAndStaysClosed()
    {
        string screen = Start.Run(Start.ToHome.Then("settle 0.5", "call KUIHeader GoToDiscovery", "screen"));
        Assert.Contains("label \"Unlocks at level 20.\"", screen);
        Assert.DoesNotContain("pfPageDiscovery", screen);
    }

    [Fact]
    public void ANodesBattleIsWonAndTheNextNodeOpens()
    {
        // Adds a formation of type 102 with hero 1 in its first slot; the node's battle is then
        // started from the formation page.
        string player = Start.PlayerAt(20, p => p["formationList"].Add(JsonMapper.ToObject("{\"id\": 2, \"type\": 102, \"pos1\": 1, \"pos2\": 0, \"pos3\": 0, \"pos4\": 0, \"pos5\": 0, \"pos6\": 0, \"pos7\": 0, \"pos8\": 0, \"pos9\": 0}")));
        string screen = Start.Run(new[] { player }.Then(Start.ToHome).Then("call KUIHeader GoToDiscovery", "click questsGOBJ/40001",
            "call KPopupDiscoveryQuest GoToChallenge", "call KPageFormation SaveFormStartBattle", "wait 90", "screen", "routes",
            "call KPopBattleWin ContinueButtonClicked", "wait 10", "screen", "click questsGOBJ/40002", "screen"));
        string[] s = screen.Split("\nscene ");
        Assert.StartsWith("Battle", s[^3]);
        Assert.Contains("labelGold \"+80\"", s[^3]);
        Assert.Matches("route logic.mazeExploreHandler.finishExplore .*\"win\":1", s[^3]);
        // Node 40001 now shows a box, and 40002 follows it as a button that can be opened next.
        Assert.Contains("40001 [button]\n        box\n          pfDiscoveryBoxBGEffect(Clone)\n      40002 [button]", s[^2]);
        Assert.Contains("nameLabel \"Maze fight 2\"", s[^1]);
    }

    [Fact]
    public void AChestGivesItsBonusAndAResetStartsTheMazeAgain()
    {
        string screen = Start.Run(new[] { Start.PlayerAt(20) }.Then(Start.ToHome).Then("call KUIHeader GoToDiscovery", "screen",
            "click questsGOBJ/30001", "screen", "call KPageDiscovery ResetDiscoveryConfirmPopupOk", "screen"));
        string[] s = screen.Split("\nscene ");
        Assert.Contains("20001 [button]\n        percent\n          barSp\n          perLabel \"", s[^3]);
        Assert.Contains("30001 [button]\n        pfDiscoveryBoxBGEffect(Clone)", s[^3]);
        Assert.Contains("lbDiscoveryReset \"Free resets left: 1\"", s[^3]);
        // Opening chest 30001 adds 500 gold, 12345 to 12845, the same 500 shown in the bonus
        // popup.
        Assert.Contains("labelGold \"12845\"", s[^2]);
        Assert.Contains("pfDiscoveryBonusPopup(Clone)\n    title\n    guildGold\n    itemList\n      pfItemIcon(Clone) [button]\n        contentSp\n        countLabel \"500\"", s[^2]);
        Assert.DoesNotContain("30001 [button]\n        pfDiscoveryBoxBGEffect(Clone)", s[^2]);
        Assert.Contains("30001 [button]\n        pfDiscoveryBoxBGEffect(Clone)", s[^1]);
        // The reset uses up the one free reset, taking the count from 1 to 0, and the header then
        // shows 280 soul against the 300 seen before.
        Assert.Contains("lbDiscoveryReset \"Free resets left: 0\"", s[^1]);
        Assert.Contains("labelSoul \"280\"", s[^1]);
    }
}

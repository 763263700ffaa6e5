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
    public void AChestGivesItsBonusAndAResetStartsTheMazeAgain()
    {
        string screen = Start.Run(new[] { GuildTests.PlayerReply() }.Then(Start.ToHome).Then("call KUIHeader GoToDiscovery", "screen",
            "click questsGOBJ/30001", "screen", "call KPageDiscovery ResetDiscoveryConfirmPopupOk", "screen"));
        string[] s = screen.Split("\nscene ");
        Assert.Contains("20001 [button]\n        percent\n          barSp\n          perLabel \"", s[^3]);
        Assert.Contains("30001 [button]\n        pfDiscoveryBoxBGEffect(Clone)", s[^3]);
        Assert.Contains("lbDiscoveryReset \"Free resets left: 1\"", s[^3]);
        Assert.Contains("labelGold \"12845\"", s[^2]);
        Assert.Contains("pfDiscoveryBonusPopup(Clone)\n    title\n    guildGold\n    itemList\n      pfItemIcon(Clone) [button]\n        contentSp\n        countLabel \"500\"", s[^2]);
        Assert.DoesNotContain("30001 [button]\n        pfDiscoveryBoxBGEffect(Clone)", s[^2]);
        Assert.Contains("30001 [button]\n        pfDiscoveryBoxBGEffect(Clone)", s[^1]);
        Assert.Contains("lbDiscoveryReset \"Free resets left: 0\"", s[^1]);
        Assert.Contains("labelSoul \"280\"", s[^1]);
    }
}

/*
 * Fights the raid through the scripted runner, with Home building each start: a level-30 player
 * with the given stamina and, by default, three of item 7, logged in and sent to summon boss entry
 * 11. Replies queued mid-run give the server's answers: Listed after the summon, and Over once the
 * boss is down. Each output is searched as one text, so checks that must hold at the end read only
 * the part after a last marker.
 */
using LitJson;
using Xunit;

/// <summary>The raid: a boss summoned, joined and fought, its ranking and its reward; a fight that runs out of time; a
/// fight without stamina; the cheers without sweep tickets. The player is the base one at level 30 (raids unlock at
/// 12) with three sweep tickets (item 7), or none.</summary>
public class RaidTests
{
    /// <summary>
    /// Closes the news page, opens the raid page and confirms the summon from grid entry 11; the
    /// commands a test adds run after that.
    /// </summary>
    static string[] Home(int stamina, bool tickets = true)
    {
        return new[] { Start.PlayerAt(30, p =>
        {
            p["playerInfo"]["stamina"] = stamina;
            if (tickets) p["itemList"].Add(JsonMapper.ToObject("{\"itemId\":7,\"itemCount\":3,\"recordTime\":\"2024-01-01 00:00:00\"}"));
        }) }.Then(Start.ToHome).Then("call KPageNews Close", "call KUIHeader GoToRaid", "click grid/11", "call KPopSummonConfirm ConfirmClicked");
    }

    // The server's state once the raid is summoned, and once the boss has fallen.
    const string Listed = "reply logic.sagaHandler.listSaga {\"sagaList\":[{\"sagaId\":501,\"summonPlayerId\":1,\"summonPlayerName\":\"Tester\",\"bossId\":1,\"progress\":0,\"joinedCount\":1,\"joined\":true,\"isGetBonus\":0,\"win\":false,\"status\":0,\"deadLine\":2000000000}]}";
    /// <summary>
    /// Progress 100 with status 3 and win true is the fallen boss. The player ranks first of two
    /// with 5000 damage, which the ranking and damage labels below show.
    /// </summary>
    const string Over = "reply logic.sagaHandler.multi {\"infoSaga\":{\"progress\":100,\"deadLine\":1000,\"joinedCount\":2,\"summonFriendStatus\":0,\"status\":3,\"win\":true,\"canStartMagic\":false},"
        + "\"infoMember\":{\"rankInfo\":{\"myRank\":1,\"totalRank\":2},\"maxDamage\":5000,\"totalDamage\":5000,\"isGetBonus\":0,\"bonusList\":{\"summoner\":{\"items\":{\"4001\":1}},\"shutDown\":{},\"contribute\":{\"items\":{\"1\":2},\"honor\":20}}},"
        + "\"listContributionTop\":{\"topList\":[{\"rank\":1,\"playerId\":1,\"name\":\"Tester\",\"level\":30,\"avatar\":1,\"contribution\":5000},{\"rank\":2,\"playerId\":41,\"name\":\"Ally\",\"level\":28,\"avatar\":2,\"contribution\":900}]}}";

    [Fact]
    public void ASummonedRaidIsFoughtToItsEndAndItsRewardConfirmed()
    {
        string screen = Start.Run(Home(45).Then("screen", Listed, "call KPageRaidDetail JoinClicked", "call KPageFormation SaveFormStartBattle", "wait 60", "screen",
            Over, "call KPopBattleWin ContinueButtonClicked", "wait 10", "call KPageRaidDetail ListRankClicked", "screen",
            "call KPageRaidDetail RewardButtonClicked", "call KPopRaidReward ButtonClicked", "routes", "screen"));
        Assert.Contains("nameLabel \"Stone Golem\"", screen);
        Assert.Contains("percent \"100.00%\"", screen);
        Assert.Contains("contributeLabel \"5000\"", screen);
        Assert.Contains("percent \"0.00%\"", screen);
        Assert.Contains("myDamage \"5000\"", screen);
        // The summoner's name must come before the second player's name in the ranking popup.
        Assert.Matches("pfPopRank\\(Clone\\)(.|\n)*namelabel \"Tester\"(.|\n)*namelabel \"Ally\"", screen);
        Assert.Matches("route logic.sagaHandler.finishSaga .*\"damage\":5000", screen);
        Assert.Contains("route logic.sagaHandler.confirmBonus {\"sagaId\":501}", screen);
        // After the bonus is confirmed, the screen no longer offers the reward button.
        Assert.DoesNotContain("rewardButton", screen.Substring(screen.LastIndexOf("route logic.sagaHandler.confirmBonus")));
    }

    [Fact]
    public void AFightThatRunsOutOfTimeIsLostAndReported()
    {
        // The boss gets 10000000 hp, so the fight reaches its time limit within the 95 wait steps.
        string screen = Start.Run(Home(45).Then(Listed, "reply logic.sagaHandler.startSaga {\"stamina\":40,\"staminaUpTime\":\"$serverTime\",\"battleId\":601,\"hp\":10000000,"
            + "\"bonusList\":{\"gold\":200,\"exp\":30,\"heroExp\":{\"1\":10,\"2\":10},\"items\":{}}}", "call KPageRaidDetail JoinClicked",
            "call KPageFormation SaveFormStartBattle", "wait 95", "routes", "screen", "code logic.sagaHandler.startSaga 500", "call KPopBattleWin RaidAgain", "wait 5", "screen"));
        Assert.Contains("Time is up!", screen);
        Assert.Contains("route logic.sagaHandler.finishSaga", screen);
        Assert.Contains("pfPopupWin(Clone)", screen);
        // A retry the server refuses keeps the result popup instead of loading the battle again.
        Assert.Contains("pfPopupWin(Clone)", screen.Substring(screen.LastIndexOf("scene Battle")));
    }

    [Fact]
    public void AFightWithoutStaminaOpensTheStaminaPurchase()
    {
        // With only 2 stamina, joining asks for the stamina purchase parameters and sends no join
        // request.
        string screen = Start.Run(Home(2).Then("call KPageRaidDetail JoinClicked", "routes", "screen"));
        Assert.Contains("route logic.playerHandler.getBuyStaminaParam", screen);
        Assert.DoesNotContain("route logic.sagaHandler.join", screen);
        Assert.Contains("pfPopupMessage(Clone)", screen);
    }

    [Fact]
    public void WithoutSweepTicketsTheRaidShowsNoneAndItsCheersOpen()
    {
        string screen = Start.Run(Home(45, false).Then("call KPageRaidDetail ShowCheerClicked", "screen"));
        // Home with tickets false adds no item 7, so the sweep count reads ×0.
        Assert.Contains("mopItemCount \"×0\"", screen);
        Assert.Contains("pfShowCheer(Clone)", screen);
    }
}

using System;
using Xunit;

/// <summary>The tutorials: a new player's tutorial battle, then the guided tutorials' texts and highlights on home,
/// gacha and the header, and Skip.</summary>
public class TutorialTests
{
    // The getPlayer reply of a player whose finished tutorials are the set bits of GUIDESTEP (0: a new player) and who
    // has not completed the guide.
    static string NewPlayer(int guideStep, int level)
    {
        return "reply logic.playerHandler.getPlayer {\"playerInfo\": {\"id\": 1, \"inviteCode\": \"A1B2C3\", \"name\": \"Tester\", \"level\": " + level
            + ", \"vipLv\": 0, \"exp\": 0, \"gold\": 12345, \"soul\": 300, \"stamina\": 45, \"maxStamina\": 60, \"staminaUpTime\": 0, \"avatar\": 1,"
            + " \"curAHero\": 1, \"curAformation\": 100, \"curDformation\": 100, \"guildId\": 0, \"review\": 2, \"guideStep\": " + guideStep + "},"
            + " \"heroList\": [{\"id\": 1, \"heroId\": 1, \"level\": 5, \"exp\": 10, \"rank\": 0, \"rankLv\": 0, \"classLv\": 1, \"skill1Lv\": 5, \"skill2Lv\": 1, \"mkskillLv\": 1}],"
            + " \"formationList\": [{\"id\": 1, \"type\": 100, \"pos1\": 1, \"pos2\": 0, \"pos3\": 0, \"pos4\": 0, \"pos5\": 0, \"pos6\": 0, \"pos7\": 0, \"pos8\": 0, \"pos9\": 0}],"
            + " \"itemList\": [], \"equipList\": []}";
    }

    // The object shown right under the line of PARENT on a screen (what the tutorial's highlight stands in).
    static string Under(string screen, string parent)
    {
        string[] lines = screen.Split('\n');
        int i = Array.FindIndex(lines, l => l.Trim() == parent);
        return i < 0 || i + 1 == lines.Length ? null : lines[i + 1].Trim();
    }

    [Fact]
    public void ANewPlayerFightsTheTutorialBattleToItsEndThenHomeShowsTheGachaTutorial()
    {
        string[] s = Start.Run(new[] { NewPlayer(0, 1) }.Then(Start.ToHome).Then("wait 20", "screen", "call KUIDialog PlayNext", "wait 5",
            "routes", "screen")).Split("\nscene ");
        Assert.StartsWith("Battle", s[1]);
        Assert.Contains("lbText \"Too strong... We must fall back and gather more heroes.\"", s[1]);
        Assert.Contains("route logic.guideHandler.setCurrent {\"step\":1}", s[1]);
        Assert.StartsWith("MainUI", s[2]);
        Assert.Contains("lbText \"Heroes answer the summoning circle. Let us call some to our side.\"", s[2]);
    }

    [Fact]
    public void TheGachaTutorialTellsOfTheGachaOnHomeAndPointsAtTheGoldDrawOnTheGachaPage()
    {
        string[] s = Start.Run(new[] { NewPlayer(1, 5) }.Then(Start.ToHome).Then("screen", "call KUIDialog PlayNext", "screen",
            "call KPageNews Close", "click homeGacha", "screen")).Split("\nscene ");
        Assert.Contains("lbText \"Heroes answer the summoning circle. Let us call some to our side.\"", s[1]);
        Assert.Equal("tutorialSp", Under(s[2], "homeGacha [button]"));
        Assert.DoesNotContain("btnSkip", s[2]);
        Assert.Equal("tutorialSp", Under(s[3], "btnOneGold [button]"));
    }

    [Fact]
    public void TheFriendsTutorialPointsAtTheFriendButtonAndSkipEndsIt()
    {
        string[] s = Start.Run(new[] { NewPlayer(7, 12), "reply logic.guideHandler.setCurrent {\"guideStep\": 23}" }.Then(Start.ToHome)
            .Then("screen", "call KUIDialog PlayNext", "screen", "click btnSkip", "routes", "screen")).Split("\nscene ");
        Assert.Contains("lbText \"Friends lend their heroes in battle. Let us look at your assist hero.\"", s[1]);
        Assert.Equal("tutorialSp", Under(s[2], "friendBtn [button]"));
        Assert.Contains("btnSkip [button]", s[2]);
        Assert.Contains("route logic.guideHandler.setCurrent {\"step\":5}", s[2]);
        Assert.NotEqual("tutorialSp", Under(s[3], "friendBtn [button]"));
        Assert.DoesNotContain("pfDialog(Clone)", s[3]);
    }
}

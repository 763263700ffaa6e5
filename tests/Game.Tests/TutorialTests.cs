/*
 * Tests the tutorials by replaying touches. Each test queues a getPlayer reply carrying a
 * guideStep, reaches home with Start.ToHome, then clicks the named objects the tutorial waits for.
 * The checks use Under to find the object placed right under a highlighted button, Reported to
 * list the setCurrent steps sent, and the absence of "Exception" in the output. NewPlayer writes
 * the whole reply by hand, while Guided and WithHero37AndTwoGems edit the base reply through
 * Start.PlayerAt. Splitting on "\nscene " leaves the text before the first dump at index 0, so
 * dumps are counted from index 1.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The tutorials: a new player's tutorial battle, then the guided tutorials run by touches on what they highlight,
/// each reported once, and Skip.</summary>
public class TutorialTests
{
    // The getPlayer reply of a player whose finished tutorials are the set bits of GUIDESTEP (0: a new player) and who
    // has not completed the guide: a new player's hero 37 at level 1, an empty formation and five EXP potions.
    static string NewPlayer(int guideStep, int level)
    {
        // Only level and guideStep vary, both written unquoted as JSON numbers. The formation's
        // type 100 is the same number as curAformation and curDformation, and all nine positions
        // are 0.
        return "reply logic.playerHandler.getPlayer {\"playerInfo\": {\"id\": 1, \"inviteCode\": \"A1B2C3\", \"name\": \"Tester\", \"level\": " + level
            + ", \"vipLv\": 0, \"exp\": 0, \"gold\": 12345, \"soul\": 300, \"stamina\": 45, \"maxStamina\": 60, \"staminaUpTime\": 0, \"avatar\": 37,"
            + " \"curAHero\": 37, \"curAformation\": 100, \"curDformation\": 100, \"guildId\": 0, \"review\": 2, \"guideStep\": " + guideStep + "},"
            + " \"heroList\": [{\"id\": 37, \"heroId\": 37, \"level\": 1, \"exp\": 0, \"rank\": 0, \"rankLv\": 0, \"classLv\": 1, \"skill1Lv\": 1, \"skill2Lv\": 1, \"mkskillLv\": 1, \"pskillLv\": 1}],"
            + " \"formationList\": [{\"id\": 1, \"type\": 100, \"pos1\": 0, \"pos2\": 0, \"pos3\": 0, \"pos4\": 0, \"pos5\": 0, \"pos6\": 0, \"pos7\": 0, \"pos8\": 0, \"pos9\": 0}],"
            + " \"itemList\": [{\"itemId\": 1, \"itemCount\": 5, \"recordTime\": \"2024-01-01 00:00:00\"}], \"equipList\": []}";
    }

    // The base player at level 10 whose finished tutorials are the set bits of GUIDESTEP, with EDIT's changes.
    static string Guided(int guideStep, Action<LitJson.JsonData> edit = null)
    {
        // guideStep is overwritten and guideComplete set to null before EDIT runs, so an edit can
        // still change either field.
        return Start.PlayerAt(10, p =>
        {
            p["playerInfo"]["guideStep"] = guideStep;
            p["playerInfo"]["guideComplete"] = null;
            if (edit != null) edit(p);
        });
    }

    // The base player at level 10 with GUIDESTEP's finished tutorials, who also owns hero 37 at level 5 and the two gems
    // of its gem slots.
    static string WithHero37AndTwoGems(int guideStep)
    {
        return Guided(guideStep, p =>
        {
            // Both entries are appended to the base reply's lists, so the player keeps the base
            // heroes and items besides hero 37 and two of item 20104.
            p["heroList"].Add(LitJson.JsonMapper.ToObject("{\"id\": 37, \"heroId\": 37, \"level\": 5, \"exp\": 0, \"rank\": 0, \"rankLv\": 0, \"classLv\": 1, \"skill1Lv\": 1, \"skill2Lv\": 1, \"mkskillLv\": 1}"));
            p["itemList"].Add(LitJson.JsonMapper.ToObject("{\"itemId\": 20104, \"itemCount\": 2, \"recordTime\": \"2024-01-01 00:00:00\"}"));
        });
    }

    // The tutorial steps reported in OUTPUT.
    static string[] Reported(string output)
    {
        // The group captures the rest of the line, since "." stops at a newline. For example, the
        // line "route logic.guideHandler.setCurrent {"step":2}" gives {"step":2}; matches keep
        // their order in the output.
        return Regex.Matches(output, "route logic.guideHandler.setCurrent (.*)").Select(m => m.Groups[1].Value).ToArray();
    }

    // The object shown right under the line of PARENT on a screen (what the tutorial's highlight stands in).
    static string Under(string screen, string parent)
    {
        string[] lines = screen.Split('\n');
        // The trimmed line must equal PARENT exactly, so "homeGacha [button]" has to be the whole
        // line. Only the first such line counts.
        int i = Array.FindIndex(lines, l => l.Trim() == parent);
        // Null when PARENT is absent or is the last line, which makes the Equal checks fail.
        return i < 0 || i + 1 == lines.Length ? null : lines[i + 1].Trim();
    }

    [Fact]
    public void ANewPlayerFightsTheTutorialBattleToItsEndThenHomeShowsTheGachaTutorial()
    {
        // Each element holds everything printed up to the next dump. The "routes" run after
        // PlayNext therefore prints into s[1], which is why the step 1 route is checked there and
        // not in s[2].
        string[] s = Start.Run(new[] { NewPlayer(0, 1) }.Then(Start.ToHome).Then("wait 20", "screen", "call KUIDialog PlayNext", "wait 5",
            "routes", "call KPageNews Close", "screen")).Split("\nscene ");
        Assert.StartsWith("Battle", s[1]);
        Assert.Contains("lbText \"Too strong... We must fall back and gather more heroes.\"", s[1]);
        Assert.Contains("route logic.guideHandler.setCurrent {\"step\":1}", s[1]);
        Assert.StartsWith("MainUI", s[2]);
        Assert.Contains("lbText \"Heroes answer the summoning circle. Let us call some to our side.\"", s[2]);
    }

    [Fact]
    public void TheGachaTutorialRunsByTouchesFromHomeThroughBothDrawsTheNewNameAndTheFormationToItsBattle()
    {
        // Dumps split the run into five parts: after the first touch, after the gold draw, before
        // the quest, after the three formation frames, and after the battle. The routes printed
        // before a dump land in the element before it.
        string output = Start.Run(new[] { NewPlayer(1, 5) }
            .Then(Start.ToHome).Then("call KPageNews Close", "click btn", "screen", "click homeGacha",
            "click btnOneGold", "click pfEffectGacha3(Clone)", "screen", "click Button Confirm", "click retryBtn11", "click btnOneSoul",
            "click pfEffectGacha(Clone)", "click Button Confirm", "click retryBtn11", "click backButton", "click btn", "click homeMap",
            "type inputName Hero", "click confirmBtn", "routes", "screen", "click questBtn1", "click btnGo", "click 1001/frame", "click 1002/frame",
            "click 1003/frame", "screen", "click okButton", "wait 60", "routes", "screen"));
        string[] s = output.Split("\nscene ");
        Assert.Equal("tutorialSp", Under(s[1], "homeGacha [button]"));
        Assert.DoesNotContain("btnSkip", s[1]);
        Assert.Contains("Hero Name \"Hero 10\"", s[2]);
        Assert.Equal("tutorialSp", Under(s[2], "Button Confirm [button]"));
        Assert.Matches("route logic.playerHandler.changeName [^\n]*\"name\":\"Hero\"", s[2]);
        // Reported scans the whole output, across both routes dumps. Only one setCurrent line,
        // step 2, appears in all of it.
        Assert.Equal(new[] { "{\"step\":2}" }, Reported(output));
        Assert.Equal("tutorialSp", Under(s[3], "questBtn1 [button]"));
        // The formation's hints for heroes 10, 22 and 37, placed in that order, and its start button.
        Assert.Contains("pfTutorialText(Clone) \"A warrior fights up close. Put them in the front row.\"", s[4]);
        Assert.Equal("tutorialSp", Under(s[4], "okButton [button]"));
        // ":37" must be followed by "," or "}", so 37 has to be a whole value, not the start of a
        // longer number.
        Assert.Matches("route logic.playerHandler.saveFormation [^\n]*:37[,}]", s[4]);
        Assert.StartsWith("Battle", s[5]);
        Assert.Contains("pfPopupWin(Clone)", s[5]);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void TheGemTutorialSetsTwoGemsIntoHero37AndEndsBackHomeWhereTheNextTutorialFollows()
    {
        string output = Start.Run(new[] { WithHero37AndTwoGems(3) }.Then(Start.ToHome).Then("call KPageNews Close", "click btn", "click homeHero", "click Hero 37", "click crystalButton1", "click addCrystalButton",
            "click crystalButton6", "click addCrystalButton", "click closeButton", "click backButton", "screen", "click btn", "routes", "screen"));
        Assert.Contains("lbText \"Well done. Now on to the map for the next quest.\"", output);
        // The record of the finished tutorials moves on to the next one (the gem slots' tutorial), not back to the gacha's.
        Assert.Contains("lbText \"Each empty gem slot can take a gem. Fill them, then raise the hero's class.\"", output.Substring(output.LastIndexOf("\nscene ")));
        // "[^\n]*" keeps the match within one route line, so position 6 must appear in a
        // setCrystal line itself.
        Assert.Matches("route logic.heroHandler.setCrystal [^\n]*\"position\":6", output);
        Assert.Equal(new[] { "{\"step\":3}" }, Reported(output));
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void TheCrystalTutorialFillsHero37sGemSlotsThenRaisesItsRank()
    {
        // guideStep 7 starts straight at the gem slots. Touching "btn" on home leads there without
        // the hero list clicks of the previous test.
        string output = Start.Run(new[] { WithHero37AndTwoGems(7) }.Then(Start.ToHome).Then("call KPageNews Close", "click btn", "click crystalButton1", "click addCrystalButton", "click crystalButton6",
            "click addCrystalButton", "screen", "click crystalUpButton", "routes"));
        Assert.Equal("tutorialSp", Under(output.Split("\nscene ")[1], "crystalUpButton [button]"));
        Assert.Matches("route logic.heroHandler.setCrystal [^\n]*\"position\":6", output);
        Assert.Contains("route logic.heroHandler.rankLvUp {\"heroId\":37}", output);
        // Single with a value requires exactly one reported step equal to step 4, while the Equal
        // checks in the other tests also rule out any other step.
        Assert.Single(Reported(output), "{\"step\":4}");
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void TheTrainingTutorialFeedsAPotionAndLevelsASkillThriceThenEndsOnTheMap()
    {
        // The listInstance reply is queued in the same first block as getPlayer, so both answer
        // requests made after login.
        string output = Start.Run(new[] { NewPlayer(15, 10), "reply logic.questHandler.listInstance {\"mopUpPrice\": 2, \"questList\": [{\"questId\": 15, \"grade\": 3}]}" }
            .Then(Start.ToHome).Then("call KPageNews Close", "click btn", "click homeHero", "click 1001", "click addExpButton", "click AddButton",
            "click pfPopupAddExp(Clone)/closeButton", "click skillTabButton", "click lvlup_btn", "click lvlup_btn", "click lvlup_btn", "click closeButton",
            "click backButton", "click homeMap", "routes"));
        Assert.Contains("route logic.itemHandler.useItem", output);
        // Exactly three skillLvUp routes, one for each lvlup_btn click.
        Assert.Equal(3, Regex.Matches(output, "route logic.heroHandler.skillLvUp").Count);
        Assert.Equal(new[] { "{\"step\":6}" }, Reported(output));
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void TheForgeTutorialBuildsTheSteelSwordAndPointsAtItsEquipButton()
    {
        string output = Start.Run(new[] { Guided(63, p =>
        {
            // The edit empties the base equipment list and sets the fifth entry of the base item
            // list to 15. The index depends on the order of items in the base reply file.
            p["equipList"].Clear();
            p["itemList"][4]["itemCount"] = 15;
        }) }.Then(Start.ToHome).Then("call KPageNews Close", "click btn", "click homeHero", "click Hero 1", "click equipSlotWeapon",
            "click prefabEquibmentGrid(Clone)", "click 29990105", "click equipButton", "click btn", "click buildButton", "routes", "screen"));
        Assert.Contains("route logic.itemHandler.mergeEquip {\"targetEquipId\":105}", output);
        Assert.Equal(new[] { "{\"step\":7}" }, Reported(output));
        // Only the last dump, taken after the build, is checked for the highlight under the equip
        // button.
        Assert.Equal("tutorialSp", Under(output.Substring(output.LastIndexOf("\nscene ")), "equipBtn [button]"));
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void TheRewardTutorialPointsAtTheRewardsAndTellsOfThemOnTheirPage()
    {
        string output = Start.Run(new[] { Guided(255), "reply logic.questHandler.listInstance {\"mopUpPrice\": 2, \"questList\": [{\"questId\": 4, \"grade\": 3}]}" }
            .Then(Start.ToHome).Then("call KPageNews Close", "screen", "click homeReward", "screen", "click btn", "routes"));
        string[] s = output.Split("\nscene ");
        // s[1] is home after closing the news, with the highlight under the reward button. s[2] is
        // the reward page reached by touching it.
        Assert.Equal("tutorialSp", Under(s[1], "homeReward [button]"));
        Assert.Contains("PageReward(Clone)", s[2]);
        Assert.Contains("lbText \"Collect your rewards here whenever a task is done.\"", s[2]);
        Assert.Equal(new[] { "{\"step\":9}" }, Reported(output));
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void TheFriendsTutorialRunsByTouchesThroughTheAssistHeroAndBackHomeToTheMap()
    {
        // The assist hero is changed through the popup's OkButtonClicked call, not a click. The
        // last dump must then be the map reached from home.
        string output = Start.Run(new[] { NewPlayer(7, 12) }.Then(Start.ToHome).Then("call KPageNews Close", "click btn", "click friendBtn",
            "click selfAssist/frame", "click pfHead(Clone)/frame", "call KPopupChangeAssist OkButtonClicked", "click backButton", "click homeMap", "routes", "screen"));
        Assert.Contains("route logic.friendHandler.friendIndex", output);
        Assert.Equal(new[] { "{\"step\":5}" }, Reported(output));
        Assert.Contains("PageMap(Clone)", output.Substring(output.LastIndexOf("\nscene ")));
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void TheFriendsTutorialPointsAtTheFriendButtonAndSkipEndsIt()
    {
        string[] s = Start.Run(new[] { NewPlayer(7, 12) }.Then(Start.ToHome)
            .Then("call KPageNews Close", "screen", "call KUIDialog PlayNext", "screen", "click btnSkip", "routes", "screen")).Split("\nscene ");
        Assert.Contains("lbText \"Friends lend their heroes in battle. Let us look at your assist hero.\"", s[1]);
        Assert.Equal("tutorialSp", Under(s[2], "friendBtn [button]"));
        Assert.Contains("btnSkip [button]", s[2]);
        // routes runs after Skip but before the last dump, so its output falls in s[2]. The step 5
        // report is there once Skip has been clicked.
        Assert.Contains("route logic.guideHandler.setCurrent {\"step\":5}", s[2]);
        // NotEqual also passes when Under returns null, for example when friendBtn is no longer on
        // the screen.
        Assert.NotEqual("tutorialSp", Under(s[3], "friendBtn [button]"));
        Assert.DoesNotContain("pfDialog(Clone)", s[3]);
    }
}

/*
 * Scripts quest play as text steps joined with Then onto Start.ToHome and shared prefixes, and
 * Start.Run plays them and returns one output of screen dumps and, where asked, the routes sent. A
 * reply line ahead of ToHome sets the server's answer for a route, here mostly the quest list
 * naming which quests count as cleared and with what grade. Where several screens are dumped, a
 * test cuts the output at its last scene line or splits it on battle scenes, so each check reads
 * the screen it means.
 */
using Xunit;

/// <summary>Quest battles: from the map to a quest, its formation and the battle scene, won or lost; sweeps.</summary>
public class BattleTests
{
    /// <summary>
    /// Stops on quest 1's page without opening its formation, so sweep tests can start from that
    /// page.
    /// </summary>
    static readonly string[] ToQuest1 = Start.ToHome.Then("call KPageHome MapClicked", "click pfChapterButton(Clone)", "click grid/1");
    // The formation of the event quest, where the helper tabs show (quests under 41 hide them).
    static readonly string[] ToEventQuest = Start.ToHome.Then("call KPageHome MapClicked", "call KPageMap EventMapClicked", "click pfChapterButton(Clone)",
        "click grid/90101", "call KPageQuest OpenFormation");

    [Fact]
    public void AQuestBattleFromTheMapEndsInTheWinPopupWithTheRewardsAndStarsThenTheMap()
    {
        string screen = Start.Run(ToQuest1.Then("call KPageQuest OpenFormation", "call KPageFormation SaveFormStartBattle",
            "wait 40", "screen", "call KPopBattleWin ContinueButtonClicked", "wait 10", "screen"));
        Assert.Contains("scene Battle", screen);
        Assert.Contains("labelGold \"+120\"", screen);
        Assert.Contains("star3", screen);
        // Only the text from the last main-UI dump is searched, so the map must be showing after
        // Continue.
        Assert.Contains("PageMap(Clone)", screen.Substring(screen.LastIndexOf("scene MainUI")));
    }

    [Fact]
    public void ATwoWaveBattleGoesOnWithTheGoButtonToTheWinPopup()
    {
        // Lists quests 1 and 2 as cleared with 3 stars ahead of opening quest 3 at grid/3.
        string screen = Start.Run(new[] { "reply logic.questHandler.listInstance {\"mopUpPrice\": 2, \"questList\": [{\"questId\": 1, \"grade\": 3}, {\"questId\": 2, \"grade\": 3}]}" }
            .Then(Start.ToHome).Then("call KPageHome MapClicked", "click pfChapterButton(Clone)", "click grid/3", "call KPageQuest OpenFormation",
            "call KPageFormation SaveFormStartBattle", "wait 40", "click buttonGo", "wait 60", "screen"));
        // 2/2 shows the second wave was reached after the Go button.
        Assert.Contains("waveCountShow \"2/2\"", screen);
        Assert.Contains("pfPopupWin(Clone)", screen);
    }

    [Fact]
    public void ABattleWithAWeakFormationEndsInTheFailPopup()
    {
        // Quest 2 with the default formation is expected to lose, so the fail popup must show and
        // the win popup must not.
        string screen = Start.Run(Start.ToHome.Then("call KPageHome MapClicked", "click pfChapterButton(Clone)", "click grid/2",
            "call KPageQuest OpenFormation", "call KPageFormation SaveFormStartBattle", "wait 60", "screen"));
        Assert.Contains("pfPopupFail(Clone)", screen);
        Assert.DoesNotContain("pfPopupWin(Clone)", screen);
    }

    [Fact]
    public void SweepingAClearedQuestWithoutTicketsBuysTheRunAndShowsItsResult()
    {
        string screen = Start.Run(ToQuest1.Then("call KPageQuest MopUpOnce", "screen", "click OK", "wait 3", "screen"));
        Assert.Contains("labelContent \"Not enough sweep tickets. Spend 2 soul?\"", screen);
        Assert.Contains("PopMopUp(Clone)", screen);
    }

    [Fact]
    public void SweepingWithoutTicketsOrSoulShowsTheMessageAndSendsNothing()
    {
        // With the sweep price at 500 soul the game shows the buy-soul message, and the route list
        // proves no startInstance request was sent.
        string screen = Start.Run(new[] { "reply logic.questHandler.listInstance {\"mopUpPrice\": 500, \"questList\": [{\"questId\": 1, \"grade\": 3}]}" }
            .Then(ToQuest1).Then("call KPageQuest MopUpOnce", "click OK", "routes", "screen"));
        Assert.Contains("labelContent \"Not enough soul. Buy some?\"", screen);
        Assert.DoesNotContain("route logic.questHandler.startInstance", screen);
    }

    [Fact]
    public void AnEditedFormationWithAHelperIsSavedAndTakenIntoTheBattle()
    {
        // Clicking hero 1002 in the formation clears its slot, which is why pos2 is saved as 0;
        // the friend tab then offers helper Rover, id 501, who is taken into the fighter-info
        // request.
        string screen = Start.Run(ToEventQuest.Then("click 1002/frame", "call KPageFormation TabFriendButtonClicked",
            "screen", "click 1001/frame", "call KPageFormation SaveFormStartBattle", "routes", "screen"));
        Assert.Contains("tabFriendButton [button]", screen);
        Assert.Contains("nameLabel \"Rover\"", screen);
        Assert.Contains("route logic.playerHandler.saveFormation", screen);
        Assert.Contains("\"pos2\":0", screen);
        Assert.Contains("route logic.heroHandler.getFighterInfos", screen);
        Assert.Contains("\"helperIds\":[501]", screen);
        // The helper's model must be in the battle's last dump.
        Assert.Contains("c3(Clone)", screen.Substring(screen.LastIndexOf("scene Battle")));
    }

    [Fact]
    public void ResettingAQuestsDailyAttemptsRestoresThemForSoul()
    {
        string cleared = "{\"questId\": 1, \"grade\": 3}";
        // Builds the entries for quests 1 to 20, each cleared with 3 stars.
        for (int i = 2; i <= 20; i++) cleared += ", {\"questId\": " + i + ", \"grade\": 3}";
        string screen = Start.Run(new[] { "reply logic.questHandler.listInstance {\"mopUpPrice\": 2, \"questList\": [" + cleared
            + ", {\"questId\": 30001, \"grade\": 3, \"challengeTimes\": 0, \"resetTimes\": 2}]}" }.Then(Start.ToHome).Then("call KPageHome MapClicked",
            "call KPageMap ToggleMapLevel", "click pfChapterButton(Clone)", "click grid/30001", "call KPageQuest OpenFormation", "screen", "click OK", "routes", "screen"));
        Assert.Contains("labelContent \"Reset today's attempts for 20 soul?\"", screen);
        Assert.Contains("route logic.questHandler.resetClearTimes {\"questId\":30001}", screen);
        // The last main-UI dump follows the reset, so the restored quota is checked there.
        Assert.Contains("labelQuota \"3\"", screen.Substring(screen.LastIndexOf("scene MainUI")));
    }

    [Fact]
    public void AnEventQuestFromTheEventMapIsPlayedToTheWinPopup()
    {
        string screen = Start.Run(ToEventQuest.Then("call KPageFormation SaveFormStartBattle", "wait 40", "routes", "screen"));
        Assert.Contains("route logic.questHandler.getActChapterInfos", screen);
        Assert.Contains("\"questId\":90101", screen);
        Assert.Contains("pfPopupWin(Clone)", screen.Substring(screen.LastIndexOf("scene Battle")));
    }

    [Fact]
    public void ABattleWonWithAHelperOffersToAddTheHelperAsAFriend()
    {
        // Friends unlock at level 12; Rover, the helper, is no friend yet.
        string screen = Start.Run(new[] { Start.PlayerAt(12) }.Then(ToEventQuest).Then("click 1002/frame", "call KPageFormation TabFriendButtonClicked",
            "click 1001/frame", "call KPageFormation SaveFormStartBattle", "wait 40", "screen", "call KPopBattleWin AddButtonClicked",
            "call KPopupFriendDetail Button2Clicked", "routes", "screen"));
        Assert.Contains("pfPopupWin(Clone)", screen);
        // Six spaces of indent place the add-friend button inside the win popup.
        Assert.Matches("\n      btnAddFriend\n", screen);
        Assert.Contains("route logic.friendHandler.sendRequest", screen);
        // The receiver is sent as the string "501", not the number.
        Assert.Contains("\"receiver\":\"501\"", screen);
    }

    [Fact]
    public void Quest4AndEliteQuest30001WithTheirBossesAreFoughtToTheWinPopup()
    {
        string cleared = "{\"questId\": 1, \"grade\": 3}";
        for (int i = 2; i <= 20; i++) cleared += ", {\"questId\": " + i + ", \"grade\": 3}";
        string output = Start.Run(new[] { "reply logic.questHandler.listInstance {\"mopUpPrice\": 2, \"questList\": [" + cleared + "]}" }.Then(Start.ToHome)
            .Then("call KPageHome MapClicked", "click pfChapterButton(Clone)", "click grid/4", "call KPageQuest OpenFormation", "call KPageFormation SaveFormStartBattle",
            "wait 60", "click buttonGo", "wait 90", "screen", "call KPopBattleWin ContinueButtonClicked", "wait 10", "call KPageMap ToggleMapLevel",
            "click pfChapterButton(Clone)", "click grid/30001", "call KPageQuest OpenFormation", "call KPageFormation SaveFormStartBattle", "wait 120", "routes", "screen"));
        // Piece 1 holds the quest 4 battle dump and the route list printed before the second dump,
        // which must include the start of 30001; piece 2 is the elite battle's dump.
        string[] battles = output.Split("\nscene Battle");
        Assert.Contains("pfPopupWin(Clone)", battles[1]);
        Assert.Contains("\"questId\":30001", battles[1]);
        Assert.Contains("pfPopupWin(Clone)", battles[2]);
        Assert.DoesNotContain("Exception", output);
    }

    [Fact]
    public void Hero37StandsOnHomeAsTheAvatarAndFightsAQuestToTheWinPopup()
    {
        string output = Start.Run(new[] { Start.PlayerAt(5, p =>
        {
            // Adds hero 37 to the roster, puts it in slot 3 of the first formation and makes it
            // the avatar.
            p["heroList"].Add(LitJson.JsonMapper.ToObject("{\"id\": 37, \"heroId\": 37, \"level\": 5, \"exp\": 0, \"rank\": 0, \"rankLv\": 0, \"classLv\": 1, \"skill1Lv\": 1, \"skill2Lv\": 1, \"mkskillLv\": 1}"));
            p["formationList"][0]["pos3"] = 37;
            p["playerInfo"]["avatar"] = 37;
        }) }.Then(Start.ToHome).Then("screen", "call KPageHome MapClicked", "click pfChapterButton(Clone)", "click grid/1", "call KPageQuest OpenFormation",
            "call KPageFormation SaveFormStartBattle", "wait 60", "screen"));
        string[] scenes = output.Split("\nscene Battle");
        // Piece 0 is the home screen before any battle, where hero 37 stands as the avatar; piece
        // 1 is the battle it fights in.
        Assert.Contains("\nc37(Clone)", scenes[0]);
        Assert.Contains("\nc37(Clone)", scenes[1]);
        Assert.Contains("pfPopupWin(Clone)", scenes[1]);
        Assert.DoesNotContain("Exception", output);
    }
}

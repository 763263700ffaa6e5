/*
 * Checks the jobs reached from the home page by queuing a quest list that unlocks the reward page
 * and then logging in through Start.ToHome. Most tests go through the local Run, which puts that
 * reply ahead of the login commands. Outputs holding several screens are split on the MainUI or
 * Battle scene header, so index 1 is the first such screen. The settings test instead uses
 * Start.Runs with two command lists, to show that what the first run changed is read back in the
 * second.
 */
using Xunit;

/// <summary>The home jobs: rewards, the player's name and avatar, settings, binding the account, gift codes, the
/// review prompt, help, the community link and story dialogue.</summary>
public class HomeTests
{
    // The reward page opens once quest 4 is cleared.
    const string Quest4Cleared = "reply logic.questHandler.listInstance {\"mopUpPrice\": 2, \"questList\": [{\"questId\": 1, \"grade\": 3}, {\"questId\": 2, \"grade\": 3}, {\"questId\": 3, \"grade\": 3}, {\"questId\": 4, \"grade\": 3}]}";

    /// <summary>
    /// Joins the quest reply, the login commands and the test's own commands into one run, in that
    /// order.
    /// </summary>
    static string Run(params string[] commands)
    {
        return Start.Run(new[] { Quest4Cleared }.Then(Start.ToHome).Then(commands));
    }

    [Fact]
    public void ADailyRewardABoxTheSignInAndAnAchievementAreClaimedAndTheResourcesGrow()
    {
        string screen = Run("call KPageHome RewardClicked", "click dailyGrid/pfRewardItem(Clone)", "call KPageReward Box1Clicked",
            "call KPopDailyRewardBox OnButtonClicked", "call KPageReward SignClicked", "click signGrid/pfSignItem(Clone)",
            "call KPageReward AchClicked", "click achieveGrid/pfRewardItem(Clone)", "screen");
        // Gold rises from 12345 to 13845, 1500 in all over the four claims, and soul rises from
        // 300 to 360.
        Assert.Contains("labelGold \"13845\"", screen);
        Assert.Contains("labelSoul \"360\"", screen);
        Assert.Contains("signDaysLabel \"Days signed in: [edc06d]1[-]\"", screen);
        Assert.Contains("description \"Own 5 heroes.\"", screen);
    }

    [Fact]
    public void ADailyTasksGoButtonOpensItsPage()
    {
        string screen = Run("call KPageHome RewardClicked", "click goPageBtn", "screen");
        Assert.Contains("PageGacha(Clone)", screen);
    }

    [Fact]
    public void AnEmptyNameIsRefusedAndANewNameShowsOnHomeAndInThePlayerInfo()
    {
        // The first submit runs with the name field untouched, so the empty name meets the length
        // rule; pfButton1 is clicked on that message before the real name is typed.
        string screen = Run("call KPageHome PlayerInfoClicked", "call KPopupPlayerInfo OnChangeNameClicked",
            "call KPopupChangeName OnSubmitClick", "screen", "click pfButton1(Clone)", "type inputName Hero", "call KPopupChangeName OnSubmitClick", "screen");
        string[] screens = screen.Split("scene MainUI");
        Assert.Contains("labelContent \"A name has 2 to 8 characters and no spaces.\"", screens[1]);
        Assert.Contains("nameLabel \"Hero\"", screens[2]);
        Assert.Contains("lbName \"Hero\"", screens[2]);
    }

    [Fact]
    public void TheRandomNameComesFromTheNamesTableAndIsAccepted()
    {
        string screen = Run("call KPageHome PlayerInfoClicked", "call KPopupPlayerInfo OnChangeNameClicked", "call KPopupChangeName RandomClicked",
            "call KPopupChangeName OnSubmitClick", "screen");
        // The name must be one of the two first words joined to one of the two second words, with
        // no space between them.
        Assert.Matches("lbName \"(Brave|Swift)(Fox|Owl)\"", screen);
    }

    [Fact]
    public void TheAvatarChangesToTheChosenHeroWhoStandsOnHome()
    {
        string screen = Run("call KPageHome PlayerInfoClicked", "call KPopupPlayerInfo EditAvatar", "call KPopChangeAvatar Select 2",
            "call KPopChangeAvatar ConfirmChange", "call KPopupPlayerInfo EditAvatar", "screen");
        // After the change, the entry named 0 is listed after entry 1 and carries the mark child
        // right under its face.
        Assert.Matches("\n        1 \\[button\\]\n(.*\n)*        0 \\[button\\]\n          face\n          mark", screen);
        // The home model swaps from c1 to c2, so the hero standing on home follows the chosen
        // avatar.
        Assert.Contains("\nc2(Clone)", screen);
        Assert.DoesNotContain("\nc1(Clone)", screen);
    }

    [Fact]
    public void TheSettingsSurviveARestart()
    {
        // The first list turns sound effects off and picks blood position 2 before going back; the
        // second list starts again from login and only opens the settings.
        string[] runs = Start.Runs(null, Start.ToHome.Then("call KUIHeader GoToConfig", "click togSE", "click togBloodPosition2", "screen", "call KUIPage Back"),
            Start.ToHome.Then("call KUIHeader GoToConfig", "screen"));
        // Choosing position 2 turns position 0 off, so the positions act as one group.
        Assert.Contains("togBloodPosition0 [off]", runs[0]);
        Assert.Contains("togSE [off]", runs[1]);
        Assert.Contains("togBGM [on]", runs[1]);
        Assert.Contains("togBloodPosition0 [off]", runs[1]);
        Assert.Contains("togBloodPosition2 [on]", runs[1]);
    }

    [Fact]
    public void TheOpeningMoviePlaysAndTheSoulDetailShows()
    {
        string output = Run("call KUIHeader GoToConfig", "call KPageConfig PlayOP", "call KPageConfig SoulButtonClicked", "screen");
        Assert.Contains("Handheld.PlayFullScreenMovie: op.mp4", output);
        Assert.Contains("labelContent \"Soul 300 (paid 0, free 300)\"", output);
    }

    [Fact]
    public void AGuestBindsItsAccountThenAddsAnEmail()
    {
        // The first confirm binds a name and password; the popup is then opened again and
        // confirmed with only the mail field filled.
        string screen = Run("call KUIHeader GoToConfig", "call KPageConfig BindAccount", "type nameInput alice1", "type pwdInput secret1",
            "type confirmPwdInput secret1", "call KPopAccountCreate ConfirmClicked", "call KPageConfig BindAccount",
            "type mailInput alice@example.com", "call KPopAccountCreate ConfirmClicked", "call KPageConfig BindAccount", "screen");
        Assert.Contains("nameInput input=\"alice1\"", screen);
        Assert.Contains("mailInput input=\"alice@example.com\"", screen);
        // Once both the account and the mail are set, the popup opens without its confirm button.
        Assert.DoesNotContain("confirmBtn [button]", screen);
    }

    [Fact]
    public void AGiftCodeTheServerRefusesShowsItsErrorAndAnAcceptedOneIsRedeemed()
    {
        // Each code command sets the result for the next exchangeCode request: 30001 brings the
        // used-code message and 200 brings the redeemed message.
        string screen = Run("call KUIHeader GoToConfig", "call KPageConfig OpenGiftCode", "type inputStr ABC 123",
            "code logic.playerHandler.exchangeCode 30001", "call KPopGiftCode ConfirmInput", "screen", "click pfButton1(Clone)",
            "code logic.playerHandler.exchangeCode 200", "call KPopGiftCode ConfirmInput", "screen");
        string[] screens = screen.Split("scene MainUI");
        Assert.Contains("labelContent \"This code has already been used.\"", screens[1]);
        Assert.Contains("labelContent \"The code is redeemed: the gift is in your mail.\"", screens[2]);
    }

    [Fact]
    public void TheReviewPromptOpensTheStoreAndThanksTheReviewer()
    {
        string screen = Run("call KUIHeader GoToConfig", "call KPageConfig OpenReview", "call KPopReview Review", "screen");
        Assert.Contains("Application.OpenURL: http://service.example/googlePlay", screen);
        Assert.Contains("labelContent \"Thank you for your review!\"", screen);
    }

    [Fact]
    public void HelpListsItsTopicsAndShowsOne()
    {
        string screen = Run("call KUIHeader GoToConfig", "call KPageConfig goToHelp", "screen", "click helpScrollGrid/helpItem(Clone)", "screen");
        Assert.Contains("itemLabel \"Rewards\"", screen);
        Assert.Contains("helpContent \"Each quest costs stamina; it comes back over time.\"", screen);
    }

    [Fact]
    public void TheCommunityLinkOpensItsPage()
    {
        string output = Run("call KIAPManager OpenLobiCommunity");
        Assert.Contains("Application.OpenURL: https://web.lobi.co/", output);
    }

    [Fact]
    public void QuestOnesStoryPlaysLineByLineBeforeItsFirstBattle()
    {
        // An empty quest list means quest one has never been cleared, which is the case where its
        // story plays before the battle.
        string screen = Start.Run(new[] { "reply logic.questHandler.listInstance {\"mopUpPrice\": 2, \"questList\": []}" }.Then(Start.ToHome)
            .Then("call KPageHome MapClicked", "click pfChapterButton(Clone)", "click grid/1", "call KPageQuest OpenFormation",
            "call KPageFormation SaveFormStartBattle", "wait 5", "screen", "click pfDialog(Clone)/btn", "screen", "click pfDialog(Clone)/btn", "screen"));
        string[] screens = screen.Split("scene Battle");
        Assert.Contains("lbName \"Hero 1\"\n    lbText \"Let us go.\"", screens[1]);
        Assert.Contains("lbName \"Hero 2\"\n    lbText \"The enemy waits ahead.\"", screens[2]);
        // After the second line is clicked through, the dialogue is gone from the third battle
        // screen.
        Assert.DoesNotContain("pfDialog(Clone)", screens[3]);
    }
}

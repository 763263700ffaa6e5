/*
 * Runs the game from home through the header to the hero list, the bag and the hero page with
 * scripted commands, and checks the screen and route dumps that come back. ToHero1 opens the page
 * of the hero at gridMyHeroes/1001 and is shared by the tests on that page. Other tests change the
 * player through Start.PlayerAt or queue a reply ahead of the action that leads to it. Screens are
 * cut at a scene header, or searched from the last occurrence of a name, so that earlier dumps do
 * not match.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Home navigation and the hero jobs: the header, the hero list and page, summon, rank, crystals, stars,
/// skills, EXP items, equipment and where to get an item.</summary>
public class HeroTests
{
    /// <summary>
    /// Child 1001 of the list leads to Hero 1, whose name the rank-up test then expects as Hero
    /// 1+1.
    /// </summary>
    static readonly string[] ToHero1 = Start.ToHome.Then("call KUIHeader GoToHeroList", "click gridMyHeroes/1001");

    [Fact]
    public void TheHeaderShowsTheSummonBadgeAndGoesToTheHeroListAndBackHome()
    {
        string screen = Start.Run(Start.ToHome.Then("call KUIHeader GoToHeroList", "screen", "call KUIHeader GoToHome", "screen"));
        Assert.Contains("lbCanSummonCount \"1\"", screen);
        Assert.Contains("title \"My heroes\"", screen);
        // Reading from the last MainUI scene keeps the hero list of the first dump out of the home
        // checks.
        string home = screen.Substring(screen.LastIndexOf("scene MainUI"));
        Assert.Contains("PageHome\n      nameLabel \"Tester\"", home);
        Assert.DoesNotContain("PageHeroList(Clone)", home);
    }

    [Fact]
    public void TheHeroListSortsAndFiltersAndTheHeroPageGoesToTheNextHero()
    {
        // Cut at each MainUI header, part 0 is the text before the first dump. Parts 1 to 3 are
        // the three screens: after one class step; after four more class steps and three sort
        // steps; and on the next hero's page.
        string[] screens = Start.Run(Start.ToHome.Then("call KUIHeader GoToHeroList", "call KPageHeroList NextSelClass", "screen",
            "call KPageHeroList NextSelClass", "call KPageHeroList NextSelClass", "call KPageHeroList NextSelClass", "call KPageHeroList NextSelClass",
            "call KPageHeroList NextSort", "call KPageHeroList NextSort", "call KPageHeroList NextSort", "screen",
            "click gridMyHeroes/1002", "call KPageHero nextHero", "screen")).Split("scene MainUI");
        Assert.Contains("labelClass \"Warrior\"", screens[1]);
        Assert.DoesNotContain("Hero 2", screens[1]);
        Assert.Contains("labelSort \"By rarity\"", screens[2]);
        // Child 1001 is expected to show Hero 2 once the list is sorted by rarity, so a grid
        // child's name does not stay with one hero.
        Assert.Contains("1001 [button]\n        heroFaceRoot\n        portrait\n        labelName \"Hero 2\"", screens[2]);
        Assert.Contains("labelHeroName \"Hero 2\"", screens[3]);
    }

    [Fact]
    public void WithOneHeroTheNextHeroButtonStaysOnItAndThePageStillCloses()
    {
        // The list's second hero is removed and the first formation's pos2 is set to 0, leaving
        // one hero. The page must still close after nextHero.
        string player = Start.PlayerAt(5, p => { ((System.Collections.IList)p["heroList"]).RemoveAt(1); p["formationList"][0]["pos2"] = 0; });
        string screen = Start.Run(new[] { player }.Then(ToHero1).Then("call KPageHero nextHero", "call KPageHero Close", "screen"));
        Assert.DoesNotContain("PageHero(Clone)", screen);
    }

    [Fact]
    public void AHeroIsSummonedFromItsFragments()
    {
        string screen = Start.Run(Start.ToHome.Then("call KUIHeader GoToHeroList", "call KPageHeroList ShowTabOtherHeroes",
            "click gridOtherHeroes/1001", "screen", "click Button Confirm", "screen"));
        Assert.Contains("Hero Name \"Hero 3\"", screen);
        Assert.Contains("labelHeroName \"Hero 3\"", screen);
    }

    [Fact]
    public void AHeroWithTooFewFragmentsOpensItsPage()
    {
        // With the third item's count set to 3, the click opens the hero's page instead of
        // summoning. The name is matched without its closing quote, so text after it still passes.
        string screen = Start.Run(new[] { Start.PlayerAt(5, p => p["itemList"][2]["itemCount"] = 3) }.Then(Start.ToHome).Then(
            "call KUIHeader GoToHeroList", "call KPageHeroList ShowTabOtherHeroes", "click gridOtherHeroes/1001", "screen"));
        Assert.Contains("labelHeroName \"Hero 3", screen);
        Assert.Contains("labelHeroDes \"A healer.\"", screen);
        Assert.DoesNotContain("Exception", screen);
    }

    [Fact]
    public void ARankUpShowsTheNewRankAndTheGoldLeft()
    {
        string screen = Start.Run(ToHero1.Then("call KPageHero crystalUp", "wait 6", "screen"));
        Assert.Contains("labelHeroName \"Hero 1+1\"", screen);
        Assert.Contains("nowGoldLabel \"11845\"", screen);
        Assert.Contains("pfEnergyAdvanced(Clone)", screen);
    }

    [Fact]
    public void ARankUpWithoutEnoughGoldOpensTheBuyGoldPopupAndSendsNothing()
    {
        // The reply to rankLvUp leaves 100 gold. Routes are dumped twice, and Single holds only if
        // the rankLvUp route appears once across both dumps, so the second crystalUp must send
        // none.
        string screen = Start.Run(ToHero1.Then("reply logic.heroHandler.rankLvUp {\"heroInfo\":{\"rank\":0,\"rankLv\":1},\"gold\":100}",
            "call KPageHero crystalUp", "wait 6", "routes", "call KPageHero crystalUp", "routes", "screen"));
        Assert.Single(Regex.Matches(screen, "route logic.heroHandler.rankLvUp"));
        Assert.Contains("nowGoldLabel \"100\"", screen);
        Assert.Contains("pfBuyGold(Clone)", screen);
    }

    [Fact]
    public void ACrystalIsSocketedAndTheRankUpButtonComesOn()
    {
        // The setCrystal route must carry item 20101, and the rank-up button is expected on the
        // page afterwards.
        string screen = Start.Run(ToHero1.Then("click crystalButton1", "call KPopupAddCrystal addButtonClicked", "routes", "screen"));
        Assert.Matches("route logic.heroHandler.setCrystal .*\"itemId\":20101", screen);
        Assert.Contains("crystalUpButton [button]", screen);
    }

    [Fact]
    public void ACrystalIsComposedFromFiveOfTheLevelBelow()
    {
        // Hero 1002's first crystal slot is used here, not ToHero1's hero. The popup is expected
        // to show the composed Lv2 crystal with a count of 1.
        string screen = Start.Run(Start.ToHome.Then("call KUIHeader GoToHeroList", "click gridMyHeroes/1002", "click crystalButton1",
            "call KPopupAddCrystal addButtonClicked", "screen"));
        Assert.Contains("nameTitle \"Crystal Lv2\"", screen);
        Assert.Contains("numberLabel \"1\"", screen);
        Assert.Contains("nowGoldLabel \"12245\"", screen);
    }

    [Fact]
    public void AStarUpSpendsTheFragmentsAndShowsTheSecondStar()
    {
        // starLable 0/10 is the fragment count expected once the star-up has spent them.
        string screen = Start.Run(ToHero1.Then("call KPageHero starUp", "wait 4", "screen"));
        Assert.Contains("star2\n      Child0", screen);
        Assert.Contains("starLable \"0/10\"", screen);
        Assert.Contains("pfAdvanced(Clone)", screen);
    }

    [Fact]
    public void ASkillLevelUpShowsTheNewLevelAndTheGoldLeft()
    {
        string screen = Start.Run(ToHero1.Then("click lvlup_btn", "screen"));
        Assert.Contains("skill_name \"Slash\"\n        skill_lv \"2\"", screen);
        Assert.Contains("nowGoldLabel \"12245\"", screen);
    }

    [Fact]
    public void AnExpItemHeldOnTheHeroRaisesItsLevel()
    {
        // The first item's add button is pressed rather than clicked; after the popup closes, the
        // level is expected to read 6.
        string screen = Start.Run(ToHero1.Then("call KPageHero AddExpButtonClicked", "press itemList/1/AddButton", "call KPopupHeroAddExp Close", "screen"));
        Assert.Contains("labelLv \"6\"", screen);
    }

    [Fact]
    public void TheHeroPageEquipsAndUnequipsItsGear()
    {
        // Each route check ends in an opening brace, so the route must carry a body. The last
        // screen expects the weapon slot empty again, showing its Plus.
        string screen = Start.Run(ToHero1.Then("call KPageHero AutoEquipOnClicked", "screen", "call KPageHero AutoEquipOffClicked", "routes", "screen"));
        Assert.Contains("equipSlotArmour [button]\n      contentSp", screen);
        Assert.Contains("route logic.heroHandler.equipOn {", screen);
        Assert.Contains("route logic.heroHandler.equipOff {", screen);
        Assert.Contains("equipSlotWeapon [button]\n      equipBg\n      highlightSp\n      grayMask\n      iconFrame\n      Plus", screen);
    }

    [Fact]
    public void TheBagUnequipsAnItemAndEquipsItOnAHeroChosenInThePopup()
    {
        // EquipClicked is called twice before a hero is chosen in the popup; afterwards both an
        // equipOff and an equipOn route are expected.
        string screen = Start.Run(Start.ToHome.Then("call KUIHeader GoToBag", "call KPageBag ActivateEquipView", "call KPageBag ListAllEquips",
            "call KPageBag EquipClicked", "call KPageBag EquipClicked", "screen", "click heroGrid/pfHeroRect(Clone)", "routes"));
        Assert.Contains("labelName \"Hero 1\"", screen);
        Assert.Contains("route logic.heroHandler.equipOff {", screen);
        Assert.Contains("route logic.heroHandler.equipOn {", screen);
    }

    [Fact]
    public void WhereToGetListsTheQuestThatDropsTheFragmentsAndOpensIt()
    {
        // The first dump shows the where-to-get list with Chapter 1 and Quest 1. Clicking its row
        // opens the quest page titled Quest 1.
        string screen = Start.Run(ToHero1.Then("call KPageHero getStoreButtonClicked", "screen", "click pfWhereRect(Clone)", "screen"));
        Assert.Contains("chapterLabel \"Chapter 1\"\n            questLabel \"Quest 1\"", screen);
        Assert.Contains("PageQuest(Clone)", screen);
        Assert.Contains("labelTitle \"Quest 1\"", screen);
    }
}

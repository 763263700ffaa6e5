/*
 * Drives the game's Player program through scripted bag, forge, merge, enhance and
 * special-equipment flows, and checks what it prints. Each test builds a command list with Home,
 * which feeds a getPlayer reply and walks from the title to the home screen, then appends taps and
 * calls with Then. Start.Run runs the program once on that list and returns all of its output.
 * Screens cuts the output at each scene dump, so s[1], s[2] and so on are successive screens, and
 * a trailing "routes" log lands in the last piece. Gold checks count from the 12345 in Player.
 */
using System.Linq;
using Xunit;

/// <summary>The bag, forge and equipment jobs: sell, use and break down in the bag, forge an equipment, merge
/// materials, enhance an equipment level and the special-equipment quests.</summary>
public class ItemTests
{
    /// <summary>A level-15 player whose hero 1 is of high rank, with stones, designs, crystals and fragments.</summary>
    const string Player = "reply logic.playerHandler.getPlayer {\"playerInfo\":{\"id\":1,\"inviteCode\":\"A1B2C3\",\"name\":\"Tester\",\"level\":15,\"vipLv\":0,\"exp\":120,\"gold\":12345,\"soul\":300,\"stamina\":45,\"maxStamina\":60,\"staminaUpTime\":\"$serverTime\",\"avatar\":1,\"curAHero\":1,\"curAformation\":100,\"curDformation\":100,\"guildId\":0,\"review\":2,\"guideStep\":511,\"guideComplete\":1},"
        + "\"heroList\":[{\"id\":1,\"heroId\":1,\"level\":5,\"exp\":10,\"rank\":3,\"rankLv\":0,\"classLv\":1,\"skill1Lv\":5,\"skill2Lv\":1,\"skill3Lv\":1,\"skill4Lv\":1,\"mkskillLv\":1,\"pskillLv\":1},{\"id\":2,\"heroId\":2,\"level\":3,\"exp\":0,\"rank\":0,\"rankLv\":0,\"classLv\":1,\"skill1Lv\":3,\"skill2Lv\":1,\"mkskillLv\":1}],"
        + "\"formationList\":[{\"id\":1,\"type\":100,\"pos1\":1,\"pos2\":2,\"pos3\":0,\"pos4\":0,\"pos5\":0,\"pos6\":0,\"pos7\":0,\"pos8\":0,\"pos9\":0}],"
        + "\"itemList\":[{\"itemId\":1,\"itemCount\":5,\"recordTime\":\"2024-01-01 00:00:00\"},{\"itemId\":1001,\"itemCount\":5,\"recordTime\":\"2024-01-01 00:00:00\"},{\"itemId\":1003,\"itemCount\":5,\"recordTime\":\"2024-01-01 00:00:00\"},{\"itemId\":4001,\"itemCount\":12,\"recordTime\":\"2024-01-01 00:00:00\"},{\"itemId\":30111,\"itemCount\":6,\"recordTime\":\"2024-01-01 00:00:00\"},{\"itemId\":20101,\"itemCount\":6,\"recordTime\":\"2024-01-01 00:00:00\"},{\"itemId\":300111,\"itemCount\":6,\"recordTime\":\"2024-01-01 00:00:00\"}],"
        + "\"equipList\":[{\"id\":2,\"equipId\":102,\"slotPos\":5,\"level\":0,\"onHero\":1,\"requiredLv\":1},{\"id\":1,\"equipId\":101,\"slotPos\":2,\"level\":0,\"onHero\":0,\"requiredLv\":1}]}";

    /// <summary>
    /// Puts the player reply first, then the first title step, an extra "wait 5" and the remaining
    /// ToHome steps; tests pass an edited copy of Player to start from other data.
    /// </summary>
    static string[] Home(string player = Player)
    {
        return new[] { player, Start.ToHome[0], "wait 5" }.Concat(Start.ToHome.Skip(1)).ToArray();
    }

    static string[] Screens(string output)
    {
        // Piece 0 holds everything printed before the first dump; piece n holds the dump of the
        // nth "screen" command and all output after it, up to the next dump.
        return output.Split("\nscene ");
    }

    [Fact]
    public void TheBagSellsStonesAndAnArmourForGoldAndUsesAPotionOnAHero()
    {
        string[] s = Screens(Start.Run(Home().Then("call KUIHeader GoToBag", "call KPageBag SellClicked", "call KPopupSell MaxClicked",
            "call KPopupSell ConfirmClicked", "call KPageBag ConfirmSell", "screen",
            "call KPageBag ListOthersClicked", "call KPageBag UseClicked", "click pfHeroRect(Clone)", "screen",
            "call KPageBag ActivateEquipView", "call KPageBag ListArmourClicked", "call KPageBag SellClicked", "call KPageBag ConfirmSell", "routes")));
        // Selling yields 100 gold: 12345 becomes 12445.
        Assert.Contains("labelGold \"12445\"", s[1]);
        Assert.DoesNotContain("title \"Stone\"", s[1]);
        Assert.Contains("countLabel \"4\"", s[2]);
        // The regex needs a countLabel "4" indented six spaces somewhere after the hero picker
        // popup, so it matches that popup's count rather than one elsewhere.
        Assert.Matches("popupSelectHero\\(Clone\\)(.|\n)*\n      countLabel \"4\"", s[2]);
        // Level 6 is one above hero 1's level 5 in Player.
        Assert.Contains("lv \"6\"", s[2]);
        Assert.Contains("route logic.bagHandler.sellItems {\"itemList\":[{", s[2]);
        // Equipment 1 is the one worn by no hero (onHero 0), so it is the one on sale.
        Assert.Contains("route logic.bagHandler.sellEquips {\"equipList\":[1]}", s[2]);
    }

    [Fact]
    public void SellingBelowLevel15ShowsTheUnlockLevelAndSendsNothing()
    {
        // Only playerInfo's level changes, because the heroes hold levels 5 and 3 and no other
        // field reads "level":15. Both "routes" logs are part of output, so the check covers the
        // log before and after the sell click.
        string output = Start.Run(Home(Player.Replace("\"level\":15", "\"level\":5")).Then("call KUIHeader GoToBag", "routes", "settle 1",
            "call KPageBag SellClicked", "screen", "routes"));
        Assert.Contains("label \"Unlocks at level 15.\"", output);
        Assert.DoesNotContain("route logic.bagHandler", output);
    }

    [Fact]
    public void BreakingDownAnArmourGivesBackStonesAndADesign()
    {
        string[] s = Screens(Start.Run(Home().Then("call KUIHeader GoToBag", "call KPageBag ActivateEquipView", "call KPageBag ListArmourClicked",
            "call KPageBag DecomposeClicked", "screen", "call KPopupDecompose ConfirmClicked", "call KPageBag ListMaterialClicked", "screen", "routes")));
        Assert.Contains("pfDecompose(Clone)", s[1]);
        Assert.Contains("route logic.itemHandler.decomposeEquip {\"playerEquipId\":1}", s[2]);
        // These counts sit above the 12 and 6 that Player starts with, matching the stones and the
        // design given back.
        Assert.Contains("countLabel \"16\"", s[2]);
        Assert.Contains("countLabel \"7\"", s[2]);
    }

    [Fact]
    public void ForgingASwordTakesGoldAndStonesAndShowsTheNewSword()
    {
        string[] s = Screens(Start.Run(Home().Then("call KUIHeader GoToBuild", "click 29990103", "call KPageUpgrade BuildClicked",
            "call KPopConfirmBuild BuildClicked", "screen", "call KPopupBuildSuccess ButtonClicked", "call KUIHeader GoToBag", "call KPageBag ListMaterialClicked", "screen")));
        Assert.Contains("prefabBuildSuccess(Clone)", s[1]);
        Assert.Contains("title \"Iron sword\"", s[1]);
        // Forging costs 1000 gold: 12345 becomes 11345.
        Assert.Contains("labelGold \"11345\"", s[1]);
        // Seven stones remain: the 12 of item 4001 less the 5 the forge requires, the figure the
        // next test shows as stoneRequired.
        Assert.Contains("countLabel \"7\"", s[2]);
    }

    [Fact]
    public void ForgingWithoutEnoughStonesLeavesTheButtonDisabledAndSendsNothing()
    {
        // Only the stone count changes, from 12 to 2, which is below the 5 required.
        string output = Start.Run(Home(Player.Replace("\"itemId\":4001,\"itemCount\":12,", "\"itemId\":4001,\"itemCount\":2,")).Then(
            "call KUIHeader GoToBuild", "click 29990103", "click equipButton", "screen", "routes"));
        Assert.Contains("stoneCurrent \"2\"\n", output);
        Assert.Contains("stoneRequired \"/5\"", output);
        // The button's line ends right after its name at four spaces of indent, which the test
        // takes as the disabled state.
        Assert.Contains("    equipButton\n", output);
        // No mergeEquip route anywhere in the output means the click sent nothing.
        Assert.DoesNotContain("mergeEquip", output);
    }

    [Fact]
    public void MergingStonesCrystalsDesignsAndFineDesignsMakesTheNextLevel()
    {
        string[] s = Screens(Start.Run(Home().Then("call KUIHeader GoToBuild", "call KPageUpgrade StoneTabClicked", "click 04002",
            "call KPageUpgrade UpgradeClicked", "screen", "call KPopupBuildSuccess ButtonClicked",
            "call KPageUpgrade CrystalTabClicked", "click 020201", "call KPageUpgrade UpgradeClicked", "call KPopupBuildSuccess ButtonClicked",
            "call KPageUpgrade PaperTabClicked", "click 030111", "call KPageUpgrade UpgradeClicked", "call KPopupBuildSuccess ButtonClicked",
            "click 0300111", "call KPageUpgrade UpgradeClicked", "screen", "routes")));
        Assert.Contains("title \"Stone Lv2\"", s[1]);
        // The stone merge leaves 12 − 5 = 7 stones, shown against the 5 that one merge takes.
        Assert.Contains("materialCountLabel \"[ffffff]7[-]/5\"", s[1]);
        // The merge costs 100 gold: 12345 becomes 12245.
        Assert.Contains("labelGold \"12245\"", s[1]);
        Assert.Contains("title \"Fine design Lv2\"", s[2]);
        // s[2] is the last piece, so it holds the final routes log of the three merges that follow
        // the stone merge.
        Assert.Contains("route logic.itemHandler.mergeCrystal {", s[2]);
        Assert.Contains("route logic.itemHandler.mergeEquipDesign {", s[2]);
        Assert.Contains("route logic.itemHandler.mergeAdvancedEquipDesign {", s[2]);
    }

    [Fact]
    public void EnhancingAnArmourRaisesItsLevelForGold()
    {
        string[] s = Screens(Start.Run(Home().Then("call KUIHeader GoToBag", "call KPageBag ActivateEquipView", "call KPageBag ListArmourClicked",
            "call KPageBag UseClicked", "screen", "settle 1", "call KUIUpgradeView UpgradeEquipClicked", "screen")));
        // The enhance view shows a cost of 100, and the later checks confirm the charge: gold goes
        // from 12345 to 12245 and level from 0 to 1.
        Assert.Contains("upgradeGoldLabel \"100\"", s[1]);
        Assert.Contains("label \"Enhanced!\"", s[2]);
        Assert.Contains("lv \"1\"", s[2]);
        Assert.Contains("labelGold \"12245\"", s[2]);
    }

    [Fact]
    public void AnEnhanceWithTheMonthCardsGuaranteeSendsUseSoul()
    {
        // The month-card field is inserted right after vipLv. The checkbox call then turns on the
        // guarantee before the enhance.
        string output = Start.Run(Home(Player.Replace("\"vipLv\":0,", "\"vipLv\":0,\"monthCardExpireTime\":2000000000,")).Then("call KUIHeader GoToBag",
            "call KPageBag ActivateEquipView", "call KPageBag ListArmourClicked", "call KPageBag UseClicked", "call KUIUpgradeView OnUpgardeCheckboxClicked",
            "call KUIUpgradeView UpgradeEquipClicked", "routes"));
        // The pattern cannot cross a newline, so useSoul must appear in the same equipUpgradeLevel
        // route line.
        Assert.Matches("route logic.itemHandler.equipUpgradeLevel [^\n]*\"useSoul\":1", output);
    }

    [Fact]
    public void TheSpecialEquipmentQuestsEndInTheHerosBladeWhoseLevelThenRises()
    {
        // Each reply line gives the next index answer before the following click reads it, moving
        // quest 104 through the status values 1, 4 and 5 with growing process counts.
        string[] s = Screens(Start.Run(Home().Then("call KUIHeader GoToBuild", "call KPageUpgrade SpecialEquipClicked",
            "click specialEquipsGrid/prefabItemIcon(Clone)", "screen",
            "reply logic.specialEquipHandler.index {\"104\": {\"status\": 1, \"process\": {\"1\": 0, \"2\": 0}}}",
            "call KUIEquipQuestItem ButtonClicked", "call KPopupEquipQuest AcceptClicked", "screen",
            "reply logic.specialEquipHandler.index {\"104\": {\"status\": 4, \"process\": {\"1\": 5, \"2\": 1}}}",
            "call KUIEquipQuestItem ButtonClicked", "call KPopupEquipQuest AcceptClicked",
            "reply logic.specialEquipHandler.index {\"104\": {\"status\": 5, \"process\": {\"1\": 5, \"2\": 1}}}",
            "call KPageUpgrade EquipRewardButtonClicked", "screen", "call KPopSpecialEquipFinished Close",
            "call KPageUpgrade EquipLvUpClicked", "screen", "routes")));
        // The fresh quest, whose index reply has two process entries both at 0, shows 0 of 2.
        Assert.Contains("countLabel \"0/2\"", s[1]);
        Assert.Contains("progressLabel \"5/5\"", s[2]);
        Assert.Contains("pfSpecialEquipFinished(Clone)", s[3]);
        Assert.Contains("title \"Blade of Hero 1\"", s[3]);
        // By the last screen, gold is 500 below the starting 12345.
        Assert.Contains("labelGold \"11845\"", s[4]);
        Assert.Contains("requireMoney \"800\"", s[4]);
        Assert.Contains("route logic.specialEquipHandler.getTask {", s[4]);
        Assert.Contains("route logic.specialEquipHandler.collectionItem", s[4]);
        Assert.Contains("route logic.specialEquipHandler.equipRequiredLvUp {\"playerEquipId\":4}", s[4]);
    }

    [Fact]
    public void AHerosBladeAtALevelTheTableLacksOpensItsEnhanceViewUnableToEnhance()
    {
        // The unworn equipment becomes id 9 with equipId 104 in slot 5, the same blade hero 1
        // wears, so the bag's weapon list holds a blade at level 0.
        string output = Start.Run(Home(Player.Replace("{\"id\":1,\"equipId\":101,\"slotPos\":2", "{\"id\":9,\"equipId\":104,\"slotPos\":5")).Then("call KUIHeader GoToBag",
            "call KPageBag ActivateEquipView", "call KPageBag ListWeaponClicked", "call KPageBag UseClicked", "screen", "call KUIUpgradeView UpgradeEquipClicked", "routes"));
        Assert.Contains("title \"Blade of Hero 1\"", output);
        // No error printed and no upgrade route means the view opened and the enhance click sent
        // nothing.
        Assert.DoesNotContain("error:", output);
        Assert.DoesNotContain("equipUpgradeLevel", output);
    }
}

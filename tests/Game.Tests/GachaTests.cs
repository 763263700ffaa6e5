/*
 * Plays the gacha pages through the scripted runner and checks both the screens and the requests
 * sent. Both tests split the output on each scene header, so s[1] is the first screen printed. A
 * routes listing lands in the piece of the screen printed before it. The TenDraw reply is queued
 * just before the ten-draw button is pressed, so that draw takes its heroes, items and gold from
 * it.
 */
using Xunit;

/// <summary>The gacha: a free single draw for gold, a ten-draw that takes the gold off, the drawn hero in the hero
/// list, a ten-draw for soul that the player cannot pay, and a single draw of the event gacha.</summary>
public class GachaTests
{
    /// <summary>
    /// A queued reply for the ten-draw: one hero and ten item stacks in fakeBonus, the same hero
    /// and items in realBonus, and gold 2345, which is the 12345 shown after the free single draw
    /// less 10000.
    /// </summary>
    const string TenDraw = "reply gacha.gachaHandler.doGacha {\"fakeBonus\":[{\"heroes\":[{\"id\":4,\"heroId\":1,\"level\":1,\"exp\":0,\"rank\":0,\"rankLv\":0,\"classLv\":1}]},"
        + "{\"items\":{\"1\":1}},{\"items\":{\"2\":1}},{\"items\":{\"1001\":5}},{\"items\":{\"1002\":5}},{\"items\":{\"4001\":2}},{\"items\":{\"4002\":1}},"
        + "{\"items\":{\"20101\":1}},{\"items\":{\"20201\":1}},{\"items\":{\"30111\":2}},{\"items\":{\"7\":1}}],"
        + "\"realBonus\":{\"heroes\":[{\"id\":4,\"heroId\":1,\"level\":1,\"exp\":0,\"rank\":0,\"rankLv\":0,\"classLv\":1}],"
        + "\"items\":{\"1\":1,\"2\":1,\"1001\":5,\"1002\":5,\"4001\":2,\"4002\":1,\"20101\":1,\"20201\":1,\"30111\":2,\"7\":1}},\"gold\":2345,\"remainDailyDoCount\":40}";

    [Fact]
    public void ASingleAndATenDrawShowTheHeroesAndItemsDrawnAndASoulDrawWithoutSoulSendsNothing()
    {
        string[] s = Start.Run(Start.ToHome.Then(
            "call KUIHeader GoToGacha", "call KPageGacha OneGoldButtonClicked", "click Draw", "click pfEffectGacha3(Clone)", "screen",
            "call KPageSummonResult OpenHero", "screen", "call KPopupGachaResult RetryButton11Clicked",
            TenDraw, "call KPageGacha TenGoldButtonClicked", "click Draw", "click pfEffectGacha4(Clone)", "call KPageSummonResult OpenHero", "screen",
            "call KPopupGachaResult RetryButton11Clicked", "routes", "call KPageGacha TenSoulButtonClicked", "click Draw", "screen", "routes",
            "call KUIHeader GoToHeroList", "screen")).Split("\nscene ");
        Assert.Contains("Hero Name \"Hero 3\"", s[1]);
        Assert.Contains("pfHeroFace(Clone) [button]", s[2]);
        // The pattern accepts 0:10:00 or any time below ten minutes, so a few seconds spent during
        // the run still pass.
        Assert.Matches("topGoldFreeTimeLabel \"0:(10:00|0[0-9]:[0-9]{2})\"", s[2]);   // the free draw's cooldown, on the real clock
        Assert.Contains("oneGoldPriceLabel \"1000\"", s[2]);
        Assert.Contains("labelGold \"12345\"", s[2]);
        // The count of 5 matches items 1001 and 1002 in TenDraw.
        Assert.Contains("countLabel \"5\"", s[3]);
        Assert.Contains("labelGold \"2345\"", s[3]);
        Assert.Matches("route gacha.gachaHandler.doGacha [^\n]*\"isMulti\":1", s[3]);
        Assert.Contains("labelContent \"Not enough soul. Buy some?\"", s[4]);
        Assert.Contains("labelSoul \"300\"", s[4]);
        // The first routes listing comes after the third screen, so it lands in s[3]. This check
        // relies on the second listing, in s[4], holding no draw request because the soul draw
        // stopped at the message.
        Assert.DoesNotContain("route gacha.gachaHandler.doGacha", s[4]);
        Assert.Contains("Hero 3", s[5]);
    }

    [Fact]
    public void TheEventGachaDrawsForSoulAndAddsTheHeroAndTheItemsDrawn()
    {
        string[] s = Start.Run(Start.ToHome.Then("call KUIHeader GoToGacha", "screen", "call KUIGachaRect GachaButtonClicked", "click Draw",
            "click pfEffectGacha2(Clone)", "screen", "routes", "call KUIHeader GoToBag", "screen", "call KUIHeader GoToHeroList", "screen")).Split("\nscene ");
        Assert.Contains("titleLabel \"Event Draw\"", s[1]);
        Assert.Contains("priceLabel \"100\"", s[1]);
        Assert.Matches("route gacha.gachaHandler.doEventGacha [^\n]*\"eventId\":\"101\"", s[2]);
        Assert.Contains("Hero Name \"Hero 3\"", s[2]);
        // Soul goes from 300 to 200, so the event draw's price of 100 is taken off.
        Assert.Contains("labelSoul \"200\"", s[2]);
        Assert.Contains("countLabel \"23\"", s[3]);
        Assert.Contains("labelName \"Hero 3\"", s[4]);
    }
}

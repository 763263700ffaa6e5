/*
 * Buys in the shop, on the purchase page and through the header's gold and stamina popups, after
 * the quest reply that unlocks the shop. Most checks read the whole output, while Last keeps only
 * the final screen so that header values are the ones left at the end. Requests are checked with
 * SocialTests.Sent, which matches a route line by its parameters in any order.
 */
using Xunit;

/// <summary>The shop, the purchase page (whose store answers unpaid), and gold and stamina bought with soul. The shop
/// opens once quest 7 is cleared: the quest reply clears quests 1 to 7.</summary>
public class ShopTests
{
    const string Quests = "reply logic.questHandler.listInstance {\"mopUpPrice\": 2, \"questList\": [{\"questId\": 1, \"grade\": 3}, {\"questId\": 2, \"grade\": 3}, {\"questId\": 3, \"grade\": 3}, {\"questId\": 4, \"grade\": 3}, {\"questId\": 5, \"grade\": 3}, {\"questId\": 6, \"grade\": 3}, {\"questId\": 7, \"grade\": 3}]}";

    static string Run(params string[] commands)
    {
        return Start.Run(new[] { Quests }.Then(Start.ToHome).Then(commands));
    }

    /// <summary>
    /// Returns the text from the last scene header on; the output must hold one, or LastIndexOf
    /// gives -1 and Substring throws.
    /// </summary>
    static string Last(string output)
    {
        return output.Substring(output.LastIndexOf("scene "));
    }

    [Fact]
    public void AShopItemIsBoughtForItsPriceAndTheMonthCardAsked()
    {
        string screen = Run("call KUIHeader GoToShop", "click 1", "screen", "call KPopupShopBuyConfirm ConfirmButtonClicked", "screen",
            "click 3", "call KPopupMouthCard ConfirmButtonClicked", "routes");
        Assert.Contains("nameLabel \"Hero 3 fragment\"\n      costLabel \"500\"", screen);
        // Buying the 500-gold item takes gold from 12345 to 11845.
        Assert.Contains("labelGold \"11845\"", Last(screen));
        Assert.Contains("1 [button]\n        nameLabel \"Hero 3 fragment\"", screen);
        Assert.True(SocialTests.Sent(screen, "logic.shopHandler.buyGoods", "\"posId\":\"1_a\""));
        // Goods are sent by position: 1_a for the item, and 3_c for the month card asked for after
        // it.
        Assert.True(SocialTests.Sent(screen, "logic.shopHandler.buyGoods", "\"posId\":\"3_c\""));
    }

    [Fact]
    public void ARefreshShowsNewGoodsForItsSoul()
    {
        string screen = Run("call KUIHeader GoToShop", "call KPageShop RefreshButtonClicked", "screen", "call KPopupShopRefreshConfirm ConfirmButtonClicked", "screen");
        Assert.Contains("costLabel \"20\"", screen);
        Assert.Contains("nameLabel \"Small potion\"", Last(screen));
        Assert.Contains("priceLabel \"900\"", Last(screen));
        // The refresh costs 20 soul, so 300 drops to 280.
        Assert.Contains("labelSoul \"280\"", Last(screen));
    }

    [Fact]
    public void APurchaseEndsInTheStoresErrorWithNoSoulAndNoPurchaseSent()
    {
        string screen = Run("call KUIHeader SoulAddButtonClicked", "screen", "call KPopupPurchaseSelectAge Button1Clicked", "click pfProductItem(Clone)",
            "settle 0.5", "click Buy", "screen", "settle 2", "wait 5", "routes", "screen");
        Assert.Contains("nameLabel \"60 soul\"", screen);
        Assert.Contains("titleLabel \"Age check\"", screen);
        Assert.True(SocialTests.Sent(screen, "logic.purchaseHandler.chooseAgeType", "\"ageType\":1"));
        Assert.Contains("label \"The purchase failed.\"", screen);
        // The store's failure ends the flow before any purchase request is sent, and soul stays at
        // 300.
        Assert.DoesNotContain("purchaseHandler.purchase", screen);
        Assert.Contains("labelSoul \"300\"", Last(screen));
    }

    [Fact]
    public void InThePurchaseTestModeThePlayerCannotMakeThePurchasePayAndTheServerRefusesIt()
    {
        // ChangeServerAndRestart and a wait of 3 run before the login, which puts the run in the
        // purchase test mode the test name gives.
        string screen = Start.Run(new[] { "call KPageTitle ChangeServerAndRestart", "wait 3" }.Then(Start.ToHome).Then(
            "code logic.purchaseHandler.purchase 200", "reply logic.purchaseHandler.purchase {\"soul\": 900}",
            "call KUIHeader SoulAddButtonClicked", "call KPopupPurchaseSelectAge Button1Clicked", "click pfProductItem(Clone)",
            "click Buy", "wait 5", "routes", "screen"));
        // Both queued answers for purchase are reported as not taken. The purchase is still sent,
        // and the player sees error 23004 with soul unchanged.
        Assert.Contains("code: not logic.purchaseHandler.purchase", screen);
        Assert.Contains("reply: not logic.purchaseHandler.purchase", screen);
        Assert.True(SocialTests.Sent(screen, "logic.purchaseHandler.purchase", "\"productId\":\"soul_60\""));
        Assert.Contains("labelContent \"Error Code 23004: This purchase was already delivered. Please try again.\"", Last(screen));
        Assert.Contains("labelSoul \"300\"", Last(screen));
    }

    [Fact]
    public void APurchaseOverTheMonthsLimitForTheAgeIsRefused()
    {
        // 4950 already spent of a 5000 limit for age type 1 leaves 50, so the product clicked must
        // cost more than that to be refused.
        string screen = Run("reply logic.purchaseHandler.index {\"ageType\": 1, \"lastPurchaseTime\": \"$serverTime\", \"monthlyPurchaseValue\": 4950, \"purchaseLimit\": {\"1\": 5000}}",
            "call KUIHeader SoulAddButtonClicked", "click pfProductItem(Clone)", "routes", "screen");
        Assert.Contains("labelContent \"This exceeds the monthly purchase limit for your age.\"", screen);
        Assert.DoesNotContain("purchaseHandler.purchase", screen);
    }

    [Fact]
    public void GoldIsBoughtWithSoulAndTooLittleSoulShowsTheMessage()
    {
        string screen = Run("call KUIHeader GoldAddButtonClicked", "click confirmButton1", "wait 5", "screen", "routes", "click confirmButton4", "routes", "screen");
        // Option 1 gives 5000 gold, 12345 to 17345, for 20 soul, 300 to 280. Option 4 brings the
        // too-little-soul message, and no type 4 request goes out.
        Assert.Contains("labelGold \"17345\"", screen);
        Assert.Contains("labelSoul \"280\"", screen);
        Assert.True(SocialTests.Sent(screen, "logic.playerHandler.buyGold", "\"type\":1"));
        Assert.Contains("labelContent \"Not enough soul. Buy some?\"", Last(screen));
        Assert.False(SocialTests.Sent(screen, "logic.playerHandler.buyGold", "\"type\":4"));
    }

    [Fact]
    public void StaminaIsBoughtWithSoul()
    {
        string screen = Run("call KUIHeader StaminaAddButtonClicked", "screen",
            "reply logic.playerHandler.getBuyStaminaParam {\"todayRemainTimes\": 2, \"needSoul\": 50, \"restoreStamina\": 60, \"soul\": 250, \"stamina\": 105, \"staminaUpTime\": \"$serverTime\", \"vipLv\": 0, \"todayBuyTimes\": 1}",
            "click OK", "routes", "screen");
        // This message is read from the screen printed before the reply below is queued. The
        // header's 105/60 stamina and 250 soul at the end match that reply.
        Assert.Contains("labelContent \"Spend 50 soul to restore 60 stamina? (3 left today)\"", screen);
        Assert.Contains("route logic.playerHandler.buyStamina", screen);
        Assert.Contains("labelStamina \"105/60\"", Last(screen));
        Assert.Contains("labelSoul \"250\"", Last(screen));
    }

    [Fact]
    public void BuyingStaminaWithTooLittleSoulShowsTheMessageAndSendsNothing()
    {
        // The queued parameters ask for 400 soul while the player holds 300, so OK shows the
        // message and sends no buyStamina request.
        string screen = Run("reply logic.playerHandler.getBuyStaminaParam {\"todayRemainTimes\": 3, \"needSoul\": 400, \"restoreStamina\": 60, \"soul\": 300, \"stamina\": 45, \"staminaUpTime\": \"$serverTime\", \"vipLv\": 0, \"todayBuyTimes\": 0}",
            "call KUIHeader StaminaAddButtonClicked", "click OK", "routes", "screen");
        Assert.Contains("labelContent \"Not enough soul. Buy some?\"", screen);
        Assert.DoesNotContain("buyStamina ", screen);
    }
}

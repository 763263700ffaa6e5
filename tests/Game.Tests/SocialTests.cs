/*
 * Plays friends, chat and mail as a level-12 player with hero 2 as assist, built by the local Run.
 * Each test checks requests with Sent and checks screens in the printed text. Sent is public, so
 * the shop tests use it too. Friend and application lists are replaced mid-run by queued replies,
 * which is how an acceptance or a deletion shows up on the next screen.
 */
using Xunit;

/// <summary>Friends, chat and mail. Friends and chat unlock at level 12: the player's reply is the base one at that
/// level, with hero 2 as the assist hero.</summary>
public class SocialTests
{
    /// <summary>
    /// Two friend records used in the friend list replies; only the first has a last login time.
    /// </summary>
    const string Mia = "{\"id\": 2, \"name\": \"Mia\", \"level\": 14, \"avatar\": 1, \"lastLoginTime\": 1700000000}";
    const string Ken = "{\"id\": 3, \"name\": \"Ken\", \"level\": 13, \"avatar\": 1}";

    /// <summary>True when the stand-in received ROUTE with all the PARTS in its parameters (their order varies).</summary>
    public static bool Sent(string output, string route, params string[] parts)
    {
        // Checks each output line on its own. The space after the route name keeps one route from
        // matching a longer one that starts with it. With no parts given, any line for the route
        // counts.
        foreach (string line in output.Split('\n'))
            if (line.StartsWith("route " + route + " ") && System.Array.TrueForAll(parts, line.Contains)) return true;
        return false;
    }

    static string Run(params string[] commands)
    {
        return Start.Run(new[] { Start.PlayerAt(12, p => p["playerInfo"]["curAHero"] = 2) }.Then(Start.ToHome).Then(commands));
    }

    [Fact]
    public void AFriendFoundByCodeIsAskedAndAnApplicationIsAccepted()
    {
        string screen = Run("call KUIHeader GoToFriend", "type searchIDInput RIO123", "call KPageFriendList SearchFriendButtonClicked", "screen",
            "call KPopupFriendDetail Button2Clicked", "call KPageFriendList ApplyTabButtonClicked", "click pfApplyItem(Clone)",
            "reply logic.friendHandler.listRequest []", "call KPopupFriendDetail Button2Clicked", "routes",
            "reply logic.friendHandler.listFriend [" + Mia + ", " + Ken + "]", "call KPageFriendList FriendTabButtonClicked", "screen");
        Assert.Contains("lbName \"Rio\"\n    lvLevel \"LV.15\"", screen);
        // The code search finds player 4 at level 15, and the request to that player is sent with
        // type 3.
        Assert.True(Sent(screen, "logic.friendHandler.sendRequest", "\"type\":3", "\"receiver\":\"4\""));
        Assert.True(Sent(screen, "logic.friendHandler.acceptRequest", "\"sender\":\"3\""));
        Assert.Contains("nameLabel \"Ken\"", screen.Substring(screen.LastIndexOf("friendListGrid")));
        // After the listFriend reply with two friends, the count on the last screen reads 2.
        Assert.Contains("curFriendCount \"2\"", screen.Substring(screen.LastIndexOf("scene ")));
    }

    [Fact]
    public void ASearchWithACodeOfTheWrongLengthShowsTheMessageAndSendsNothing()
    {
        string screen = Run("call KUIHeader GoToFriend", "type searchIDInput AB12", "call KPageFriendList SearchFriendButtonClicked", "routes", "screen");
        // AB12 has four characters, so the six-character rule stops the search before any request.
        Assert.Contains("labelContent \"An invite code has six letters or digits.\"", screen);
        Assert.DoesNotContain("searchByCode", screen);
    }

    [Fact]
    public void TheAssistHeroIsChangedAndAFriendIsViewedAndDeleted()
    {
        string screen = Run("call KUIHeader GoToFriend", "call KPageFriendList ChangeAssistButtonClicked", "click pfHead(Clone)/frame",
            "call KPopupChangeAssist OkButtonClicked", "click pfFriendItem(Clone)", "screen", "reply logic.friendHandler.listFriend []", "call KPopupFriendDetail Button2Clicked", "routes", "screen");
        // Picking the first head sets hero 1 as assist in place of hero 2.
        Assert.True(Sent(screen, "logic.playerHandler.changeAssistHero", "\"hero\":1"));
        Assert.Contains("selfAssist\n      lv \"5\"", screen);
        Assert.Contains("lbName \"Mia\"\n    lvLevel \"LV.14\"", screen);
        Assert.Contains("lbHeroCount \"8\"", screen);
        Assert.True(Sent(screen, "logic.friendHandler.deleteFriend", "\"friend\":[\"2\"]"));
        // The empty friend list queued before the delete leaves the deleted friend off the last
        // screen.
        Assert.DoesNotContain("nameLabel \"Mia\"", screen.Substring(screen.LastIndexOf("scene ")));
    }

    [Fact]
    public void AChatMessageTypedAndSentComesBackIntoTheRoomAndAnInviteCodeLineFindsItsPlayer()
    {
        string screen = Run("call KPageHome ChatClicked", "type chatInput Hello all", "call KPageChatRoom SendButtonClicked", "screen",
            "call KPageChatRoom PrivateButtonClicked", "screen", "call KPageChatRoom WorldButtonClicked", "click 9999", "routes", "screen");
        Assert.True(Sent(screen, "chat.chatHandler.send", "\"channel\":\"world\"", "\"content\":\"Hello all\""));
        // The typed text comes back as entry 9997 under the player's name. Entry 9999 is a line
        // holding an invite code, and clicking it searches for that code.
        Assert.Matches("9997 \\[button\\]\n( .*\n)*?        nameLabel \"Tester\"\n( .*\n)*?        contentLabel \"Hello all\"", screen);
        Assert.Contains("contentLabel \"See you later\"", screen);
        Assert.True(Sent(screen, "logic.friendHandler.searchByCode", "\"inviteCode\":\"KEN123\""));
        Assert.Contains("lbName \"Rio\"", screen);
    }

    [Fact]
    public void AMailsAttachmentIsClaimedAndTheMailDeleted()
    {
        string screen = Run("call KPageHome MailClicked", "click pfMailGrid(Clone)", "screen", "call KPopupMailDetail ConfirmButtonClick", "screen",
            "click pfMailGrid(Clone)", "call KPopupMailDetail DeleteButtonClick", "routes", "screen");
        Assert.Contains("bonusLabel1 \"500\"", screen);
        Assert.Contains("labelGold \"12845\"", screen);
        // Claiming the mail adds 500 gold, 12345 to 12845, and 50 soul, 300 to 350.
        Assert.Contains("labelSoul \"350\"", screen);
        Assert.True(Sent(screen, "logic.mailHandler.read", "\"mail\":1"));
        Assert.True(Sent(screen, "logic.mailHandler.remove", "\"mail\":[1]"));
        Assert.DoesNotContain("Welcome gift", screen.Substring(screen.LastIndexOf("scene ")));
    }
}

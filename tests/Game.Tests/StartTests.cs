/*
 * Checks the start through Start.Run, which types the commands into a separate Player process and
 * returns all it printed; each test then searches that text for lines of a screen dump. Commands
 * run in order, so a "screen" dump shows only what the steps before it did.
 */
using Xunit;

/// <summary>The start and the first job: the title, then a guest or an account reaches the home screen.</summary>
public class StartTests
{
    [Fact]
    public void TitleShowsTouchToStartAfterTheServiceLookupAndTheGateLogin()
    {
        string screen = Start.Run("screen");
        Assert.Contains("scene Title", screen);
        Assert.Contains("btnTouchStart", screen);
    }

    [Fact]
    public void AGuestReachesTheHomeScreenWithThePlayersNameLevelGoldAndStamina()
    {
        string screen = Start.Run(Start.ToHome.Then("screen"));
        Assert.Contains("scene MainUI", screen);
        Assert.Contains("nameLabel \"Tester\"", screen);
        Assert.Contains("levelLabel \"5\"", screen);
        Assert.Contains("labelGold \"12345\"", screen);
        Assert.Contains("labelStamina \"45/60\"", screen);
    }

    [Fact]
    public void AnAccountLogsInAndReachesTheHomeScreenAfterTheEmptyNameIsRefused()
    {
        // The first Login is made with both fields empty, and its refusal popup is closed with the
        // pfButton1(Clone) click before the name and password are typed. The later dump therefore
        // still holds the refusal text along with the home screen.
        string screen = Start.Run("call KPageTitle TouchToStart", "wait 5", "call KPageTitle OpenAccountLogin",
            "call KPopAccountLogin Login", "screen", "click pfButton1(Clone)",
            "type nameInput alice", "type pwdInput secret", "call KPopAccountLogin Login", "call KPageTitle Login", "wait 10", "screen");
        Assert.Contains("labelContent \"Enter a name and a password.\"", screen);
        Assert.Contains("scene MainUI", screen);
        Assert.Contains("nameLabel \"Tester\"", screen);
    }
}

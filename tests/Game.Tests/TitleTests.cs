/*
 * Drives the title and account flows through Start.Run and checks the printed screens. Most tests
 * dump the screen more than once and split the output with Screens, then index from the end: s[^1]
 * is the last dump and s[^2] the one before. The text printed before the first dump is also an
 * element, so counting from the end keeps the indexes right. Stub replies queued with "reply", and
 * status codes set with "code", are given before the step that makes that request.
 */
using System.Text.RegularExpressions;
using Xunit;

/// <summary>The account and title jobs beyond the first login: maintenance, registration, forgotten password, world
/// choice, OS-change tips, server switch, support mail, push token, log out and news.</summary>
public class TitleTests
{
    /// <summary>
    /// The maintenance flag is filled with Replace("{0}", "1") or Replace("{0}", "0"), not
    /// string.Format, because string.Format would read the JSON braces as format items and throw.
    /// The "$" names are passed on as written.
    /// </summary>
    const string Service = "reply http:service {\"maintenance\": {0}, \"webHost\": \"$webHost\", \"host\": \"$host\", \"port\": \"$gatePort\"}";
    /// <summary>
    /// Only the first two steps of Start.ToHome. It leaves the title after touching to start,
    /// without the Create call and the button click that lead on to home.
    /// </summary>
    static readonly string[] TouchToStart = { "call KPageTitle TouchToStart", "wait 5" };

    static string[] Screens(string output)
    {
        // Each element after the first begins with the scene's name. For example, "boot\nscene
        // Title ...\nscene MainUI ..." gives three elements, the last starting "MainUI", which the
        // StartsWith checks rely on.
        return output.Split("\nscene ");
    }

    [Fact]
    public void MaintenanceShowsItsPopupAndTheRetryReachesTheGateOnceItClears()
    {
        // The reply with maintenance 1 is queued before Logout returns to the title, so the first
        // dump shows the maintenance popup. The reply with 0 is queued before "wait 10", after
        // which the last dump shows the touch-to-start button again.
        string[] s = Screens(Start.Run(Start.ToHome.Then("call KPageHome PlayerInfoClicked", Service.Replace("{0}", "1"),
            "call KPopupPlayerInfo Logout", "screen", Service.Replace("{0}", "0"), "wait 10", "screen")));
        Assert.Contains("labelContent \"The server is under maintenance.\"", s[^2]);
        Assert.DoesNotContain("btnTouchStart", s[^2]);
        Assert.DoesNotContain("InMaintenance", s[^1]);
        Assert.Contains("btnTouchStart", s[^1]);
    }

    [Fact]
    public void AnHttpErrorShowsTheReconnectButtonThatReachesTheGate()
    {
        // The 503 is set before Logout, so the service lookup on the way back to the title fails.
        // It is set back to 200 before Reconnect is clicked, so the reconnect succeeds.
        string[] s = Screens(Start.Run(Start.ToHome.Then("code http:service 503", "call KPageHome PlayerInfoClicked",
            "call KPopupPlayerInfo Logout", "screen", "code http:service 200", "click Reconnect", "screen")));
        Assert.Contains("labelContent \"Error:  Could not connect.\"", s[^2]);
        Assert.Contains("Child0 \"Reconnect\"", s[^2]);
        Assert.DoesNotContain("ConnectionError", s[^1]);
        Assert.Contains("btnTouchStart", s[^1]);
    }

    [Fact]
    public void ARegistrationWithABadEmailIsRefusedThenOneWithAGoodEmailReachesTheHomeScreen()
    {
        // The first ConfirmClicked uses "alice@" and is refused. After OK, only the mail field is
        // typed again; the name and both passwords are kept from the first try.
        string output = Start.Run(TouchToStart.Then("call KPageTitle CreateAccountClicked", "type nameInput alice1",
            "type pwdInput secret1", "type confirmPwdInput secret1", "type mailInput alice@", "call KPopAccountCreate ConfirmClicked",
            "screen", "click OK", "type mailInput alice@example.com", "call KPopAccountCreate ConfirmClicked", "wait 10", "routes", "screen"));
        Assert.Contains("labelContent \"That e-mail address is not valid.\"", Screens(output)[^2]);
        // Exactly one createAccount route appears, so the refused address never reached the
        // server.
        Assert.Single(Regex.Matches(output, "route account.accountHandler.createAccount "));
        Assert.Contains("\"email\":\"alice@example.com\"", output);
        Assert.Contains("scene MainUI", output);
    }

    [Fact]
    public void AForgottenPasswordAsksForTheNameThenTheServerSendsTheMail()
    {
        // ConfirmClicked is called once with no name to get the prompt, then again after a name is
        // typed. The last dump shows the sent message with the forgotten-password popup gone.
        string[] s = Screens(Start.Run(TouchToStart.Then("call KPageTitle OpenAccountLogin", "call KPopAccountLogin ForgetClicked",
            "call KPopFogetPassword ConfirmClicked", "screen", "type nameInput alice", "call KPopFogetPassword ConfirmClicked", "screen")));
        Assert.Contains("labelContent \"Enter the account's name.\"", s[^2]);
        Assert.Contains("labelContent \"A mail to reset the password has been sent.\"", s[^1]);
        Assert.DoesNotContain("pfForgetPwd", s[^1]);
    }

    [Fact]
    public void AGuestChoosesTheSecondOfTwoWorldsAndEntersIt()
    {
        // Replace fills both the id and the name. Replacing with "1" and "2" gives worlds named
        // "World 1" and "World 2", which the assertions look for.
        const string world = "{\"id\": {0}, \"name\": \"World {0}\", \"host\": \"$host\", \"port\": \"$worldPort\", \"chatHost\": \"$host\", \"chatPort\": \"$chatPort\", \"lastOsType\": \"$osType\", \"status\": 1, \"havePlayer\": 0, \"playerName\": \"\", \"playerLv\": 0}";
        // The listWorld reply is queued before anything starts, so the Create step opens the
        // chooser. s[^3] is the chooser listing both worlds, s[^2] follows the confirm, and s[^1]
        // follows OK and the wait.
        string[] s = Screens(Start.Run("reply gate.gateHandler.listWorld {\"worldList\": [" + world.Replace("{0}", "1") + ", " + world.Replace("{0}", "2") + "]}",
            "call KPageTitle TouchToStart", "wait 5", "call KPageTitle Create", "screen", "click World 2", "call KPopupServers ConfirmClicked", "screen",
            "click OK", "wait 10", "screen"));
        Assert.Contains("serverNameLabel \"World 1\"", s[^3]);
        Assert.Contains("serverNameLabel \"World 2\"", s[^3]);
        Assert.Contains("serverNameLabel \"World 2\"", s[^2]);
        Assert.DoesNotContain("pfChooseServer", s[^2]);
        Assert.StartsWith("MainUI", s[^1]);
    }

    [Fact]
    public void AWorldLastPlayedOnAnotherKindOfDeviceAsksTwiceThenLogsIn()
    {
        // This world's lastOsType is the literal 2, not the "$osType" token of the previous test,
        // and that is what brings up the notice asserted on s[^3]. After its confirm, the title
        // asks a second time before login.
        string[] s = Screens(Start.Run("reply gate.gateHandler.listWorld {\"worldList\": [{\"id\": 1, \"name\": \"World 1\", \"host\": \"$host\", \"port\": \"$worldPort\", \"chatHost\": \"$host\", \"chatPort\": \"$chatPort\", \"lastOsType\": 2, \"status\": 1}]}",
            "call KPageTitle TouchToStart", "wait 5", "call KPageTitle Create", "click pfButton1(Clone)", "screen",
            "call KPopupChangeOSNotice ConfirmButtonClicked", "screen", "click OK", "wait 10", "screen"));
        Assert.Contains("lbContent \"This world was last played on another kind of device. What was bought there stays there. Log in here?\"", s[^3]);
        Assert.StartsWith("Title", s[^2]);
        Assert.Contains("labelContent \"Log in on this device now?\"", s[^2]);
        Assert.StartsWith("MainUI", s[^1]);
    }

    [Fact]
    public void AGateThatAsksForAnUpgradeShowsTheUpdatePopupWhoseOkOpensTheStore()
    {
        // The forceUpgrade reply is queued only after home is reached. It therefore answers the
        // gate login made when Logout returns to the title, not the first one.
        string output = Start.Run(Start.ToHome.Then("reply gate.gateHandler.login {\"forceUpgrade\": true}", "call KPageHome PlayerInfoClicked",
            "call KPopupPlayerInfo Logout", "screen", "click OK"));
        Assert.Contains("labelContent \"A new version is available.\"", output);
        // Only the text after the last "scene Title" is searched, so the check concerns the title
        // reached after Logout.
        Assert.DoesNotContain("btnTouchStart", output.Substring(output.LastIndexOf("scene Title")));
        Assert.Contains("Application.OpenURL: http://service.example/googlePlay", output);
    }

    [Fact]
    public void TheOsChangeTipsShow()
    {
        string screen = Start.Run(TouchToStart.Then("call KPageTitle ChangeOSTipClicked", "screen"));
        Assert.Contains("lbContent \"Register an account on this device, then log in with it on the new one.\"", screen);
    }

    [Fact]
    public void SwitchingTheServerRestartsTheTitleOnTheOtherServer()
    {
        // The same call made twice goes to the production server first and back to the test server
        // second. Both restarts end on a title offering touch to start.
        string[] s = Screens(Start.Run("call KPageTitle ChangeServerAndRestart", "screen", "call KPageTitle ChangeServerAndRestart", "screen"));
        Assert.Contains("lbServer \"Production Server\"", s[^2]);
        Assert.Contains("btnTouchStart", s[^2]);
        Assert.Contains("lbServer \"Test Server\"", s[^1]);
        Assert.Contains("btnTouchStart", s[^1]);
    }

    [Fact]
    public void SupportMailOpensAMailtoLink()
    {
        string output = Start.Run(TouchToStart.Then("call KPageTitle OpenMailApp"));
        Assert.Contains("Application.OpenURL: mailto:support@service.example?subject=Support&body=", output);
    }

    [Fact]
    public void ThePushTokenIsSentOnce()
    {
        // ShareManager is called before the tokens are saved. The second SaveToken, with a
        // different token, produces no route at all.
        string output = Start.Run("call KIAPManager ShareManager", "call KIAPManager SaveToken tok123", "call KIAPManager SaveToken tok456", "routes");
        Assert.Contains("route account.accountHandler.saveToken {\"token\":\"tok123\"}", output);
        Assert.DoesNotContain("tok456", output);
    }

    [Fact]
    public void LoggingOutReturnsToTheTitle()
    {
        // After the Logout dump, TouchToStart is played again. The final dump shows the title's
        // next stage, which offers btnFastCreate.
        string[] s = Screens(Start.Run(Start.ToHome.Then("call KPageHome PlayerInfoClicked", "call KPopupPlayerInfo Logout", "screen")
            .Then(TouchToStart).Then("screen")));
        Assert.StartsWith("Title", s[^2]);
        Assert.Contains("btnTouchStart", s[^2]);
        Assert.Contains("btnFastCreate", s[^1]);
    }

    [Fact]
    public void NewsComesOverHttpBeforeLoginAndFromTheWorldAfterItWithTheHomeBanner()
    {
        // Replace fills "{0}" in the id, title, content and record time. The second item thus
        // carries "News 2" and a record time whose date part the last dump shows.
        const string news = "{\"id\": {0}, \"title\": \"News {0}\", \"content\": \"Text {0}\", \"activityId\": 0, \"startTime\": 0, \"endTime\": 0, \"recordTime\": \"2024-02-0{0} 00:00:00\", \"banner\": \"\"}";
        // OpenNews before login shows the "Welcome" page fetched over HTTP. The listNews and
        // listBanner replies are queued before Create, so they answer the world's requests after
        // login, and NextClicked moves from News 1 to News 2.
        string output = Start.Run(TouchToStart.Then("call KPageTitle OpenNews", "screen",
            "reply logic.newsHandler.listNews [" + news.Replace("{0}", "1") + ", " + news.Replace("{0}", "2") + "]",
            "reply logic.newsHandler.listBanner [{\"banner\": \"home1.png\", \"link\": 0, \"startTime\": 0, \"endTime\": 2000000000}]",
            "call KPageTitle Create", "click pfButton1(Clone)", "wait 10", "screen", "call KPageNews NextClicked", "routes", "screen"));
        string[] s = Screens(output);
        Assert.Contains("titleLabel \"Welcome\"", s[^3]);
        Assert.Contains("pageLabel \"1/2\"", s[^3]);
        Assert.Contains("titleLabel \"News 1\"", s[^2]);
        Assert.Contains("pageLabel \"1/2\"", s[^2]);
        Assert.Contains("titleLabel \"News 2\"", s[^1]);
        Assert.Contains("timeLabel \"2024-02-02\"", s[^1]);
        Assert.Contains("route logic.newsHandler.listMarquee", output);
        Assert.Contains("bannerTexture texture=\"http://service.example/banner/home1.png\"", s[^1]);
    }
}

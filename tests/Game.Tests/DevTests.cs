/*
 * Drives the developer scenes through the shared scripted runner: each test sends a list of text
 * commands and then matches the printed output. RunScene starts directly in a named scene, while
 * the runs built on Start.ToHome first log in and reach the home page. The prototype test uses
 * Runs to play two command lists one after another, so the second list reads the formation the
 * first one saved.
 */
using Xunit;

/// <summary>The developer scenes and tools: the skill simulator, the test menu and debug panel, the prototype stage,
/// the character viewer, the asset-bundle loader and the skill exporter.</summary>
public class DevTests
{
    [Fact]
    public void TheSkillSimulatorSavesASkillSettingAndReadsItBack()
    {
        // The numbers after the skill id land in order in the saved setting: 0, 2, 3 and 4 become
        // singEId, releaseEId, missileEId and hitEId, and 7.5 becomes speed, as the SkillConfig
        // line below checks.
        string output = Start.RunScene("simulator", "call KSimulatorController SaveSkillConfig 10001 0 2 3 4 7.5 0.5 0 0.25",
            "call KSimulatorController LoadSkillConfig 10001", "call KSimulatorController LoadSkillActConfig 1 10001", "inspect KSimulatorController");
        Assert.Contains("ePoint1", output);
        Assert.Contains("SkillConfig = {\"skill\":10001,\"singEId\":0,\"releaseEId\":2,\"missileEId\":3,\"hitEId\":4,\"speed\":7.5,", output);
        Assert.Contains("SkillActConfig = {\"skill\":10001,\"cid\":1,\"actSing\":3,", output);
    }

    [Fact]
    public void TheTestMenuShowsTheFrameRateAndLoadsThePreparedBattleWhichRunsToItsEnd()
    {
        string output = Start.Run(Start.ToHome.Then("call KPageHome MapClicked", "click pfChapterButton(Clone)", "click grid/1",
            "call KPageQuest OpenFormation", "call KPageFormation SaveFormStartBattle", "wait 5", "load Menu", "screen", "call KMenu startQuest", "wait 40", "screen"));
        Assert.Contains("labelFps \"FPS: 30.00\"", output);
        // Only the text from the last Battle screen on is searched, so the gold label read is the
        // one shown after the 40-step wait in the battle started from the menu.
        Assert.Contains("labelGold \"+120\"", output.Substring(output.LastIndexOf("scene Battle")));
    }

    [Fact]
    public void ThePrototypeFormationIsSavedToConfigAndReadBack()
    {
        string[] runs = Start.Runs("NguiTest", new[] { "click Character2", "click Grid11", "click Character3", "click Grid02", "click Stage1" },
            new[] { "screen" });
        Assert.Contains("Grid11 [button]\n  Label \"2\"", runs[1]);
        Assert.Contains("Grid02 [button]\n  Label \"3\"", runs[1]);
        // The game's own settings saved at the title hold no formation: the stage starts from an empty one.
        string screen = Start.Run("call KPageTitle TouchToStart", "load NguiTest", "click Character2", "click Grid11", "screen");
        Assert.Contains("Grid11 [button]\n  Label \"2\"", screen);
    }

    [Fact]
    public void TheCharacterViewerChangesTheHair()
    {
        string screen = Start.RunScene("Character", "call KCharacterCustomization changeHair", "screen");
        Assert.Contains("  hairPoint\n    hair011(Clone)", screen);
    }

    [Fact]
    public void TheAssetBundleLoaderListsAndInstantiatesTheBundle()
    {
        string output = Start.RunScene("AssetBundle", "call KAssetBundle LoadAllFromWeb", "call KAssetBundle LoadAsyncFromWeb", "screen");
        Assert.Contains("total objects =0", output);
        Assert.Contains("AssetBundle1(Clone)", output);
    }

    [Fact]
    public void TheSkillExporterMeasuresAHerosSkillAnimations()
    {
        string output = Start.Run(Start.ToHome.Then("call KSkillExporter getSkillAnamtionData 1"));
        // The expected total of 2 is the sing time of 1 plus the attack time of 1.
        Assert.Contains("{\"cid\":1,\"skillAnimation\":[{\"skillId\":1,\"timeTotal\":2,\"timeSing\":1,\"timeAttack\":1}", output);
    }
}

/*
 * Checks the one load of the plug-in that the shared fixture performed. Also checks a fresh start
 * in a process of its own that reads an edited settings file.
 */
using System.IO;
using HarmonyLib;
using Xunit;

[Collection("game")]
public class LoadTests
{
    private readonly GameFixture game;
    public LoadTests(GameFixture game) { this.game = game; }

    [Fact]
    public void Load_LogsWritesTheSevenSettingsAndPatchesTheFourInputReads()
    {
        Assert.Contains("[Info   :TrollPack] TrollPack loaded.", game.LoadLog);
        // The fixture deleted this file before loading, so these lines come from the load.
        string cfg = File.ReadAllText(GameFixture.ConfigPath);
        foreach (string line in new[] { "[General]", "MenuKey = F8", "AllowOthersToTrollMe = true", "SendCooldownSeconds = 1.5",
            "MaxIncomingDurationSeconds = 30", "SoundVolume = 0.8", "[Tuning]", "LookDriftStrength = 0.35", "InvertedControlsAlsoInvertLook = true" })
            Assert.Contains(line, cfg);
        foreach (string read in new[] { "GetMovementX", "GetMovementY", "GetMouseX", "GetMouseY" })
            Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(InputManager), read)).Postfixes);

        game.Fresh();
        // With InvertLookToo at its default of true, event 8 negates both movement and mouse.
        Assert.Contains("input move -1 -0.5, mouse -0.2 -0.1", game.Run("move 1 0.5", "mouse 0.2 0.1", "event 175 8 2000", "look"));
    }

    [Fact]
    public void EditedMenuKey_CountsAtTheNextStart()
    {
        // Splitting on "time " puts the first look at index 1 and the second at index 2.
        string[] looks = GameFixture.RunExample("key F8\nwait 0.5\nlook\nkey F9\nlook\n", "[General]\nMenuKey = F9\n").Split("time ");
        Assert.DoesNotContain("window: TrollPack", looks[1]);
        Assert.Contains("window: TrollPack", looks[2]);
    }
}

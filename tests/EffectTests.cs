/*
 * Raises event 175 on the shared game with an effect number and a duration in milliseconds, then
 * reads what the game printed: calls into game classes, sounds, full-screen textures, the camera
 * roll and input reads. The constructor's Fresh resets the game before each test, so nothing left
 * running by an earlier test leaks in. Roll and GameFixture.Alpha each pull one number out of a
 * look's text, and EachFrame samples a value once per look for a span of seconds.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using TrollPack;
using UnityEngine;
using Xunit;

[Collection("game")]
public class EffectTests
{
    private readonly GameFixture game;
    public EffectTests(GameFixture game) { this.game = game; game.Fresh(); }

    private static float Roll(string look)
    {
        // A look without the roll line leaves the group empty, and the parse throws.
        return float.Parse(Regex.Match(look, @"camera roll ([\d.]+) as rendered, 0 now").Groups[1].Value, CultureInfo.InvariantCulture);
    }

    // One value a frame for that many seconds.
    private List<T> EachFrame<T>(float seconds, System.Func<T> read)
    {
        var values = new List<T>();
        // The bound is compared as a float, so 3 s gives 180 reads and 0.5 s gives 30.
        for (int i = 0; i < seconds * 60f; i++) { game.Run("look"); values.Add(read()); }
        return values;
    }

    [Fact]
    public void ShakeGlitchAndZoom_AskTheGame()
    {
        string shakes = game.Run("key F8", "click Me (test)", "slide 2", "click Camera shake", "key Escape", "wait 3");
        Assert.Equal(8, GameFixture.Count(shakes, "game: CameraShake.Shake(4, 0.35)"));
        Assert.Equal(3, GameFixture.Count(game.Run("event 175 3 2000", "wait 3"), "game: CameraGlitch.PlayShort()"));
        // The 5 is the 5000 ms duration in seconds; the menu's default of 8 s gives 8 in
        // MenuTests.
        Assert.Contains("game: CameraZoom.OverrideZoomSet(35, 5, 0.3, 1.5, operation.trollpack, 0)", game.Run("event 175 4 5000"));
    }

    [Fact]
    public void CameraSpin_RollsOnlyAsRendered_InWholeTurns_AndEndsLevel()
    {
        // The roll grows about 90 degrees a second, so it is near 90 after 1 s. At 7.4 s it has
        // turned 666 degrees, which shows as 306, so the spin runs past its 5 s to finish a turn.
        Assert.InRange(Roll(game.Run("event 175 2 5000", "wait 1", "look")), 85f, 95f);
        Assert.InRange(Roll(game.Run("wait 6.4", "look")), 300f, 359f);
        // By 8.1 s the second whole turn, at 720 degrees, has ended the spin, and the roll is 0
        // again.
        Assert.Equal(0f, Roll(game.Run("wait 0.7", "look")));
    }

    [Fact]
    public void LookDriftInvertedControlsAndStutter_ChangeTheInputReads()
    {
        game.Run("move 1 0.5", "mouse 0.2 0.1");
        // Drift adds or takes the 0.35 strength on mouse X only: 0.2 becomes 0.55 or -0.15, and Y
        // stays 0.1.
        Assert.Matches(@"input move 1 0.5, mouse (0.55|-0.15) 0.1", game.Run("event 175 5 2000", "look"));
        // Movement and look both negated is the load test's read through the patch.
        Plugin.InvertLookToo.Value = false;
        // With look inversion off, only movement is negated; the 2 s wait lets the drift end
        // first.
        Assert.Contains("input move -1 -0.5, mouse 0.2 0.1", game.Run("wait 2", "event 175 8 2000", "look"));
        Assert.Contains("input move 1 0.5, mouse 0.2 0.1", game.Run("wait 2", "look"));

        game.Run("wait 2", "event 175 9 3000");
        List<float> reads = EachFrame(3f, () => InputManager.instance.GetMovementX());
        // Stutter sometimes reads the held move of 1 as 0, so both values appear over its 3 s.
        Assert.Contains(0f, reads);
        Assert.Contains(1f, reads);
        // Right after the 3 s effect, every read is the raw 1.
        Assert.All(EachFrame(0.5f, () => InputManager.instance.GetMovementX()), x => Assert.Equal(1f, x));
    }

    [Fact]
    public void ForcedTumble_EndsAfterAtMost4s()
    {
        Assert.Contains("game: PlayerTumble.TumbleRequest(True, False)", game.Run("event 175 10 6000"));
        // Nothing more comes by 3.9 s, yet the release arrives by 4.1 s although 6000 ms were
        // asked.
        Assert.DoesNotContain("TumbleRequest", game.Run("wait 3.9"));
        Assert.Contains("game: PlayerTumble.TumbleRequest(False, False)", game.Run("wait 0.2"));
    }

    [Fact]
    public void FlashlightFlickerAndBlackout_PutTheLightBackAsItWas()
    {
        Light light = PlayerAvatar.instance.flashlightController.spotlight;
        Assert.Contains("game: PlayerAvatar.FlashlightFlicker(1)", game.Run("event 175 11 2000"));
        List<bool> states = EachFrame(2f, () => light.enabled);
        // Flicker toggles the spotlight, so both states show up among the frames.
        Assert.Contains(true, states);
        Assert.Contains(false, states);
        Assert.Contains("flashlight on", game.Run("wait 0.1", "look"));

        Assert.Contains("flashlight off", game.Run("event 175 12 2000", "look"));
        Assert.Contains("flashlight on", game.Run("wait 2.1", "look"));

        // When the light was off beforehand, flicker must leave it off afterward.
        light.enabled = false;
        Assert.Contains("flashlight off", game.Run("event 175 11 2000", "wait 2.1", "look"));
    }

    [Fact]
    public void ChipmunkAndDemonVoice_OverrideThePitch()
    {
        Assert.Contains("game: PlayerController.OverrideVoicePitch(1.9, 0.4, 0.4, 6)", game.Run("event 175 13 6000"));
        Assert.Contains("game: PlayerController.OverrideVoicePitch(0.55, 0.4, 0.4, 6)", game.Run("event 175 14 6000"));
    }

    [Fact]
    public void ScreenDarkAndFlashbang_FadeFullScreenTextures()
    {
        string full = "texture 1x1 at (0, 0, 1920, 1080) color (0, 0, 0, ";
        // The screen is about half dark at 0.2 s and fully dark at 2.2 s. It is fading at 3.6 s
        // and gone at 4.1 s, where Alpha gives -1.
        Assert.InRange(GameFixture.Alpha(game.Run("event 175 6 4000", "wait 0.2", "look"), full), 0.4f, 0.6f);
        Assert.Equal(1f, GameFixture.Alpha(game.Run("wait 2", "look"), full));
        Assert.InRange(GameFixture.Alpha(game.Run("wait 1.4", "look"), full), 0.3f, 0.7f);
        Assert.Equal(-1f, GameFixture.Alpha(game.Run("wait 0.5", "look"), full));

        string white = "texture 1x1 at (0, 0, 1920, 1080) color (1, 1, 1, ";
        // The flashbang is full white at 0.9 s, about half at 2.5 s and gone at 4.1 s, though only
        // 1000 ms were asked.
        string run = game.Run("event 175 7 1000", "wait 0.9", "look");
        Assert.Contains("sound: tp_ring, 4 s, peak 0.9, volume 0.48", run);
        Assert.Equal(1f, GameFixture.Alpha(run, white));
        Assert.InRange(GameFixture.Alpha(game.Run("wait 1.6", "look"), white), 0.4f, 0.6f);
        Assert.Equal(-1f, GameFixture.Alpha(game.Run("wait 1.6", "look"), white));
    }

    [Fact]
    public void FakeDamage_GlitchesShakesAndThuds()
    {
        string run = game.Run("event 175 17 1000");
        Assert.Contains("game: CameraGlitch.PlayShortHurt(False)", run);
        Assert.Contains("game: CameraShake.Shake(9, 0.6)", run);
        Assert.Contains("sound: tp_thud, 0.5 s, peak 0.9, volume 0.8", run);
    }

    [Fact]
    public void GlowingEyes_ShowOneOrTwoPairsAWave()
    {
        game.Run("event 175 19 5000");
        var sprites = new HashSet<string>();
        // Each sprite position is counted once over 8 s, longer than the 5 s effect.
        foreach (string look in EachFrame(8f, () => string.Join("\n", Engine.ScreenLines)))
            foreach (Match m in Regex.Matches(look, @"texture 128x48 at (\(.*?\))")) sprites.Add(m.Groups[1].Value);
        Assert.InRange(sprites.Count, 2, 4);
    }

    [Fact]
    public void Heartbeat_BeatsFasterUnderAPulsingVignette()
    {
        // In a game of its own: no other effect has made the overlay textures before.
        string run = GameFixture.RunExample("event 175 20 6000\nwait 1\nlook\n");
        Assert.Contains("sound: tp_heart, 0.6 s, peak 0.9, volume 0.72", run);
        Assert.Contains("texture 64x64 at (0, 0, 1920, 1080)", run);
        run = game.Run("event 175 20 6000", "wait 6.5", "look");
        // Over 6 s the beat shakes 7 to 13 times.
        Assert.InRange(GameFixture.Count(run, "game: CameraShake.Shake(1.2, 0.25)"), 7, 13);
        // Only the text after the last "time " is the final look, at 6.5 s, when the vignette must
        // be gone.
        Assert.DoesNotContain("texture 64x64", run.Substring(run.LastIndexOf("time ")));
    }

    [Fact]
    public void LeftBehind_HidesAndMutesOthersForAtLeast15s_ThenShowsThemAsBefore()
    {
        game.Run("join Bob Ann");
        // Turns off one body light, so the end must restore that hidden state rather than switch
        // it on.
        GameObject.FindObjectsOfType(typeof(Light)).Cast<Light>().First(l => l.name == "Body").enabled = false;
        string run = game.Run("event 175 21 2000", "look");
        Assert.Contains("Bob: renderers hidden, lights hidden", run);
        Assert.Contains("Ann: renderers hidden, lights hidden", run);
        Assert.Equal(2, GameFixture.Count(run, "game: PlayerVoiceChat.OverrideVolumeMute(1)"));
        Assert.Contains("game: ChatManager.PossessLeftBehind()", game.Run("wait 3"));
        // The others are still hidden at 14.8 s though 2000 ms were asked, and shown by 15.1 s.
        Assert.Contains("renderers hidden", game.Run("wait 11.8", "look"));
        run = game.Run("wait 0.3", "look");
        Assert.Equal(1, GameFixture.Count(run, "renderers shown, lights shown"));
        Assert.Equal(1, GameFixture.Count(run, "renderers shown, lights hidden"));
    }

    [Fact]
    public void LowStamina_LowersEnergyTo4_NeverRaisesIt()
    {
        Assert.Contains("EnergyCurrent 4\n", game.Run("event 175 22 3000", "look"));
        // Energy already below 4 is left where it is.
        PlayerController.instance.EnergyCurrent = 2f;
        Assert.Contains("EnergyCurrent 2\n", game.Run("look"));
        game.Run("wait 3");
        // After the 3 s effect ends, it no longer holds energy down.
        PlayerController.instance.EnergyCurrent = 30f;
        Assert.Contains("EnergyCurrent 30\n", game.Run("look"));
    }
}

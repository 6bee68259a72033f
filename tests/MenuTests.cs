/*
 * Drives the menu and the event 175 exchange through the shared game: opening and closing, the
 * target list, sending to yourself or to others, the send cooldown, and which incoming events run
 * and for how long. The constructor's Fresh starts each test with the menu closed, 8 s chosen, no
 * room joined and default settings.
 */
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using TrollPack;
using Xunit;

[Collection("game")]
public class MenuTests
{
    private readonly GameFixture game;
    public MenuTests(GameFixture game) { this.game = game; game.Fresh(); }

    [Fact]
    public void Menu_OpensFreesTheCursorAndBlocksInput_ThenEscOrTheKeyClosesIt()
    {
        string look = game.Run("move 1 0.5", "mouse 0.2 0.1", "key F8", "look");
        foreach (string line in new[] { "window: TrollPack", "label: Target", "choices: [Everyone else] | Me (test)", "label: Duration: 8s",
            "slider: 8 (2..30)", "button: Camera spin *", "button: Low stamina *", "label: * experimental. Close with the menu key or Esc.",
            "cursor None, visible", "input move 0 0, mouse 0 0" })
            Assert.Contains(line, look);
        // Nineteen buttons, eleven of them ending in " *", the mark the closing label calls
        // experimental.
        Assert.Equal(19, GameFixture.Count(look, "button: "));
        Assert.Equal(11, GameFixture.Count(look, " *\n"));

        look = game.Run("key Escape", "wait 0.2", "look");
        Assert.DoesNotContain("window: TrollPack", look);
        Assert.Contains("cursor Locked, hidden", look);
        // Closing gives back the raw input that was blocked while the menu was open.
        Assert.Contains("input move 1 0.5, mouse 0.2 0.1", look);

        // The menu opens 0.5 s after closing and closes again 0.4 s later, both past the 300 ms
        // guard.
        Assert.DoesNotContain("window: TrollPack", game.Run("wait 0.3", "key F8", "wait 0.4", "key F8", "look"));
    }

    [Fact]
    public void MenuKey_SecondPressWithin300ms_DoesNothing()
    {
        Assert.Contains("window: TrollPack", game.Run("key F8", "wait 0.25", "key F8", "look"));
        // The press at 0.25 s was ignored; the one at 0.35 s closes the menu.
        Assert.DoesNotContain("window: TrollPack", game.Run("wait 0.1", "key F8", "look"));
    }

    [Fact]
    public void Targets_NameEachOtherPlayer_KeepTheChoiceAndFallBackWhenItLeaves()
    {
        Assert.Contains("choices: [Everyone else] | Bob | Ann | Me (test)", game.Run("join Bob Ann", "key F8", "look"));
        // A player with no nickname is listed by actor number, as "Player 9".
        PhotonNetwork.PlayerList = PhotonNetwork.PlayerList.Concat(new[] { new Player { ActorNumber = 8, NickName = "Eve" }, new Player { ActorNumber = 9 } }).ToArray();
        Assert.Contains("choices: Everyone else | Bob | [Ann] | Eve | Player 9 | Me (test)", game.Run("click Ann", "wait 1", "look"));
        // A chosen player who is still present keeps the choice when the list changes.
        Assert.Contains("choices: Everyone else | [Ann] | Cid | Me (test)", game.Run("join Ann Cid", "wait 1", "look"));
        // Once Ann leaves, the choice falls back to Everyone else.
        Assert.Contains("choices: [Everyone else] | Cid | Me (test)", game.Run("join Cid", "wait 1", "look"));
    }

    [Fact]
    public void Send_RunsOnMe_NeedsARoomForOthers_AndRaisesEvent175()
    {
        string run = game.Run("key F8", "click Me (test)", "click Slow zoom *", "look");
        // The 8 is the default slider duration; the effect runs locally with no network event.
        Assert.Contains("game: CameraZoom.OverrideZoomSet(35, 8, 0.3, 1.5, operation.trollpack, 0)", run);
        Assert.Contains("label: Ran Slow zoom on yourself.", run);
        // The 1.5 s wait lets the send cooldown pass before the next click.
        run = game.Run("wait 1.5", "click Everyone else", "click Camera glitch", "look");
        Assert.Contains("label: Not in a room. Pick 'Me (test)' to try effects solo.", run);
        Assert.DoesNotContain("network:", run);

        run = game.Run("join Bob", "wait 1.5", "slide 12", "click Camera glitch", "look");
        // The payload is the effect number and the slider's 12 s in milliseconds, sent to all
        // others.
        Assert.Contains("network: RaiseEvent 175 [3, 12000] to Others", run);
        Assert.Contains("label: Sent Camera glitch to Everyone else.", run);
        run = game.Run("wait 1.5", "click Bob", "click Fake flashbang", "wait 1.5", "click Fake damage");
        // Picking Bob sends to his actor number only.
        Assert.Contains("network: RaiseEvent 175 [7, 1000] to actors 2", run);
        Assert.Contains("network: RaiseEvent 175 [17, 1000] to actors 2", run);
    }

    [Fact]
    public void Cooldown_DisablesTheButtons_ForSendCooldownSeconds_NeverUnder200ms()
    {
        string run = game.Run("key F8", "click Me (test)", "click Demon voice *", "wait 1.3", "click Chipmunk voice *", "look");
        Assert.Contains("button (disabled): Camera shake", run);
        // At 1.3 s the cooldown still blocks the chipmunk click, so pitch 1.9 never shows.
        Assert.DoesNotContain("1.9", run);
        Assert.Contains("button: Camera shake", game.Run("wait 0.3", "look"));

        Plugin.Cooldown.Value = 0f;
        // Even at 0 the buttons stay disabled for at least 200 ms: disabled at 0.1 s, enabled at
        // 0.25 s.
        Assert.Contains("button (disabled): Camera shake", game.Run("click Demon voice *", "wait 0.1", "look"));
        Assert.Contains("button: Camera shake", game.Run("wait 0.15", "look"));
    }

    [Fact]
    public void Receive_RunsEvent175ForItsDuration()
    {
        string run = game.Run("event 175 1 2000", "wait 3");
        Assert.Equal(8, GameFixture.Count(run, "game: CameraShake.Shake(4, 0.35)"));
    }

    [Fact]
    public void Receive_IgnoresOtherCodesShortPayloadsUnknownIdsRepeatsAndWhenNotAllowed()
    {
        // Another event code, a payload with only an effect number, and effect 16 all run nothing.
        Assert.DoesNotContain("game:", game.Run("event 174 13 2000", "event 175 13", "event 175 16 2000"));
        // The same event twice at once runs once; the same event 0.4 s later runs again.
        Assert.Equal(1, GameFixture.Count(game.Run("event 175 13 2000", "event 175 13 2000"), "OverrideVoicePitch"));
        Assert.Contains("OverrideVoicePitch", game.Run("wait 0.4", "event 175 13 2000"));
        Plugin.AllowIncoming.Value = false;
        Assert.DoesNotContain("game:", game.Run("event 175 14 2000"));
    }

    [Fact]
    public void Receive_ClampsTheDuration_Within1sAndTheMaximum()
    {
        // 45 s is cut to the 30 s maximum, and 200 ms is raised to 1 s.
        Assert.Contains("OverrideVoicePitch(1.9, 0.4, 0.4, 30)", game.Run("event 175 13 45000"));
        Assert.Contains("OverrideVoicePitch(0.55, 0.4, 0.4, 1)", game.Run("event 175 14 200"));
        Plugin.MaxIncomingDuration.Value = 0.5f;
        // A maximum below 1 s still gives 1; the 0.4 s wait keeps the repeat rule from dropping
        // this event.
        Assert.Contains("OverrideVoicePitch(1.9, 0.4, 0.4, 1)", game.Run("wait 0.4", "event 175 13 5000"));
    }
}

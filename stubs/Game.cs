// Stand-in for the game's own classes that the plug-in finds by name (global namespace); the game
// can't be had here. Each method that the plug-in calls for an effect prints one line,
// "game: Class.Method(arguments)", to show what the plug-in asked of the game.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

internal static class GameCalls
{
    internal static void Print(object target, string method, params object[] args)
    {
        var parts = new string[args.Length];
        for (int i = 0; i < args.Length; i++)
            parts[i] = args[i] is UnityEngine.Object o ? o.name : Convert.ToString(args[i], CultureInfo.InvariantCulture);
        Console.WriteLine("game: " + target.GetType().Name + "." + method + "(" + string.Join(", ", parts) + ")");
    }
}

public class InputManager
{
    public static InputManager instance;
    /// <summary>The raw axes, as the host sets them.</summary>
    public float RawMovementX, RawMovementY, RawMouseX, RawMouseY;
    private float movementOffUntil = -1f, aimingOffUntil = -1f;

    public void DisableMovement(float time) { movementOffUntil = Time.unscaledTime + time; }
    public void DisableAiming(float time) { aimingOffUntil = Time.unscaledTime + time; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementX() { return Time.unscaledTime < movementOffUntil ? 0f : RawMovementX; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMovementY() { return Time.unscaledTime < movementOffUntil ? 0f : RawMovementY; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMouseX() { return Time.unscaledTime < aimingOffUntil ? 0f : RawMouseX; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMouseY() { return Time.unscaledTime < aimingOffUntil ? 0f : RawMouseY; }
}

public class PlayerController
{
    public static PlayerController instance;
    public float EnergyCurrent;

    public void OverrideVoicePitch(float pitch, float inTime, float outTime, float duration)
    {
        GameCalls.Print(this, "OverrideVoicePitch", pitch, inTime, outTime, duration);
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public FlashlightController flashlightController;
    public PlayerTumble tumble;
    public PhotonView photonView;
    public string playerName;
    public bool isLocal;
    public PlayerVoiceChat voiceChat;

    public void FlashlightFlicker(float multiplier) { GameCalls.Print(this, "FlashlightFlicker", multiplier); }
}

public class FlashlightController
{
    public Light spotlight;
}

public class PlayerTumble
{
    public void TumbleRequest(bool isTumbling, bool playerInput) { GameCalls.Print(this, "TumbleRequest", isTumbling, playerInput); }
}

public class PlayerVoiceChat
{
    public void OverrideVolumeMute(float time) { GameCalls.Print(this, "OverrideVolumeMute", time); }
}

public class CameraZoom
{
    public static CameraZoom Instance;

    public void OverrideZoomSet(float zoom, float time, float speedIn, float speedOut, GameObject obj, int priority)
    {
        GameCalls.Print(this, "OverrideZoomSet", zoom, time, speedIn, speedOut, obj, priority);
    }
}

public class CameraGlitch
{
    public static CameraGlitch Instance;

    public void PlayShort() { GameCalls.Print(this, "PlayShort"); }
    public void PlayShortHurt(bool hurt) { GameCalls.Print(this, "PlayShortHurt", hurt); }
}

public class CameraShake : MonoBehaviour
{
    public void Shake(float strength, float time) { GameCalls.Print(this, "Shake", strength, time); }
}

public class ChatManager
{
    public static ChatManager instance;

    public void PossessLeftBehind() { GameCalls.Print(this, "PossessLeftBehind"); }
}

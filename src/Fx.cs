/*
 * Gives each troll effect a fixed integer id. The values are written out explicitly, so reordering
 * or inserting members never shifts an existing id.
 */
namespace TrollPack
{
    // Troll effect ids.
    internal enum Fx
    {
        CameraShake = 1, CameraSpin = 2, CameraGlitch = 3, SlowZoom = 4, LookDrift = 5,
        ScreenDark = 6, Flashbang = 7,
        InvertedControls = 8, InputStutter = 9, ForcedTumble = 10,
        FlashlightFlicker = 11, FlashlightBlackout = 12,
        VoiceChipmunk = 13, VoiceDemon = 14,
        FakeDamage = 17,
        GlowingEyes = 19, Heartbeat = 20, LeftBehind = 21, LowStamina = 22
    }
}

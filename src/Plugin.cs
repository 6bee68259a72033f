/*
 * Lets the local player trigger short visual, sound and input effects on themselves or on other
 * players in a Photon room, and plays effects that other players send. The menu window picks a
 * target, a duration and an effect. Send either calls Apply directly or raises Photon event 175
 * carrying the effect id and the duration in milliseconds. OnEvent checks that payload and passes
 * it to the same Apply. Apply either sets expiry timestamps or starts one coroutine per effect.
 * Update, LateUpdate, the camera callbacks, the Harmony postfixes on the input getters and
 * DrawOverlays read those timestamps against unscaled time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace TrollPack
{
    /// <summary>
    /// Unity runs behaviours with a lower execution order earlier, so this Update and LateUpdate
    /// run ahead of scripts that keep the default order.
    /// </summary>
    [BepInPlugin("operation.trollpack", "TrollPack", "1.0.3")]
    [DefaultExecutionOrder(-32000)]
    public class Plugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// These are the menu buttons in display order. DrawWindow lays them out three to a row, so
        /// these 19 entries make six full rows plus one button. Each entry's Id is the number sent
        /// over the network.
        /// </summary>
        static readonly FxInfo[] Infos = new FxInfo[]
        {
            new FxInfo(Fx.CameraShake, "Camera shake", false, true),
            new FxInfo(Fx.CameraSpin, "Camera spin", true, true),
            new FxInfo(Fx.CameraGlitch, "Camera glitch", false, true),
            new FxInfo(Fx.SlowZoom, "Slow zoom", true, true),
            new FxInfo(Fx.LookDrift, "Look drift", true, true),
            new FxInfo(Fx.ScreenDark, "Screen goes dark", false, true),
            new FxInfo(Fx.Flashbang, "Fake flashbang", false, false),
            new FxInfo(Fx.InvertedControls, "Inverted controls", false, true),
            new FxInfo(Fx.InputStutter, "Input stutter", true, true),
            new FxInfo(Fx.ForcedTumble, "Forced tumble", true, true),
            new FxInfo(Fx.FlashlightFlicker, "Flashlight flicker", true, true),
            new FxInfo(Fx.FlashlightBlackout, "Flashlight blackout", true, true),
            new FxInfo(Fx.VoiceChipmunk, "Chipmunk voice", true, true),
            new FxInfo(Fx.VoiceDemon, "Demon voice", true, true),
            new FxInfo(Fx.FakeDamage, "Fake damage", false, false),
            new FxInfo(Fx.GlowingEyes, "Glowing eyes", false, true),
            new FxInfo(Fx.Heartbeat, "Heartbeat panic", false, true),
            new FxInfo(Fx.LeftBehind, "Left behind", true, true),
            new FxInfo(Fx.LowStamina, "Low stamina", true, true),
        };

        /// <summary>
        /// Bound in Awake. They are static so the static Harmony postfixes can read them without
        /// the instance.
        /// </summary>
        internal static ConfigEntry<KeyCode> MenuKey;
        internal static ConfigEntry<bool> AllowIncoming;
        internal static ConfigEntry<float> Cooldown;
        internal static ConfigEntry<float> MaxIncomingDuration;
        internal static ConfigEntry<float> SoundVolume;
        internal static ConfigEntry<float> DriftStrength;
        internal static ConfigEntry<bool> InvertLookToo;

        /// <summary>
        /// Expiry times in unscaled seconds. Starting at -1000 makes every "now &lt; X" test false,
        /// so each effect is off until Apply sets a time. A new Apply replaces the time rather than
        /// adding to it. They are static because the input postfixes read them.
        /// </summary>
        internal static float InvertUntil = -1000f;
        internal static float StutterUntil = -1000f;
        internal static float DriftUntil = -1000f;
        /// <summary>
        /// The sign is chosen at random on each LookDrift and the size is LookDriftStrength.
        /// PostMouseX adds it to every mouse X read while the drift lasts.
        /// </summary>
        internal static float DriftBias;
        /// <summary>
        /// Update flips this while a stutter runs. While it is true, PostMove returns zero
        /// movement.
        /// </summary>
        internal static bool StutterBlocked;

        static Plugin instance;
        /// <summary>
        /// Keys already reported by LogOnce, kept for the life of the process.
        /// </summary>
        static readonly HashSet<string> Logged = new HashSet<string>();
        /// <summary>
        /// Photon custom event code shared by Send and OnEvent. The payload is an int array of
        /// effect id and duration in milliseconds.
        /// </summary>
        private const byte EventCode = 175;
        /// <summary>
        /// Length of the white overlay. For the first quarter (1 s) it is fully opaque, and then it
        /// fades out over the remaining 3 s.
        /// </summary>
        private const float FlashDuration = 4f;

        float darkStart = -1000f, darkUntil = -1000f, flashStart = -1000f;
        float spinStart = -1000f, spinEnd = -1000f;
        /// <summary>
        /// Both toggle times start at 0, so the first check after an effect starts flips the state
        /// at once.
        /// </summary>
        float flickerUntil = -1000f, blackoutUntil = -1000f, nextFlickerToggle, nextStutterToggle;
        bool flickerOn = true;
        /// <summary>
        /// The flashlight's enabled state is saved the first time flicker or blackout touches it.
        /// LateUpdate restores it once when both have ended.
        /// </summary>
        bool lightTouched, lightOriginal;
        /// <summary>
        /// One coroutine per effect. Run stops the previous one, so a repeat restarts the effect
        /// instead of stacking it.
        /// </summary>
        readonly Dictionary<Fx, Coroutine> running = new Dictionary<Fx, Coroutine>();
        /// <summary>
        /// Effect id mapped to the time its last incoming event was accepted. OnEvent uses it for
        /// the 0.4 s duplicate window.
        /// </summary>
        readonly Dictionary<int, float> lastIncoming = new Dictionary<int, float>();

        /// <summary>
        /// Set only between pre-cull and post-render of a rendered frame that had a roll applied.
        /// </summary>
        Transform rolledCam;
        Quaternion rolledOriginal;
        float lastToggle = -1000f;
        bool menuOpen;
        /// <summary>
        /// The height of 10 is only a start, because GUILayout.Window grows the rect to fit its
        /// content. Units are before the scale matrix that OnGUI sets.
        /// </summary>
        Rect winRect = new Rect(40f, 40f, 590f, 10f);
        float chosenDuration = 8f;
        float nextSend;
        /// <summary>
        /// Set once Input.GetKeyDown throws. After that only the OnGUI key events open or close the
        /// menu.
        /// </summary>
        bool legacyInputBroken;

        /// <summary>
        /// selKey holds the Key of the chosen target, so RefreshTargets can find the same entry
        /// again after the list is rebuilt in a new order.
        /// </summary>
        int selTarget;
        int selKey = -1;
        List<Target> targets = new List<Target>();
        string[] targetNames = new string[0];
        float nextTargetRefresh;
        string status = "";

        CursorLockMode prevLock;
        bool prevVisible;

        UnityEngine.Object cachedShake;

        float isolateUntil = -1000f, nextIsoScan;
        float lowStaminaUntil = -1000f;
        bool isoActive;
        /// <summary>
        /// The enabled state of each renderer and light is recorded the first time a scan sees it.
        /// The state is put back when isolation ends.
        /// </summary>
        readonly Dictionary<Renderer, bool> isoRenderers = new Dictionary<Renderer, bool>();
        readonly Dictionary<Light, bool> isoLights = new Dictionary<Light, bool>();
        readonly List<UnityEngine.Object> isoAvatars = new List<UnityEngine.Object>();

        Texture2D eyesTex, vignetteTex;
        // A repeat stops the old routine before it destroys its clip, so the next run destroys it.
        AudioClip thudClip, ringClip, heartClip;
        /// <summary>
        /// EyesRoutine adds sprites here and DrawOverlays removes them when their life runs out.
        /// </summary>
        readonly List<EyeSprite> eyeSprites = new List<EyeSprite>();
        /// <summary>
        /// heartBeat is the time of the last beat. DrawOverlays uses it to drive the vignette
        /// pulse.
        /// </summary>
        float heartStart = -1000f, heartEnd = -1000f, heartBeat = -1000f;
        /// <summary>
        /// Norm is a rect in fractions of the screen size, Life is in seconds, and Seed offsets the
        /// Perlin flicker of that sprite.
        /// </summary>
        class EyeSprite { public int Kind; public float Start, Life, Seed; public Rect Norm; }

        /// <summary>
        /// Unscaled time, so effects keep their real length when the game slows, speeds up or
        /// pauses time.
        /// </summary>
        internal static float Now { get { return Time.unscaledTime; } }

        /// <summary>
        /// Does nothing until Awake has set instance. HashSet.Add returns false for a key seen
        /// before, so each key warns at most once.
        /// </summary>
        internal static void LogOnce(string key, string message)
        {
            if (instance == null || !Logged.Add(key)) return;
            instance.Logger.LogWarning(message);
        }

        /// <summary>
        /// The config entries are bound before PatchInput, so the postfixes find them already set.
        /// HideAndDontSave keeps the plugin object out of the hierarchy and out of saves.
        /// </summary>
        private void Awake()
        {
            instance = this;
            gameObject.hideFlags = HideFlags.HideAndDontSave;
            MenuKey = Config.Bind("General", "MenuKey", KeyCode.F8, "Key that opens or closes the TrollPack menu.");
            AllowIncoming = Config.Bind("General", "AllowOthersToTrollMe", true, "If false, effects sent by other players are ignored on your game.");
            Cooldown = Config.Bind("General", "SendCooldownSeconds", 1.5f, "Minimum time between effects you send.");
            MaxIncomingDuration = Config.Bind("General", "MaxIncomingDurationSeconds", 30f, "Longest an incoming effect is allowed to last.");
            SoundVolume = Config.Bind("General", "SoundVolume", 0.8f, "Volume of the generated sounds, 0 to 1.");
            DriftStrength = Config.Bind("Tuning", "LookDriftStrength", 0.35f, "How hard the look drift pulls the view sideways.");
            InvertLookToo = Config.Bind("Tuning", "InvertedControlsAlsoInvertLook", true, "If true, inverted controls also invert mouse look.");
            PatchInput();
            Logger.LogInfo("TrollPack loaded.");
        }

        /// <summary>
        /// Registers for Photon events, which arrive in OnEvent, and for the camera callbacks.
        /// OnDisable removes these registrations.
        /// </summary>
        private void OnEnable()
        {
            PhotonNetwork.AddCallbackTarget(this);
            Camera.onPreCull += OnCamPreCull;
            Camera.onPostRender += OnCamPostRender;
        }

        private void OnDisable()
        {
            PhotonNetwork.RemoveCallbackTarget(this);
            Camera.onPreCull -= OnCamPreCull;
            Camera.onPostRender -= OnCamPostRender;
            // Puts back any roll still applied, so disabling never leaves the camera tilted.
            RevertRoll();
        }

        /// <summary>
        /// Adds postfixes to four InputManager getters. If that type is missing, only inverted
        /// controls, stutter and drift stop working, and every other effect still runs.
        /// </summary>
        private void PatchInput()
        {
            try
            {
                Type input = Reflect.FindType("InputManager");
                if (input == null) { Logger.LogWarning("InputManager not found, input effects disabled."); return; }
                var harmony = new Harmony("operation.trollpack");
                PatchOne(harmony, input, "GetMovementX", "PostMove");
                PatchOne(harmony, input, "GetMovementY", "PostMove");
                PatchOne(harmony, input, "GetMouseX", "PostMouseX");
                PatchOne(harmony, input, "GetMouseY", "PostMouseY");
            }
            catch (Exception e) { Logger.LogWarning("Input patching failed: " + e.Message); }
        }

        /// <summary>
        /// Finds the postfix by name among Plugin's static methods. A failure is logged for that
        /// getter only, and the other getters are still patched.
        /// </summary>
        private void PatchOne(Harmony h, Type t, string target, string postfix)
        {
            try
            {
                var m = AccessTools.Method(t, target);
                var p = typeof(Plugin).GetMethod(postfix, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                if (m == null || p == null) { Logger.LogWarning("Could not patch " + target); return; }
                h.Patch(m, postfix: new HarmonyMethod(p));
            }
            catch (Exception e) { Logger.LogWarning("Could not patch " + target + ": " + e.Message); }
        }

        /// <summary>
        /// Used for both movement axes. Stutter is tested after inversion, so during a blocked
        /// phase the result is 0 whatever the inversion.
        /// </summary>
        static void PostMove(ref float __result)
        {
            float now = Now;
            if (now < InvertUntil) __result = -__result;
            if (now < StutterUntil && StutterBlocked) __result = 0f;
        }

        /// <summary>
        /// Drift is added after inversion, so its direction is not flipped. For example, a still
        /// mouse (0) with a bias of 0.35 reads 0.35 on every call.
        /// </summary>
        static void PostMouseX(ref float __result)
        {
            float now = Now;
            if (now < InvertUntil && InvertLookToo != null && InvertLookToo.Value) __result = -__result;
            if (now < DriftUntil) __result += DriftBias;
        }

        static void PostMouseY(ref float __result)
        {
            if (Now < InvertUntil && InvertLookToo != null && InvertLookToo.Value) __result = -__result;
        }

        /// <summary>
        /// Turns 90 degrees per second, wrapped into 0 to 360. At 2.5 s the roll is 225. Because
        /// spinEnd lies a whole multiple of 4 s after spinStart, the last frame is close to 360,
        /// which is level, and after that the roll is 0.
        /// </summary>
        private float CurrentRoll()
        {
            float now = Now;
            if (now >= spinEnd) return 0f;
            return Mathf.Repeat(90f * (now - spinStart), 360f);
        }

        // Applied for the current render only and reverted right after, so no other
        // class can fight us for the camera transform.
        private void OnCamPreCull(Camera cam)
        {
            // Only the main camera is changed. Hiding is also re-applied here before every render
            // of it, so anything that re-enabled those renderers earlier in the frame is hidden
            // again before drawing.
            if (cam == null || cam != Camera.main) return;
            ApplyIsolationHide();
            float roll = CurrentRoll();
            // Below this threshold no roll is applied and rolledCam stays null, so post-render has
            // nothing to undo.
            if (Mathf.Abs(roll) < 0.01f) return;
            rolledCam = cam.transform;
            rolledOriginal = cam.transform.rotation;
            // Multiplying on the right rolls around the camera's own forward axis.
            cam.transform.rotation = rolledOriginal * Quaternion.Euler(0f, 0f, roll);
        }

        private void OnCamPostRender(Camera cam)
        {
            // Only the camera that was actually rolled is reverted.
            if (rolledCam != null && cam != null && cam.transform == rolledCam) RevertRoll();
        }

        private void RevertRoll()
        {
            if (rolledCam != null) rolledCam.rotation = rolledOriginal;
            rolledCam = null;
        }

        private void Update()
        {
            // Runs first in case a post-render never came for the rolled camera. Without it, the
            // next pre-cull would save an already rolled rotation as the original.
            RevertRoll();
            if (!legacyInputBroken)
            {
                try
                {
                    if (Input.GetKeyDown(MenuKey.Value)) ToggleMenu();
                    if (menuOpen && Input.GetKeyDown(KeyCode.Escape)) SetMenu(false);
                }
                catch (Exception) { legacyInputBroken = true; }
            }
            // Movement and aiming are disabled for 0.15 s again on every frame, so they come back
            // shortly after the menu closes.
            if (menuOpen)
            {
                object input = Reflect.StaticField("InputManager", "instance");
                Reflect.Call(input, "DisableMovement", 0.15f);
                Reflect.Call(input, "DisableAiming", 0.15f);
            }
            float now = Now;
            // While the stutter runs, input is blocked for 0.2 to 0.5 s, then free for 0.4 to 1.0
            // s, and so on. Once it ends, the blocked flag is forced off.
            if (now < StutterUntil)
            {
                if (now >= nextStutterToggle)
                {
                    StutterBlocked = !StutterBlocked;
                    nextStutterToggle = now + (StutterBlocked ? UnityEngine.Random.Range(0.2f, 0.5f) : UnityEngine.Random.Range(0.4f, 1.0f));
                }
            }
            else StutterBlocked = false;
            // flickerOn is not reset when a flicker ends, so the next flicker starts from whatever
            // state the last one left.
            if (now < flickerUntil && now >= nextFlickerToggle)
            {
                flickerOn = !flickerOn;
                nextFlickerToggle = now + UnityEngine.Random.Range(0.05f, 0.25f);
            }
        }

        private void LateUpdate()
        {
            // The cursor is unlocked again on every frame while the menu is open. SetMenu puts the
            // earlier state back on close.
            if (menuOpen) { Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

            float now = Now;
            IsolationTick(now);
            if (now < lowStaminaUntil)
            {
                object pc = Reflect.StaticField("PlayerController", "instance");
                object cur = Reflect.Field(pc, "EnergyCurrent");
                // Stamina is only capped at 4. Lower values are left alone, and nothing happens
                // unless the field reads back as a float.
                if (cur is float && (float)cur > 4f) Reflect.SetField(pc, "EnergyCurrent", 4f);
            }
            bool blackout = now < blackoutUntil;
            bool flicker = now < flickerUntil;
            // Blackout wins over flicker, and flicker follows flickerOn. The light's own state is
            // saved once before the first change.
            if (blackout || flicker)
            {
                Light light = GetFlashlight();
                if (light != null)
                {
                    if (!lightTouched) { lightOriginal = light.enabled; lightTouched = true; }
                    light.enabled = !blackout && flickerOn;
                }
            }
            else if (lightTouched)
            {
                Light light = GetFlashlight();
                if (light != null) light.enabled = lightOriginal;
                lightTouched = false;
            }
        }

        /// <summary>
        /// Walks avatar, then flashlightController, then spotlight by reflection. The "as" cast
        /// gives null when the result is not a Light.
        /// </summary>
        private Light GetFlashlight()
        {
            object avatar = Reflect.StaticField("PlayerAvatar", "instance");
            return Reflect.Field(Reflect.Field(avatar, "flashlightController"), "spotlight") as Light;
        }

        /// <summary>
        /// Drops events with another code, all events when the player opted out, payloads that are
        /// not an int array of at least two items, and ids that Fx does not define.
        /// </summary>
        public void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
        {
            if (photonEvent == null || photonEvent.Code != EventCode) return;
            if (!AllowIncoming.Value) return;
            int[] data = photonEvent.CustomData as int[];
            if (data == null || data.Length < 2) return;
            int fx = data[0];
            if (!Enum.IsDefined(typeof(Fx), fx)) return;

            // A pile up or a fast double tap sends more than one. Drop the extra.
            float now = Now;
            if (lastIncoming.TryGetValue(fx, out float seenAt) && now < seenAt + 0.4f) return;
            lastIncoming[fx] = now;

            // Milliseconds become seconds, clamped between 1 and the configured maximum, which is
            // never taken below 1. For example, 8000 gives 8 s, and 120000 with a maximum of 30
            // gives 30 s.
            float dur = Mathf.Clamp(data[1] / 1000f, 1f, Mathf.Max(1f, MaxIncomingDuration.Value));
            Apply((Fx)fx, dur);
        }

        /// <summary>
        /// The cooldown is at least 0.2 s and starts before any checks, so a failed "not in a room"
        /// attempt also waits it out. Effects without a duration go out as 1 s.
        /// </summary>
        private void Send(FxInfo info, Target tgt)
        {
            if (Now < nextSend) return;
            nextSend = Now + Mathf.Max(0.2f, Cooldown.Value);
            float dur = info.UsesDuration ? chosenDuration : 1f;

            // Ourselves is always allowed, so effects can be tried when alone in a room.
            if (tgt.Self)
            {
                Apply(info.Id, dur);
                status = "Ran " + info.Name + " on yourself.";
                return;
            }
            if (!PhotonNetwork.InRoom) { status = "Not in a room. Pick 'Me (test)' to try effects solo."; return; }
            // For example, 8 s is sent as 8000.
            int[] payload = { (int)info.Id, (int)(dur * 1000f) };
            var opts = new RaiseEventOptions();
            // "Everyone else" uses the Others group, which leaves out the sender. Otherwise the
            // event goes to one actor number.
            if (tgt.Everyone) opts.Receivers = ReceiverGroup.Others;
            else opts.TargetActors = new[] { tgt.Actor };
            PhotonNetwork.RaiseEvent(EventCode, payload, opts, SendOptions.SendReliable);
            status = "Sent " + info.Name + " to " + tgt.Name + ".";
        }

        private void Run(Fx fx, IEnumerator routine)
        {
            if (running.TryGetValue(fx, out Coroutine old) && old != null) StopCoroutine(old);
            running[fx] = StartCoroutine(routine);
        }

        /// <summary>
        /// Timestamp effects replace their expiry time rather than extending it. Any exception is
        /// logged per effect, so a missing game member disables only that one effect.
        /// </summary>
        internal void Apply(Fx fx, float dur)
        {
            try
            {
                float now = Now;
                switch (fx)
                {
                    case Fx.CameraShake: Run(fx, ShakeRoutine(dur)); break;
                    case Fx.CameraSpin:
                        spinStart = now;
                        spinEnd = now + Mathf.Ceil(dur / 4f) * 4f;    // whole spins, view comes back level
                        break;
                    case Fx.CameraGlitch: Run(fx, GlitchRoutine(dur)); break;
                    case Fx.SlowZoom:
                        Reflect.Call(Reflect.StaticField("CameraZoom", "Instance"), "OverrideZoomSet", 35f, dur, 0.3f, 1.5f, gameObject, 0);
                        break;
                    case Fx.LookDrift:
                        DriftUntil = now + dur;
                        DriftBias = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * DriftStrength.Value;
                        break;
                    case Fx.ScreenDark:
                        darkStart = now; darkUntil = now + dur;
                        break;
                    case Fx.Flashbang:
                        flashStart = now;
                        Run(fx, FlashSoundRoutine());
                        break;
                    case Fx.InvertedControls: InvertUntil = now + dur; break;
                    case Fx.InputStutter: StutterUntil = now + dur; break;
                    // A tumble lasts at most 4 s, whatever duration was asked for.
                    case Fx.ForcedTumble: Run(fx, TumbleRoutine(Mathf.Min(dur, 4f))); break;
                    case Fx.FlashlightFlicker:
                        flickerUntil = now + dur;
                        Reflect.Call(Reflect.StaticField("PlayerAvatar", "instance"), "FlashlightFlicker", 1f);
                        break;
                    case Fx.FlashlightBlackout: blackoutUntil = now + dur; break;
                    case Fx.VoiceChipmunk:
                        Reflect.Call(Reflect.StaticField("PlayerController", "instance"), "OverrideVoicePitch", 1.9f, 0.4f, 0.4f, dur);
                        break;
                    case Fx.VoiceDemon:
                        Reflect.Call(Reflect.StaticField("PlayerController", "instance"), "OverrideVoicePitch", 0.55f, 0.4f, 0.4f, dur);
                        break;
                    case Fx.FakeDamage: Run(fx, DamageRoutine()); break;
                    case Fx.GlowingEyes: Run(fx, EyesRoutine(dur)); break;
                    case Fx.Heartbeat: Run(fx, HeartbeatRoutine(dur)); break;
                    case Fx.LeftBehind: Run(fx, LeftBehindRoutine(dur)); break;
                    case Fx.LowStamina: lowStaminaUntil = now + dur; break;
                }
            }
            catch (Exception e) { Logger.LogWarning("Effect " + fx + " failed: " + e.Message); }
        }

        /// <summary>
        /// Keeps the first CameraShake object found and searches again only once that object is
        /// gone. Returns null if the type does not exist.
        /// </summary>
        private object GetShake()
        {
            if (Reflect.Alive(cachedShake)) return cachedShake;
            Type t = Reflect.FindType("CameraShake");
            if (t == null) return null;
            cachedShake = FindObjectOfType(t);
            return cachedShake;
        }

        /// <summary>
        /// Shakes every 0.25 s, so an 8 s effect makes about 32 calls.
        /// </summary>
        private IEnumerator ShakeRoutine(float dur)
        {
            float end = Now + dur;
            while (Now < end)
            {
                Reflect.Call(GetShake(), "Shake", 4f, 0.35f);
                yield return new WaitForSecondsRealtime(0.25f);
            }
        }

        private IEnumerator GlitchRoutine(float dur)
        {
            float end = Now + dur;
            while (Now < end)
            {
                Reflect.Call(Reflect.StaticField("CameraGlitch", "Instance"), "PlayShort");
                yield return new WaitForSecondsRealtime(0.9f);
            }
        }

        /// <summary>
        /// Does nothing if the avatar has no live tumble object. Otherwise it requests a tumble on
        /// and, after the wait, off again.
        /// </summary>
        private IEnumerator TumbleRoutine(float dur)
        {
            object avatar = Reflect.StaticField("PlayerAvatar", "instance");
            object tumble = Reflect.Field(avatar, "tumble");
            if (!Reflect.Alive(tumble)) yield break;
            Reflect.Call(tumble, "TumbleRequest", true, false);
            yield return new WaitForSecondsRealtime(dur);
            Reflect.Call(tumble, "TumbleRequest", false, false);
        }

        private IEnumerator DamageRoutine()
        {
            Reflect.Call(Reflect.StaticField("CameraGlitch", "Instance"), "PlayShortHurt", false);
            Reflect.Call(GetShake(), "Shake", 9f, 0.6f);
            if (thudClip != null) Destroy(thudClip);
            AudioClip thud = thudClip = SoundGen.Thud();
            Play2D(thud, 1f);
            yield return new WaitForSecondsRealtime(2f);
            Destroy(thud);
        }

        private IEnumerator FlashSoundRoutine()
        {
            if (ringClip != null) Destroy(ringClip);
            AudioClip ring = ringClip = SoundGen.Ringing();
            Play2D(ring, 0.6f);
            yield return new WaitForSecondsRealtime(5f);
            Destroy(ring);
        }

        /// <summary>
        /// Isolation lasts at least 15 s. Setting nextIsoScan to 0 makes the next LateUpdate scan
        /// at once. The chat call follows 3 s later.
        /// </summary>
        private IEnumerator LeftBehindRoutine(float dur)
        {
            float total = Mathf.Max(dur, 15f);
            isolateUntil = Now + total;
            nextIsoScan = 0f;
            yield return new WaitForSecondsRealtime(3f);
            Reflect.Call(Reflect.StaticField("ChatManager", "instance"), "PossessLeftBehind");
        }

        /// <summary>
        /// Skips the local avatar. States are only added for renderers and lights not seen before,
        /// so a later scan, which sees them already disabled, never overwrites the real original
        /// state.
        /// </summary>
        private void ScanRemoteAvatars()
        {
            Type avatarType = Reflect.FindType("PlayerAvatar");
            if (avatarType == null) return;
            UnityEngine.Object[] all = FindObjectsOfType(avatarType);
            isoAvatars.Clear();
            for (int i = 0; i < all.Length; i++)
            {
                object isLocal = Reflect.Field(all[i], "isLocal");
                if (isLocal is bool && (bool)isLocal) continue;
                isoAvatars.Add(all[i]);
                Component comp = all[i] as Component;
                if (comp == null) continue;
                Renderer[] rends = comp.GetComponentsInChildren<Renderer>(true);
                for (int r = 0; r < rends.Length; r++)
                    if (!isoRenderers.ContainsKey(rends[r])) isoRenderers[rends[r]] = rends[r].enabled;
                Light[] lights = comp.GetComponentsInChildren<Light>(true);
                for (int l = 0; l < lights.Length; l++)
                    if (!isoLights.ContainsKey(lights[l])) isoLights[lights[l]] = lights[l].enabled;
            }
        }

        /// <summary>
        /// Runs both from LateUpdate and before the main camera renders, and only while isolation
        /// is active.
        /// </summary>
        private void ApplyIsolationHide()
        {
            if (!isoActive) return;
            foreach (KeyValuePair<Renderer, bool> kv in isoRenderers)
                if (kv.Key != null) kv.Key.enabled = false;
            foreach (KeyValuePair<Light, bool> kv in isoLights)
                if (kv.Key != null) kv.Key.enabled = false;
        }

        /// <summary>
        /// While isolation runs, it rescans and re-mutes remote voices every 0.5 s, which picks up
        /// players who join later. When it ends, it restores the saved states once and clears the
        /// records. Keys for destroyed objects compare equal to null and are skipped.
        /// </summary>
        private void IsolationTick(float now)
        {
            if (now < isolateUntil)
            {
                isoActive = true;
                if (now >= nextIsoScan)
                {
                    nextIsoScan = now + 0.5f;
                    ScanRemoteAvatars();
                    for (int i = 0; i < isoAvatars.Count; i++)
                        Reflect.Call(Reflect.Field(isoAvatars[i], "voiceChat"), "OverrideVolumeMute", 1f);
                }
                ApplyIsolationHide();
            }
            else if (isoActive)
            {
                foreach (KeyValuePair<Renderer, bool> kv in isoRenderers)
                    if (kv.Key != null) kv.Key.enabled = kv.Value;
                foreach (KeyValuePair<Light, bool> kv in isoLights)
                    if (kv.Key != null) kv.Key.enabled = kv.Value;
                isoRenderers.Clear();
                isoLights.Clear();
                isoAvatars.Clear();
                isoActive = false;
            }
        }

        /// <summary>
        /// Makes one round per 2.5 s with a minimum of one, so 8 s gives 3 rounds. Each round waits
        /// 0.4 to 1.5 s, adds one or two pairs (the integer Range leaves out its upper bound), and
        /// then waits dur/count - 1 s, at least 0.4 s.
        /// </summary>
        private IEnumerator EyesRoutine(float dur)
        {
            EnsureTextures();
            int count = Mathf.Max(1, (int)(dur / 2.5f));
            for (int i = 0; i < count; i++)
            {
                yield return new WaitForSecondsRealtime(UnityEngine.Random.Range(0.4f, 1.5f));
                int pairs = UnityEngine.Random.Range(1, 3);
                for (int p = 0; p < pairs; p++)
                {
                    float h = UnityEngine.Random.Range(0.035f, 0.06f);
                    // Keeps the texture's pixel aspect of 128:48, about 2.67. On 1920x1080 with h
                    // = 0.05, the width fraction is about 0.075.
                    float w = h * 2.67f * Screen.height / Screen.width;
                    EyeSprite sprite = new EyeSprite();
                    sprite.Kind = 1;
                    sprite.Start = Now;
                    sprite.Life = UnityEngine.Random.Range(0.8f, 2.2f);
                    sprite.Seed = UnityEngine.Random.Range(0f, 100f);
                    sprite.Norm = new Rect(UnityEngine.Random.Range(0.08f, 0.8f), UnityEngine.Random.Range(0.22f, 0.6f), w, h);
                    eyeSprites.Add(sprite);
                }
                yield return new WaitForSecondsRealtime(Mathf.Max(0.4f, dur / count - 1f));
            }
        }

        /// <summary>
        /// The rate rises linearly from 70 to 130 bpm, so the gap between beats shrinks from about
        /// 0.86 s to about 0.46 s. The clip is destroyed 1 s after the last beat.
        /// </summary>
        private IEnumerator HeartbeatRoutine(float dur)
        {
            EnsureTextures();
            if (heartClip != null) Destroy(heartClip);
            AudioClip clip = heartClip = SoundGen.Heartbeat();
            float end = Now + dur;
            heartStart = Now;
            heartEnd = end;
            while (Now < end)
            {
                // The fraction of the effect already elapsed: 0 at the start and close to 1 at the
                // end.
                float frac = 1f - (end - Now) / dur;
                float bpm = Mathf.Lerp(70f, 130f, frac);
                heartBeat = Now;
                Play2D(clip, 0.9f);
                Reflect.Call(GetShake(), "Shake", 1.2f, 0.25f);
                yield return new WaitForSecondsRealtime(60f / bpm);
            }
            yield return new WaitForSecondsRealtime(1f);
            Destroy(clip);
        }

        /// <summary>
        /// Both textures are created together, so checking one of them is enough.
        /// </summary>
        private void EnsureTextures()
        {
            if (eyesTex != null) return;
            eyesTex = MakeEyesTexture();
            vignetteTex = MakeVignetteTexture();
        }

        /// <summary>
        /// Clamp wrapping stops the edges from bleeding across when the texture is stretched. Apply
        /// uploads the pixels to the GPU.
        /// </summary>
        private static Texture2D NewTex(int w, int h, Color32[] px)
        {
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.SetPixels32(px);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            t.hideFlags = HideFlags.HideAndDontSave;
            t.Apply();
            return t;
        }

        /// <summary>
        /// Two ellipses centred at x 40 and 88, y 24, with radii of 16 by 10 pixels. d is the
        /// normalised distance to the nearer one. Alpha is Clamp01(1.2 - d) squared: 1 at the
        /// centre, 0.04 at d = 1, and 0 beyond 1.2. Inside d = 0.5 the colour lightens from red
        /// toward pale yellow.
        /// </summary>
        private static Texture2D MakeEyesTexture()
        {
            int w = 128, h = 48;
            Color32[] px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    float d = 10f;
                    for (int e = 0; e < 2; e++)
                    {
                        float cx = e == 0 ? 40f : 88f;
                        float dx = (x - cx) / 16f, dy = (y - 24f) / 10f;
                        d = Mathf.Min(d, Mathf.Sqrt(dx * dx + dy * dy));
                    }
                    float core = Mathf.Clamp01(1.2f - d);
                    core *= core;
                    float rim = Mathf.Clamp01(1f - d * 2f);
                    px[y * w + x] = new Color(1f, Mathf.Lerp(0.15f, 0.95f, rim), Mathf.Lerp(0.05f, 0.8f, rim), core);
                }
            }
            return NewTex(w, h, px);
        }

        /// <summary>
        /// d is 1 at the middle of each edge and about 1.41 at the corners. Alpha is 0 inside 0.35,
        /// eases up through smoothstep, and is full from 1.1 outward. The colour is a dark red.
        /// </summary>
        private static Texture2D MakeVignetteTexture()
        {
            int s = 64;
            Color32[] px = new Color32[s * s];
            for (int y = 0; y < s; y++)
            {
                for (int x = 0; x < s; x++)
                {
                    float dx = (x - s / 2f) / (s / 2f), dy = (y - s / 2f) / (s / 2f);
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.35f) / 0.75f));
                    px[y * s + x] = new Color32(150, 0, 0, (byte)(a * 255f));
                }
            }
            return NewTex(s, s, px);
        }

        /// <summary>
        /// A spatial blend of 0 makes the sound 2D, so it plays at the same level wherever the
        /// listener stands. The volume is scaled by the config value and clamped to 0 to 1.
        /// </summary>
        private void Play2D(AudioClip clip, float volume)
        {
            var go = new GameObject("tp_snd");
            go.hideFlags = HideFlags.HideAndDontSave;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.spatialBlend = 0f;
            src.volume = Mathf.Clamp01(volume * SoundVolume.Value);
            src.Play();
            // The source object outlives the clip by half a second. The clip itself is destroyed
            // by the routine that made it, or by the next run when a repeat stopped that routine.
            Destroy(go, clip.length + 0.5f);
        }

        /// <summary>
        /// Update and OnGUI can both see the same key press. The 0.3 s gap stops that from opening
        /// and closing the menu at once.
        /// </summary>
        private void ToggleMenu()
        {
            if (Now < lastToggle + 0.3f) return;
            lastToggle = Now;
            SetMenu(!menuOpen);
        }

        /// <summary>
        /// Saves the cursor state on open and restores it on close. Calls with the current state do
        /// nothing.
        /// </summary>
        private void SetMenu(bool open)
        {
            if (open == menuOpen) return;
            menuOpen = open;
            if (open)
            {
                prevLock = Cursor.lockState;
                prevVisible = Cursor.visible;
                RefreshTargets();
            }
            else
            {
                Cursor.lockState = prevLock;
                Cursor.visible = prevVisible;
            }
        }

        /// <summary>
        /// Maps Photon actor numbers to the in-game player names found through each avatar's
        /// PhotonView owner. Errors are swallowed, so the map may be empty or only partly filled.
        /// </summary>
        private Dictionary<int, string> AvatarNames()
        {
            var map = new Dictionary<int, string>();
            try
            {
                Type t = Reflect.FindType("PlayerAvatar");
                if (t == null) return map;
                UnityEngine.Object[] avatars = FindObjectsOfType(t);
                for (int i = 0; i < avatars.Length; i++)
                {
                    PhotonView view = Reflect.Field(avatars[i], "photonView") as PhotonView;
                    string name = Reflect.Field(avatars[i], "playerName") as string;
                    if (view != null && view.Owner != null) map[view.Owner.ActorNumber] = name;
                }
            }
            catch (Exception) { }
            return map;
        }

        /// <summary>
        /// The order is "Everyone else" first, then remote players, then "Me (test)" last. The
        /// selection falls back to index 0 unless an entry's Key matches selKey. A player without
        /// an avatar name shows their nickname, or "Player" plus their actor number.
        /// </summary>
        private void RefreshTargets()
        {
            nextTargetRefresh = Now + 1f;
            var list = new List<Target>();
            list.Add(new Target { Name = "Everyone else", Everyone = true });
            if (PhotonNetwork.InRoom)
            {
                Dictionary<int, string> names = AvatarNames();
                foreach (Player p in PhotonNetwork.PlayerList)
                {
                    if (p.IsLocal) continue;
                    string n;
                    if (!names.TryGetValue(p.ActorNumber, out n) || string.IsNullOrEmpty(n))
                        n = string.IsNullOrEmpty(p.NickName) ? "Player " + p.ActorNumber : p.NickName;
                    list.Add(new Target { Name = n, Actor = p.ActorNumber });
                }
            }
            list.Add(new Target { Name = "Me (test)", Self = true });
            targets = list;
            targetNames = new string[list.Count];
            selTarget = 0;
            for (int i = 0; i < list.Count; i++)
            {
                targetNames[i] = list[i].Name;
                if (list[i].Key == selKey) selTarget = i;
            }
        }

        private void OnGUI()
        {
            // Handles the menu and Esc keys here as well, which keeps them working when legacy
            // Input threw.
            GUI.depth = -10000;
            Event e = Event.current;
            if (e.type == EventType.KeyDown)
            {
                if (e.keyCode == MenuKey.Value) { ToggleMenu(); e.Use(); }
                else if (menuOpen && e.keyCode == KeyCode.Escape) { SetMenu(false); e.Use(); }
            }
            // Overlays are drawn only on Repaint events, whether or not the menu is open.
            if (e.type == EventType.Repaint) DrawOverlays();
            if (!menuOpen) return;

            if (Now >= nextTargetRefresh) RefreshTargets();
            // The scale is screen height over 1080, but never below 0.8. 1440p gives 1.33, and
            // 720p gives 0.8 rather than 0.67.
            float s = Mathf.Max(0.8f, Screen.height / 1080f);
            Matrix4x4 m = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(s, s, 1f));
            winRect = GUILayout.Window(93170, winRect, DrawWindow, "TrollPack", GUILayout.Width(590f));
            GUI.matrix = m;
        }

        private void DrawWindow(int id)
        {
            GUILayout.Label("Target");
            if (targetNames.Length > 0)
            {
                // Clamped first because the list may have shrunk since the last refresh.
                selTarget = Mathf.Clamp(selTarget, 0, targetNames.Length - 1);
                selTarget = GUILayout.SelectionGrid(selTarget, targetNames, 2);
                selKey = targets[selTarget].Key;
            }
            GUILayout.Space(6f);
            GUILayout.Label("Duration: " + chosenDuration.ToString("0") + "s");
            chosenDuration = GUILayout.HorizontalSlider(chosenDuration, 2f, 30f);
            GUILayout.Space(6f);
            // All effect buttons are greyed out until the send cooldown ends.
            GUI.enabled = Now >= nextSend;
            int col = 0;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < Infos.Length; i++)
            {
                FxInfo fx = Infos[i];
                if (GUILayout.Button(fx.Experimental ? fx.Name + " *" : fx.Name, GUILayout.Height(30f), GUILayout.Width(182f)))
                    if (targets.Count > 0) Send(fx, targets[Mathf.Clamp(selTarget, 0, targets.Count - 1)]);
                col++;
                // Closes a row after every third button and opens the next.
                if (col % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            GUI.enabled = true;
            GUILayout.Space(6f);
            GUILayout.Label(status);
            GUILayout.Label("* experimental. Close with the menu key or Esc.");
            // Only the top 24 units, the title bar, start a drag.
            GUI.DragWindow(new Rect(0f, 0f, 10000f, 24f));
        }

        /// <summary>
        /// Layers are drawn in this order: eyes, vignette, darkness, flash. Each later layer covers
        /// the earlier ones. GUI.color is restored at the end.
        /// </summary>
        private void DrawOverlays()
        {
            float now = Now;
            Rect full = new Rect(0f, 0f, Screen.width, Screen.height);
            Color prev = GUI.color;

            // Walks backwards, so RemoveAt does not skip the next sprite.
            for (int i = eyeSprites.Count - 1; i >= 0; i--)
            {
                EyeSprite sprite = eyeSprites[i];
                float age = now - sprite.Start;
                if (age >= sprite.Life) { eyeSprites.RemoveAt(i); continue; }
                // Fades in over 0.15 s and out over the last 0.25 s of its life.
                float fade = Mathf.Min(Mathf.Clamp01(age / 0.15f), Mathf.Clamp01((sprite.Life - age) / 0.25f));
                if (eyesTex == null) continue;
                // Whenever the noise drops below 0.2 the sprite falls to 20 percent, which makes
                // the eyes blink.
                fade *= Mathf.PerlinNoise(now * 6f, sprite.Seed) > 0.2f ? 1f : 0.2f;
                GUI.color = new Color(1f, 1f, 1f, fade);
                GUI.DrawTexture(new Rect(sprite.Norm.x * Screen.width, sprite.Norm.y * Screen.height, sprite.Norm.width * Screen.width, sprite.Norm.height * Screen.height), eyesTex);
            }

            if (vignetteTex != null && now < heartEnd)
            {
                // Ramps in over 0.8 s and out over the last 1 s. The pulse decays as e^(-7t),
                // which is about 0.5 at 0.1 s after a beat, so the alpha peaks at 0.9 right on a
                // beat.
                float ramp = Mathf.Min(1f, Mathf.Min((now - heartStart) / 0.8f, (heartEnd - now) / 1.0f));
                float pulse = Mathf.Exp(-(now - heartBeat) * 7f);
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(ramp * (0.3f + 0.6f * pulse)));
                GUI.DrawTexture(full, vignetteTex);
            }

            if (now < darkUntil)
            {
                // Fades in over 0.4 s and out over the last 0.8 s.
                float fade = Mathf.Clamp01((now - darkStart) / 0.4f);
                float fadeOut = Mathf.Clamp01((darkUntil - now) / 0.8f);
                GUI.color = new Color(0f, 0f, 0f, Mathf.Min(fade, fadeOut));
                GUI.DrawTexture(full, Texture2D.whiteTexture);
            }

            if (now < flashStart + FlashDuration)
            {
                // k is the fraction of the 4 s. The alpha stays at 1 until 1 s and then falls
                // linearly: at 2.5 s, k = 0.625 and the alpha is 0.5.
                float k = (now - flashStart) / FlashDuration;
                float a = k < 0.25f ? 1f : Mathf.Clamp01(1f - (k - 0.25f) / 0.75f);
                GUI.color = new Color(1f, 1f, 1f, a);
                GUI.DrawTexture(full, Texture2D.whiteTexture);
            }
            GUI.color = prev;
        }
    }
}

// The start: plays the part of the game and its mod loader, and no more. It builds the scene that
// the plug-in looks for, loads the plug-in through the loader's stand-in, then runs one command a
// line from standard input, with at least one frame after each, and quits as the game does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public sealed class Host
{
    public const string Usage = "commands: key NAME | click TEXT | slide N | move X Y | mouse X Y | join NAME... | event CODE INT... | wait SECONDS | look";

    private readonly Player local = new Player { ActorNumber = 1, NickName = "You", IsLocal = true };
    /// <summary>
    /// others and avatars share their keys, and only Join changes them, adding or removing a name
    /// in both, so Look can walk avatars alone.
    /// </summary>
    private readonly Dictionary<string, Player> others = new Dictionary<string, Player>();
    private readonly Dictionary<string, GameObject> avatars = new Dictionary<string, GameObject>();
    /// <summary>
    /// This only counts up, so a name that leaves and comes back gets a new number. For example,
    /// join A, then join, then join A gives A actor 2 and then actor 3.
    /// </summary>
    private int nextActor = 2;
    private readonly Light flashlight;
    private readonly List<BaseUnityPlugin> plugins;

    public Host()
    {
        // The singletons and the local avatar come first because the plug-in is loaded last, and
        // AddComponent sends its Awake and OnEnable at once, when it may already look for them.
        var cam = new GameObject("Main Camera");
        cam.AddComponent<Camera>();
        cam.AddComponent<CameraShake>();
        InputManager.instance = new InputManager();
        PlayerController.instance = new PlayerController { EnergyCurrent = 40f };
        CameraZoom.Instance = new CameraZoom();
        CameraGlitch.Instance = new CameraGlitch();
        ChatManager.instance = new ChatManager();

        var me = new GameObject("Local player");
        var lamp = new GameObject("Flashlight");
        lamp.transform.parent = me.transform;
        flashlight = lamp.AddComponent<Light>();
        PlayerAvatar avatar = me.AddComponent<PlayerAvatar>();
        avatar.isLocal = true;
        avatar.playerName = local.NickName;
        avatar.flashlightController = new FlashlightController { spotlight = flashlight };
        avatar.tumble = new PlayerTumble();
        avatar.voiceChat = new PlayerVoiceChat();
        avatar.photonView = me.AddComponent<PhotonView>();
        avatar.photonView.Owner = local;
        PlayerAvatar.instance = avatar;

        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        plugins = PluginLoader.LoadPlugins(typeof(TrollPack.Plugin).Assembly);
    }

    public void Command(string line)
    {
        // Splitting on null separators cuts at any whitespace. A blank line leaves w empty, which
        // falls to the default case and prints Usage.
        string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (w.Length > 0 ? w[0] : "")
            {
                // An unknown key name makes Enum.Parse throw ArgumentException, and a missing word
                // throws IndexOutOfRangeException; both end in the catch below.
                case "key": Engine.PressKey((KeyCode)Enum.Parse(typeof(KeyCode), w[1])); break;
                // This takes the rest of the raw line rather than w[1], so inner spaces stay:
                // "click  A  B " gives "A  B".
                case "click": Engine.Click(line.Trim().Substring(5).Trim()); break;
                case "slide": Engine.Slide(Number(w[1])); break;
                // Only the raw axes are set here. The plug-in reads them through InputManager's
                // getters, which give 0 while movement or aiming is disabled.
                case "move": InputManager.instance.RawMovementX = Number(w[1]); InputManager.instance.RawMovementY = Number(w[2]); break;
                case "mouse": InputManager.instance.RawMouseX = Number(w[1]); InputManager.instance.RawMouseY = Number(w[2]); break;
                case "join": Join(w.Skip(1).Distinct().ToArray()); break;
                case "event":
                    // A code above 255 throws OverflowException and so prints Usage. Every later
                    // word must be an integer: "event 7 2 5" delivers code 7 with payload [2, 5].
                    byte code = byte.Parse(w[1], CultureInfo.InvariantCulture);
                    int[] payload = w.Skip(2).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    // The event goes to every registered callback target, as if another player had
                    // raised it, before this command's frame runs.
                    PhotonNetwork.Receive(new EventData { Code = code, CustomData = payload });
                    break;
                case "wait":
                    // Seconds become frames at 60 a second, rounded, so "wait 0.5" gives 30. The
                    // loop runs one fewer because the frame after the switch completes the count,
                    // and "wait 0" still runs that one.
                    double frames = Math.Round(Number(w[1]) * 60f);
                    for (int i = 1; i < frames; i++) Engine.RunFrame();
                    break;
                case "look": Look(); break;
                default: Console.WriteLine(Usage); break;
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is OverflowException || e is ArgumentException)
        {
            Console.WriteLine(Usage);
        }
        // This runs even after a bad command, so each input line advances at least one frame, and
        // a queued key, click or slider value is used or dropped in it.
        Engine.RunFrame();
    }

    private static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    // The local player is in a room whose other players are exactly these; no name leaves it.
    private void Join(string[] names)
    {
        foreach (string gone in others.Keys.Where(n => !names.Contains(n)).ToList())
        {
            UnityEngine.Object.Destroy(avatars[gone]);
            others.Remove(gone);
            avatars.Remove(gone);
        }
        foreach (string name in names.Where(n => !others.ContainsKey(n)))
        {
            var p = new Player { ActorNumber = nextActor++, NickName = name };
            others[name] = p;
            var go = new GameObject("Avatar " + name);
            // Body carries one Renderer and one Light so that Look can report whether the plug-in
            // hid this avatar.
            var body = new GameObject("Body");
            body.transform.parent = go.transform;
            body.AddComponent<Renderer>();
            body.AddComponent<Light>();
            PlayerAvatar a = go.AddComponent<PlayerAvatar>();
            a.playerName = name;
            a.voiceChat = new PlayerVoiceChat();
            a.photonView = go.AddComponent<PhotonView>();
            a.photonView.Owner = p;
            avatars[name] = go;
        }
        // An empty list leaves the room. Otherwise PlayerList is the local player followed by the
        // names in the order given, so "join B A" gives You, B, A.
        PhotonNetwork.InRoom = names.Length > 0;
        PhotonNetwork.PlayerList = names.Length > 0 ? new[] { local }.Concat(names.Select(n => others[n])).ToArray() : new Player[0];
    }

    private void Look()
    {
        var c = CultureInfo.InvariantCulture;
        InputManager input = InputManager.instance;
        Console.WriteLine(string.Format(c, "time {0:0.00}", Time.unscaledTime));
        foreach (string line in Engine.ScreenLines) Console.WriteLine("  " + line);
        Console.WriteLine("cursor " + Cursor.lockState + (Cursor.visible ? ", visible" : ", hidden"));
        // The first value is what the last frame drew and the second is what the camera holds now.
        // So a roll set before rendering and undone after it shows as, say, 180 rendered and 0
        // now.
        Console.WriteLine(string.Format(c, "camera roll {0:0.#} as rendered, {1:0.#} now", Engine.RenderedRotation.Roll, Camera.main.transform.rotation.Roll));
        Console.WriteLine("flashlight " + (flashlight.enabled ? "on" : "off"));
        Console.WriteLine(string.Format(c, "EnergyCurrent {0:0.##}", PlayerController.instance.EnergyCurrent));
        Console.WriteLine(string.Format(c, "input move {0:0.##} {1:0.##}, mouse {2:0.##} {3:0.##}",
            input.GetMovementX() + 0f, input.GetMovementY() + 0f, input.GetMouseX() + 0f, input.GetMouseY() + 0f)); // + 0f: -0 prints as 0
        foreach (var kv in avatars)
        {
            Component body = kv.Value.transform;
            // All gives true on an empty set, but every avatar made by Join has a Renderer and a
            // Light on Body, so neither list is empty.
            bool rendered = body.GetComponentsInChildren<Renderer>(true).All(r => r.enabled);
            bool lit = body.GetComponentsInChildren<Light>(true).All(l => l.enabled);
            Console.WriteLine(kv.Key + ": renderers " + (rendered ? "shown" : "hidden") + ", lights " + (lit ? "shown" : "hidden"));
        }
    }

    // The game quits: the plug-in's object is destroyed, so its OnDisable runs.
    public void Quit()
    {
        foreach (BaseUnityPlugin p in plugins) UnityEngine.Object.Destroy(p.gameObject);
        Console.WriteLine("quit");
    }
}

public static class Program
{
    public static void Main()
    {
        var host = new Host();
        string line;
        while ((line = Console.ReadLine()) != null) host.Command(line);
        host.Quit();
    }
}

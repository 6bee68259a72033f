using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using TrollPack;
using UnityEngine;
using Xunit;

// The plug-in is loaded once per process, as the loader does once per game: its Harmony patches
// would stack if it were loaded twice. So every test shares this one game.
[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<GameFixture> { }

public sealed class GameFixture
{
    public const string ConfigPath = "BepInEx/config/operation.trollpack.cfg";
    private readonly StringWriter output = new StringWriter();
    public readonly string LoadLog;
    private readonly Host host;

    public GameFixture()
    {
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        Console.SetOut(output);
        host = new Host();
        LoadLog = Take();
    }

    private string Take()
    {
        string s = output.ToString();
        output.GetStringBuilder().Clear();
        return s;
    }

    /// <summary>Runs commands as the example reads them; returns what they printed.</summary>
    public string Run(params string[] lines)
    {
        foreach (string line in lines) host.Command(line);
        return Take();
    }

    /// <summary>Starts the example anew in a folder of its own, with that settings file if any, as
    /// a user would; returns what the commands printed.</summary>
    public static string RunExample(string commands, string config = null)
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        if (config != null)
        {
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, ConfigPath), config);
        }
        var start = new ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\"")
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        using (Process p = Process.Start(start))
        {
            p.StandardInput.Write(commands);
            p.StandardInput.Close();
            string printed = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Directory.Delete(dir, true);
            return printed;
        }
    }

    /// <summary>A quiet game: menu closed at 8 s on "Everyone else", out of any room, no effect
    /// running, raw input 0, settings at their defaults, flashlight on, energy 40.</summary>
    public void Fresh()
    {
        if (Engine.ScreenLines.Contains("window: TrollPack")) Run("key Escape");
        Plugin.AllowIncoming.Value = true;
        Plugin.Cooldown.Value = 1.5f;
        Plugin.MaxIncomingDuration.Value = 30f;
        Plugin.InvertLookToo.Value = true;
        Run("wait 0.4", "key F8", "slide 8", "click Everyone else", "key Escape", "join", "move 0 0", "mouse 0 0", "wait 35");
        PlayerController.instance.EnergyCurrent = 40f;
        PlayerAvatar.instance.flashlightController.spotlight.enabled = true;
        Take();
    }

    public static int Count(string text, string part) { return Regex.Matches(text, Regex.Escape(part)).Count; }

    /// <summary>The alpha of the texture drawn in a look whose line starts so, or -1 if none.</summary>
    public static float Alpha(string look, string start)
    {
        Match m = Regex.Match(look, Regex.Escape(start) + @"([\d.]+)\)");
        return m.Success ? float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) : -1f;
    }
}

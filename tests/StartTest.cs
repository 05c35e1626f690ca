using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;

// Base of the tests of the start's jobs: the start's own scene with the sample standalone survey
// (stubs/SampleSurveys) in the Surveys folder beside the program and fresh settings, driven with
// the player console's input as a user types it.
public abstract class StartTest : SceneTest, IDisposable
{
    static readonly string Out = Path.GetDirectoryName(typeof(StartTest).Assembly.Location);
    protected static readonly string Surveys = Path.Combine(Out, "Surveys");
    protected static string Data => Application.persistentDataPath;

    protected StartTest()
    {
        Clean();
        Copy(Path.Combine(Out, "SampleSurveys"), Surveys);
    }

    public new void Dispose()
    {
        base.Dispose();
        Clean();
    }

    static void Clean()
    {
        if (Directory.Exists(Surveys))
            Directory.Delete(Surveys, true);
        foreach (var file in new[] { "viewer.settings", "box.planes", "box.annotations" })
            File.Delete(Path.Combine(Data, file));
        Forget();
        typeof(Customiser).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
    }

    // As a new run of the program: the settings are read again from their file.
    static void Forget() => typeof(Persistence).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(from))
            Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    // Starts the program (its scene and first frame) and, if asked, loads the sample survey.
    protected static void Start(bool load = true)
    {
        PlayerLoop.Reset();
        Forget();
        Scene.Build();
        PlayerLoop.RunFrame();
        if (load)
            Load();
    }

    protected static string Load() => Run("click ButtonLoadLocal", "click loadButton", "frames 1");

    // Quits as the user does and starts again.
    protected static void Restart()
    {
        Run("click ButtonQuit");
        Start();
    }

    protected static string Run(params string[] lines) => string.Concat(lines.Select(PlayerConsole.Execute));

    protected static string Show(string name = null) => Run(name == null ? "show" : "show " + name);

    // Left clicks on the screen while a key is held, apart enough not to make a double click.
    protected static string Clicks(string key, params int[] xy) =>
        Run(new[] { "hold " + key }.Concat(Enumerable.Range(0, xy.Length / 2).SelectMany(i => new[] { $"click-at {xy[2 * i]} {xy[2 * i + 1]}", "frames 20" }))
            .Concat(new[] { "release " + key }).ToArray());

    protected static string Info() => Show("PanelInfo");

    protected static JObject Settings() => JObject.Parse(File.ReadAllText(Path.Combine(Data, "viewer.settings")));

    protected static JArray Planes() => JArray.Parse(File.ReadAllText(Path.Combine(Data, "box.planes")));
}

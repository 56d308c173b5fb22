using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using WC3Creatures;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// One game for all tests, started by the example's own start code; dev mode is added to the
// plugin's object as Plugin.Awake does when -wc3dev is given.
public static class TestGame
{
    static bool _ready;
    public static string Character, MissingWorldLog, StartLog;
    public static string OutLog => Path.Combine(Paths.BepInExRootPath, "wc3dev", "out.log");
    public static string CmdFile => Path.Combine(Paths.BepInExRootPath, "wc3dev", "cmd.txt");
    public static string BesidePlugin => Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "creatures.json");

    public static void Ready()
    {
        if (_ready) return;
        _ready = true;
        File.Delete(BesidePlugin);
        Host.Start();
        Step(1f);
        Character = "Tester" + Guid.NewGuid().ToString("N").Substring(0, 6);
        DevMode.CharName = Character;
        DevMode.WorldName = "nowhere";
        var dev = Chainloader.ManagerObject.AddComponent<DevMode>();
        Step(12f);
        MissingWorldLog = File.ReadAllText(OutLog);
        UnityEngine.Object.DestroyImmediate(dev);
        // back on a fresh start screen
        UnityEngine.Object.DestroyImmediate(FejdStartup.instance.gameObject);
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        DevMode.WorldName = "clabworld";
        Chainloader.ManagerObject.AddComponent<DevMode>();
        for (int i = 0; i < 400 && !File.ReadAllText(OutLog).Contains("in game"); i++) Frames.Step(0.05f);
        StartLog = File.ReadAllText(OutLog);
        File.Delete(Path.Combine(AppContext.BaseDirectory, "saves", "characters", Character + ".json"));
    }

    public static void Step(float seconds)
    {
        for (float t = 0; t < seconds; t += 0.05f) Frames.Step(0.05f);
    }

    // runs the lines through cmd.txt and returns what out.log gained
    public static string Dev(params string[] lines)
    {
        int before = File.ReadAllText(OutLog).Length;
        File.WriteAllLines(CmdFile, lines);
        for (int i = 0; i < 40 && File.Exists(CmdFile); i++) Frames.Step(0.05f);
        return File.ReadAllText(OutLog).Substring(before);
    }

    // what the plugin and the game print while the action runs
    public static string Printed(Action action)
    {
        var old = System.Console.Out;
        var w = new StringWriter();
        System.Console.SetOut(w);
        try { action(); } finally { System.Console.SetOut(old); }
        return w.ToString();
    }

    public static GameObject Prefab(string name) => ZNetScene.instance.GetPrefab(name);
    public static T[] Live<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
    public static int Count(string text, string part) => text.Split(part).Length - 1;
}

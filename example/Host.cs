// The host's part: start the stand-in game, have the loader create the plugins, run frames and pass
// each line typed on standard input to the game's console ("quit" or end of input stops it).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    // the loader creates the plugins before the game's prefabs exist, as it does in the game
    public static void Start()
    {
        Chainloader.Start(typeof(Jotunn.Main).Assembly, typeof(WC3Creatures.Plugin).Assembly);
        Game.Boot();
    }

    public static void Main()
    {
        Start();
        var lines = new ConcurrentQueue<string>();
        new Thread(() =>
        {
            string line;
            while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit") lines.Enqueue(line);
            lines.Enqueue(null);
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        while (true)
        {
            // game time keeps pace with the clock: each frame advances by the time since the last
            Frames.Step((float)clock.Elapsed.TotalSeconds);
            clock.Restart();
            while (lines.TryDequeue(out var line))
            {
                if (line == null) return;
                global::Console.instance.TryRunCommand(line);
            }
            Thread.Sleep(10);
        }
    }
}

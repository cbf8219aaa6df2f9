// The plug-in loaded once per run through the example host, and a fresh player for each test.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
    static World() => Host.Start(typeof(FenrirCurseMod.FenrirCurseMod).Assembly);

    // Runs host commands and returns what they print.
    public static string Run(params string[] lines) => Capture(() => { foreach (var line in lines) Host.Run(line); });

    public static string Capture(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    // A new profile and player, by day, with nothing spawned, then the commands.
    public static string Fresh(params string[] lines)
    {
        Run("wait 2.5");
        if (Valheim.UI.RadialBase.IsOpen) Run("radial", "pick Emotes", "pick Wave");
        foreach (var go in Host.Spawned.Append(Host.Observer ? Host.Observer.gameObject : null).Where(g => g)) UnityEngine.Object.Destroy(go);
        Host.Spawned.Clear();
        Host.Observer = null;
        Player.m_localPlayer.Logout();
        Game.instance.m_customData.Clear();
        Game.instance.m_knownTexts.Clear();
        Game.instance.m_inventory.GetAllItems().Clear();
        UnityEngine.Random.InitState(7);
        Run("day", "wait 1");
        return Run(lines);
    }

    public static Player Me => Player.m_localPlayer;
    public static bool Has(string effect) => Me.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());
    public static int Count(string output, string text) => output.Split('\n').Count(l => l.Contains(text));
}

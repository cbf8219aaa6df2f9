// The plug-in loaded once per run through the example host, and a fresh player for each test.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class World
{
    /// <summary>
    /// The host starts once per process, on the first use of any member.
    /// </summary>
    static World() => Host.Start(typeof(FenrirCurseMod.FenrirCurseMod).Assembly);

    // Runs host commands and returns what they print.
    public static string Run(params string[] lines) => Capture(() => { foreach (var line in lines) Host.Run(line); });

    /// <summary>
    /// Console.Out is restored in finally so a throwing action cannot leave the output captured.
    /// </summary>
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
        // Lets timed actions left by the last test, such as a transform or howl, run out before
        // teardown.
        Run("wait 2.5");
        // An open radial menu is closed first so that it does not carry into the next test.
        if (Valheim.UI.RadialBase.IsOpen) Run("radial", "pick Emotes", "pick Wave");
        // Appending a missing observer adds null, and the Unity truth test drops it along with
        // anything already destroyed.
        foreach (var go in Host.Spawned.Append(Host.Observer ? Host.Observer.gameObject : null).Where(g => g)) UnityEngine.Object.Destroy(go);
        Host.Spawned.Clear();
        Host.Observer = null;
        Player.m_localPlayer.Logout();
        Game.instance.m_customData.Clear();
        Game.instance.m_knownTexts.Clear();
        Game.instance.m_inventory.GetAllItems().Clear();
        // A fixed seed keeps random rolls the same in every test.
        UnityEngine.Random.InitState(7);
        // Every test starts by day.
        Run("day", "wait 1");
        return Run(lines);
    }

    public static Player Me => Player.m_localPlayer;
    public static bool Has(string effect) => Me.GetSEMan().HaveStatusEffect(effect.GetStableHashCode());
    /// <summary>
    /// Counts lines holding the text, not how often it occurs.
    /// </summary>
    public static int Count(string output, string text) => output.Split('\n').Count(l => l.Contains(text));

    // A piece that takes damage, with one collider behind the player, listed first, and one in front.
    public static Stump PlaceStump()
    {
        // The "piece" layer lets attacks that search for pieces find it.
        var go = new GameObject("Stump") { layer = LayerMask.NameToLayer("piece") };
        go.transform.position = Me.transform.position;
        go.transform.rotation = Me.transform.rotation;
        foreach (var ahead in new[] { -0.3f, 1.2f })
        {
            var collider = go.AddComponent<Collider>();
            collider.m_center = new Vector3(0f, 0.5f, ahead);
            collider.m_size = new Vector3(0.4f, 0.4f, 0.4f);
        }
        Host.Spawned.Add(go);
        return go.AddComponent<Stump>();
    }
}

public class Stump : MonoBehaviour, IDestructible
{
    public int Hits;
    /// <summary>
    /// Counts calls only; the damage amount is ignored.
    /// </summary>
    public void Damage(HitData hit) => Hits++;
}

// The example host: does the host's part for the stand-ins in stubs/. It loads the stand-in game, adds the
// plug-in as BepInEx would, lets the stand-in Jotunn raise the vanilla prefabs, spawns the player, then
// reads one command a line from standard input, runs it and prints what the game shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Valheim.UI;

public static class Host
{
    /// <summary>
    /// Every object made by "spawn", oldest first. Destroyed ones stay in the list, but they test
    /// false as Unity objects, so "look" passes over them.
    /// </summary>
    public static readonly List<GameObject> Spawned = new List<GameObject>();
    /// <summary>
    /// Set only by "observer". Status prints this copy's attached children for as long as it tests
    /// true.
    /// </summary>
    public static Player Observer;
    /// <summary>
    /// The single radial menu, created in Start. "radial" opens it and "pick" chooses from whatever
    /// it has open.
    /// </summary>
    public static RadialBase Radial;

    public static void Main()
    {
        // Reads commands until standard input ends, when ReadLine returns null.
        Start(typeof(FenrirCurseMod.FenrirCurseMod).Assembly);
        string line;
        while ((line = Console.ReadLine()) != null) Run(line);
    }

    /// <summary>
    /// The order matters. AddComponent on a live object runs the plug-in's Awake at once, so any
    /// handler it subscribes there is in place before RaiseVanillaPrefabsAvailable fires. The
    /// player is spawned only after the mod's content has been added.
    /// </summary>
    public static void Start(Assembly plugins)
    {
        Game.Load();
        var manager = new GameObject("BepInEx_Manager");
        // Only types carrying the BepInPlugin attribute are added, each as a component of the one
        // manager object.
        foreach (var type in plugins.GetTypes().Where(t => t.GetCustomAttribute<BepInEx.BepInPlugin>() != null))
            manager.AddComponent(type);
        Jotunn.Managers.PrefabManager.RaiseVanillaPrefabsAvailable();
        Radial = new GameObject("RadialMenu").AddComponent<RadialBase>();
        Game.instance.SpawnPlayer();
    }

    /// <summary>
    /// Blank lines and lines starting with # are skipped without being echoed. Only format, index
    /// and argument errors become "error:" lines; any other exception propagates out of Main.
    /// Whatever the command, a missing local player afterwards is replaced and given one frame.
    /// </summary>
    public static void Run(string line)
    {
        var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0 || args[0].StartsWith("#")) return;
        Console.WriteLine("> " + line.Trim());
        try
        {
            Execute(args[0], args.Skip(1).ToArray());
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
        {
            Console.WriteLine($"error: {e.Message}");
        }
        if (Player.m_localPlayer != null) return;
        Game.instance.SpawnPlayer();
        Engine.RunFrame();
    }

    /// <summary>
    /// Returns the fallback when the argument is absent. Parsing uses the invariant culture, so
    /// "0.5" reads the same in every locale. For example, Number(["x","3"], 1, 2f) gives 3, and
    /// Number(["x"], 1, 2f) gives 2.
    /// </summary>
    static float Number(string[] args, int index, float otherwise) =>
        args.Length > index ? float.Parse(args[index], CultureInfo.InvariantCulture) : otherwise;

    static void Execute(string command, string[] args)
    {
        var player = Player.m_localPlayer;
        switch (command)
        {
            case "wait":
                // Without an argument this waits one second, which Engine.Run turns into 50 frames
                // of 0.02 s.
                Engine.Run(Number(args, 0, 1f));
                break;
            case "day":
            case "night":
                EnvMan.instance.m_dayFraction = command == "day" ? 0.5f : 0f;
                break;
            case "key":
                // The key name is parsed case-insensitively. The press is seen only during this
                // one frame, because Input.EndFrame clears it at the frame's end.
                Input.PressKey(Enum.Parse<KeyCode>(args[0], true));
                Engine.RunFrame();
                break;
            case "mouse":
                // The button defaults to 0. "Down" lasts the first frame only, while "held" lasts
                // for the given seconds (or one frame). The frame after the release lets the game
                // see the button go up.
                int button = (int)Number(args, 0, 0f);
                Input.PressMouse(button);
                if (args.Length > 1) Engine.Run(Number(args, 1, 0f));
                else Engine.RunFrame();
                Input.ReleaseMouse(button);
                Engine.RunFrame();
                break;
            case "spawn":
                // The object is placed the given distance in front of the player, 2 units by
                // default. The printed name carries "(Clone)" from Instantiate.
                var prefab = ZNetScene.instance.GetPrefab(args[0]) ?? throw new ArgumentException($"no prefab named {args[0]}");
                var spawned = UnityEngine.Object.Instantiate(prefab, player.transform.position + player.transform.forward * Number(args, 1, 2f), Quaternion.identity);
                Spawned.Add(spawned);
                Console.WriteLine($"[spawn] {spawned.name} at {spawned.transform.position}");
                break;
            case "look":
                // Without an argument this clears the target. Otherwise it picks the newest live
                // spawned object whose name contains the text, and it throws if there is none.
                player.m_lookAt = args.Length == 0 ? null
                    : Spawned.LastOrDefault(s => s && s.name.Contains(args[0])) ?? throw new ArgumentException($"nothing spawned named {args[0]}");
                Engine.RunFrame();
                Console.WriteLine($"[look] {(player.m_lookAt ? player.m_lookAt.name : "nothing")}");
                break;
            case "hit":
                // The attacker stands 1000 units behind the player and is destroyed right after
                // the hit. Arguments are creature, amount (default 1) and damage type
                // (case-insensitive, Slash when omitted).
                var attacker = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(args[0]) ?? throw new ArgumentException($"no creature named {args[0]}"),
                    player.transform.position - player.transform.forward * 1000f, Quaternion.identity);
                var hit = new HitData();
                hit.m_damage.Set(args.Length > 2 ? Enum.Parse<HitData.DamageType>(args[2], true) : HitData.DamageType.Slash, Number(args, 1, 1f));
                hit.SetAttacker(attacker.GetComponent<Character>());
                player.Damage(hit);
                UnityEngine.Object.Destroy(attacker);
                break;
            case "give":
                // The cast truncates toward zero, so "give X 2.9" adds 2.
                int amount = (int)Number(args, 1, 1f);
                player.GetInventory().AddItem(Item(args[0]), amount);
                Console.WriteLine($"[inventory] +{amount} {args[0]}");
                break;
            case "eat":
                // One from the inventory, or else a fresh one.
                var item = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab.name == args[0]);
                var fresh = item == null ? Item(args[0]) : null;
                var eaten = item != null
                    ? player.ConsumeItem(player.GetInventory(), item)
                    : player.ConsumeItem(null, new ItemDrop.ItemData { m_shared = fresh.GetComponent<ItemDrop>().m_itemData.m_shared, m_dropPrefab = fresh });
                Console.WriteLine(eaten ? $"[eat] {args[0]}" : $"error: {args[0]} can't be eaten now");
                break;
            case "craft":
                // Takes the first recipe whose result prefab has this name. Craft gives null on
                // success, otherwise the refusal text.
                var recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == args[0])
                    ?? throw new ArgumentException($"no recipe for {args[0]}");
                var why = player.Craft(recipe);
                Console.WriteLine(why == null ? $"[craft] {args[0]} crafted" : $"[craft] {args[0]} refused: {why}");
                break;
            case "trade":
                // The ?. turns "no hover object" into the same "not looking at a trader" error.
                var trader = player.GetHoverObject()?.GetComponent<Trader>() ?? throw new ArgumentException("not looking at a trader");
                var offers = trader.GetAvailableItems();
                Console.WriteLine("[trade] " + (offers.Count == 0 ? "nothing on offer"
                    : string.Join(", ", offers.Select(o => $"{o.m_prefab.name} stack {o.m_stack} price {o.m_price}"))));
                break;
            case "radial":
                Radial.Open(new ValheimRadialConfig());
                break;
            case "pick":
                // The arguments are rejoined with single spaces, so a multi-word entry can be
                // picked. Runs of spaces collapse because Split dropped the empty entries.
                if (!Radial.Pick(string.Join(" ", args))) throw new ArgumentException($"no entry {string.Join(" ", args)} in the open menu");
                break;
            case "die":
                var death = new HitData();
                // Blunt damage equal to the current health.
                death.m_damage.m_blunt = player.GetHealth();
                player.Damage(death);
                break;
            case "relog":
                player.Logout();
                break;
            case "observer":
                // The player's ZDO sits in the static only while this Instantiate runs, since the
                // copy's Awake calls happen inside it. It is then cleared so that no later object
                // picks it up.
                ZNetView.m_initZDO = player.GetComponent<ZNetView>().GetZDO();
                var view = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), player.transform.position, Quaternion.identity);
                ZNetView.m_initZDO = null;
                view.name = "Player(Observer)";
                view.layer = LayerMask.NameToLayer("character_net");
                view.GetComponent<ZNetView>().m_session = 2;
                Observer = view.GetComponent<Player>();
                Console.WriteLine("[observer] another client sees the player");
                break;
            case "status":
                Status(player);
                break;
            default:
                // Unknown commands throw an ArgumentException, so Run prints them as errors.
                throw new ArgumentException($"unknown command {command}");
        }
    }

    /// <summary>
    /// An unknown name throws an ArgumentException, so "give" and "eat" report it through Run.
    /// </summary>
    static GameObject Item(string name) => ObjectDB.instance.GetItemPrefab(name) ?? throw new ArgumentException($"no item named {name}");

    static void Status(Player player)
    {
        Console.WriteLine($"[status] health {player.GetHealth():0.#}, eitr {player.GetEitr():0.#}/{player.GetMaxEitr():0.#}");
        Console.WriteLine("[status] effects: " + string.Join(", ", player.GetSEMan().GetStatusEffects().Select(se => se.name)));
        Console.WriteLine("[status] custom data: " + string.Join(", ", player.m_customData.Select(kv => $"{kv.Key}={kv.Value}")));
        foreach (var text in player.GetKnownTexts())
            Console.WriteLine($"[status] known text {text.Key}: {text.Value.Replace("\n", " ").Substring(0, Math.Min(400, text.Value.Length))}...");
        Console.WriteLine("[status] inventory: " + string.Join(", ", player.GetInventory().GetAllItems().Select(i => $"{i.m_dropPrefab.name} x{i.m_stack}")));
        Console.WriteLine($"[status] position {player.transform.position}");
        Console.WriteLine("[status] attached: " + Attached(player));
        // Printed only while the observer copy has not been destroyed.
        if (Observer)
            Console.WriteLine($"[status] observer's view{(Observer.IsDead() ? " (dead)" : "")}: " + Attached(Observer));
    }

    // The children of a player: its model's scale, the form's model, effects.
    static string Attached(Player player) => string.Join("; ", Enumerable.Range(0, player.transform.childCount).Select(player.transform.GetChild)
        .Where(c => c.gameObject).Select(c => $"{c.name} [{string.Join(", ", Enumerable.Range(0, c.childCount).Select(i => c.GetChild(i).name))}] scale {c.localScale.x:0.###}"));
}

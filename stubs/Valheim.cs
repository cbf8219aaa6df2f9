// Stand-in for Valheim (assembly_valheim): blank placeholders for the game's content and plain versions
// of the player, characters, status effects, items, network objects and managers that src/ calls.
// It is not Valheim. The methods that the mod patches are real methods of this flow, never inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the Valheim classes that the mod calls, cut down to logic that runs inside one process
/// and prints to the console. Damage, status effects, food, the inventory and crafting all work on
/// local lists. Network views share ZDOs in memory, so no data goes over a network. Game.Load
/// builds placeholder prefabs, and SpawnPlayer instantiates the player from them.
/// </summary>
public static class StringExtensionMethods
{
    // A deterministic hash of the stand-in's own (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public enum DamageType { Blunt, Slash, Pierce, Chop, Pickaxe, Fire, Frost, Lightning, Poison, Spirit }
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
    public enum HitType { Undefined, Melee }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public float Get(DamageType type) => (float)typeof(DamageTypes).GetField("m_" + type.ToString().ToLowerInvariant()).GetValue(this);
        public void Set(DamageType type, float value)
        {
            object boxed = this;
            typeof(DamageTypes).GetField("m_" + type.ToString().ToLowerInvariant()).SetValue(boxed, value);
            this = (DamageTypes)boxed;
        }
    }

    public DamageTypes m_damage;
    public float m_pushForce;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Skills.SkillType m_skill;
    public bool m_dodgeable;
    public bool m_blockable;
    public HitType m_hitType;
    public short m_toolTier;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
}

public class Skills
{
    public enum SkillType { None = 0, ElementalMagic = 9, Unarmed = 11 }
    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();
    public float GetSkillLevel(SkillType type) => m_levels.TryGetValue(type, out var level) ? level : 0f;
    public void CheatRaiseSkill(string name, float value)
    {
        var type = Enum.Parse<SkillType>(name, true);
        m_levels[type] = GetSkillLevel(type) + value;
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
    protected Character m_character;
    protected float m_time;

    public int NameHash() => name.GetStableHashCode();
    public virtual void Setup(Character character) => m_character = character;
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public bool IsDone() => m_ttl > 0f && m_time + 0.0001f >= m_ttl;
    public void ResetTime() => m_time = 0f;
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_speedModifier;
    public Vector3 m_jumpModifier;
    public float m_fallDamageModifier;
    public float m_staminaRegenMultiplier = 1f;
    public float m_runStaminaDrainModifier;
}

public class SEMan
{
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool RemoveStatusEffect(int nameHash, bool quiet = false) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;

    // Clones the effect registered in ObjectDB under that name and sets it up on the character.
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        // itemLevel and skillLevel are ignored in this stub, while Valheim passes them to the new
        // effect as its level.
        var have = GetStatusEffect(nameHash);
        if (have != null)
        {
            if (resetTime) have.ResetTime();
            return have;
        }
        var se = ObjectDB.instance?.GetStatusEffect(nameHash)?.Clone();
        if (se == null) return null;
        m_statusEffects.Add(se);
        se.Setup(m_character);
        return se;
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToList())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) m_statusEffects.Remove(se);
        }
    }

    public float GetDamageFactor(HitData.DamageType type)
    {
        float factor = 1f;
        foreach (var mod in m_statusEffects.OfType<SE_Stats>().SelectMany(se => se.m_mods).Where(m => m.m_type == type))
            factor *= mod.m_modifier switch
            {
                HitData.DamageModifier.Resistant => 0.5f,
                HitData.DamageModifier.VeryResistant => 0.25f,
                HitData.DamageModifier.Weak => 1.5f,
                HitData.DamageModifier.VeryWeak => 2f,
                HitData.DamageModifier.Immune => 0f,
                _ => 1f,
            };
        return factor;
    }
}

public class Character : MonoBehaviour, IDestructible
{
    public string m_name = "";
    public float m_health = 1000f;
    public bool m_crouchToggled;
    public Vector3 m_moveDir;
    protected float m_currentHealth;
    protected ZNetView m_nview;
    protected ZSyncAnimation m_zanim;
    protected SEMan m_seman;
    internal static readonly int s_dead = "dead".GetStableHashCode();

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        m_currentHealth = m_health;
    }

    protected virtual void Update() => m_seman.Update(Time.deltaTime);

    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_currentHealth;
    public bool IsCrouching() => m_crouchToggled;
    public bool IsDead() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(s_dead) : m_currentHealth <= 0f;

    // Applies each damage type with the status effects' modifiers, dies at 0 health, then OnDamaged.
    public void Damage(HitData hit)
    {
        // The hit is applied at once in the calling process, with no blocking, dodging, push force
        // or armor. Valheim sends the hit by RPC to the object's owner.
        if (IsDead()) return;
        foreach (HitData.DamageType type in Enum.GetValues(typeof(HitData.DamageType)))
        {
            float amount = hit.m_damage.Get(type) * m_seman.GetDamageFactor(type);
            if (amount <= 0f) continue;
            Console.WriteLine($"{name} takes {amount:0.##} {type.ToString().ToLowerInvariant()} damage");
            m_currentHealth -= amount;
        }
        if (m_currentHealth <= 0f) OnDeath();
        OnDamaged(hit);
    }

    protected virtual void OnDamaged(HitData hit) { }

    protected virtual void OnDeath()
    {
        Console.WriteLine($"{name} dies");
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_dead, true);
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_zanim != null) m_zanim.SetTrigger("swing");
        return true;
    }
}

public class Player : Character
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    private Inventory m_inventory = new Inventory();
    private Skills m_skills = new Skills();
    private readonly List<ItemDrop.ItemData.SharedData> m_foods = new List<ItemDrop.ItemData.SharedData>();
    private float m_eitr;
    private float m_maxEitr;
    private GameObject m_hovering;
    public GameObject m_lookAt;
    private float m_eitrRegenTimer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() => base.Awake();

    // Each update the local player sets its animator from its own state, takes its food values, regenerates
    // Eitr (a second after it was last used), updates its hover, and while it takes input attacks (left mouse) and uses hotbar items (1-8).
    protected override void Update()
    {
        base.Update();
        if (this != m_localPlayer) return;
        var pos = transform.position;
        bool onGround = pos.y <= 0.001f;
        if (!onGround) transform.position = new Vector3(pos.x, Math.Max(0f, pos.y - 5f * Time.deltaTime), pos.z);
        m_zanim.SetBool("onGround", onGround);
        m_zanim.SetBool("inWater", false);
        m_zanim.SetBool("crouching", IsCrouching());
        m_zanim.SetFloat("forward_speed", m_moveDir.z);
        m_zanim.SetFloat("sideway_speed", m_moveDir.x);

        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        m_health = hp;
        m_currentHealth = Math.Min(m_currentHealth, m_health);
        m_maxEitr = eitr;
        m_eitrRegenTimer += Time.deltaTime;
        m_eitr = Math.Min(m_maxEitr, m_eitr + (m_eitrRegenTimer > 1f ? 5f * Time.deltaTime : 0f));

        UpdateHover();
        if (!TakeInput()) return;
        if (Input.GetMouseButtonDown(0)) StartAttack(null, false);
        for (int i = 1; i <= 8; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + (i - 1))) UseHotbarItem(i);
    }

    private bool TakeInput() => !Valheim.UI.RadialBase.IsOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ActivateGuardianPower()
    {
        Console.WriteLine($"[power] {name} uses the guardian power");
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() => Console.WriteLine($"[spawn] {name} enters the world");

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(HitData hit) => base.OnDamaged(hit);

    protected override void OnDeath()
    {
        base.OnDeath();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        // In this stub, foods never expire and there is no limit on how many count, so each food
        // eaten adds its full value for good. In Valheim at most three foods count at once, and
        // each fades over time.
        hp = 25f + m_foods.Sum(f => f.m_food);
        stamina = 50f + m_foods.Sum(f => f.m_foodStamina);
        eitr = m_foods.Sum(f => f.m_foodEitr);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateHover() => m_hovering = m_lookAt ? m_lookAt : null;

    public GameObject GetHoverObject() => m_hovering;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseHotbarItem(int index)
    {
        var item = m_inventory.GetItemAt(index - 1, 0);
        if (item != null) ConsumeItem(m_inventory, item);
    }

    // Eats a consumable whose effect is not active yet: its food values count from now on and its status effect is added.
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item)
    {
        var shared = item.m_shared;
        if (shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (shared.m_consumeStatusEffect != null && m_seman.HaveStatusEffect(shared.m_consumeStatusEffect.NameHash()))
        {
            Message(MessageHud.MessageType.Center, "You can't consume that yet");
            return false;
        }
        if (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f) m_foods.Add(shared);
        inventory?.RemoveItem(item, 1);
        if (shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(shared.m_consumeStatusEffect.NameHash(), true);
        return true;
    }

    // Crafts a recipe: its station in reach, its requirements taken from the inventory. Returns why not, or null.
    public string Craft(Recipe recipe)
    {
        var station = recipe.m_craftingStation;
        if (station != null && CraftingStation.HaveBuildStationInRange(station.m_name, transform.position) == null)
            return $"requires {station.name} in reach";
        foreach (var req in recipe.m_resources)
            if (m_inventory.CountItems(req.m_resItem.name) < req.m_amount) return $"requires {req.m_amount} {req.m_resItem.name}";
        foreach (var req in recipe.m_resources) m_inventory.RemoveItem(req.m_resItem.name, req.m_amount);
        m_inventory.AddItem(recipe.m_item.gameObject, recipe.m_amount);
        return null;
    }

    /// <summary>
    /// Prints to the console and ignores type, amount and icon. In Valheim the message is shown on
    /// the HUD.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => Console.WriteLine($"[message] {msg}");

    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void UseEitr(float v)
    {
        m_eitr = Math.Max(0f, m_eitr - v);
        m_eitrRegenTimer = 0f;
    }
    public float GetSkillLevel(Skills.SkillType type) => m_skills.GetSkillLevel(type);
    public Skills GetSkills() => m_skills;
    public Inventory GetInventory() => m_inventory;
    public Dictionary<string, string> GetKnownTexts() => m_knownTexts;

    // The profile's data, kept across logouts and deaths.
    internal void UseProfile(Game game)
    {
        m_customData = game.m_customData;
        m_knownTexts = game.m_knownTexts;
        m_inventory = game.m_inventory;
        m_skills = game.m_skills;
    }

    public void Logout()
    {
        if (m_localPlayer == this) m_localPlayer = null;
        Destroy(gameObject);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name) => m_inventory.Where(i => i.m_dropPrefab.name == name).Sum(i => i.m_stack);

    // Stacks on an item of the same prefab, or takes the first free slot of the 8x4 grid (row 0 is the hotbar).
    public bool AddItem(GameObject prefab, int amount)
    {
        // Stacks with no limit, while Valheim caps each stack at the item's maximum stack size.
        var same = m_inventory.FirstOrDefault(i => i.m_dropPrefab == prefab);
        if (same != null)
        {
            same.m_stack += amount;
            return true;
        }
        for (int y = 0; y < 4; y++)
            for (int x = 0; x < 8; x++)
                if (GetItemAt(x, y) == null)
                {
                    var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
                    m_inventory.Add(new ItemDrop.ItemData { m_shared = shared, m_stack = amount, m_dropPrefab = prefab, m_gridPos = new Vector2i(x, y) });
                    return true;
                }
        return false;
    }

    public void RemoveItem(ItemDrop.ItemData item, int amount)
    {
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_dropPrefab.name == name).ToList())
        {
            int take = Math.Min(amount, item.m_stack);
            RemoveItem(item, take);
            amount -= take;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, Trophy = 13 }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;

        /// <summary>
        /// Always gives the first icon, while Valheim picks the icon of the item's variant.
        /// </summary>
        public Sprite GetIcon() => m_shared.m_icons[0];

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public Sprite[] m_icons = new Sprite[0];
        }
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public CraftingStation m_craftingStation;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
    public float m_rangeBuild = 10f;
    private static readonly List<CraftingStation> s_stations = new List<CraftingStation>();

    private void Awake() => s_stations.Add(this);

    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        s_stations.RemoveAll(s => !s);
        return s_stations.FirstOrDefault(s => s.m_name == name && Vector3.Distance(s.transform.position, point) <= s.m_rangeBuild);
    }
}

public class Trader : MonoBehaviour
{
    public string m_name = "";
    public List<TradeItem> m_items = new List<TradeItem>();

    [Serializable]
    public class TradeItem
    {
        public ItemDrop m_prefab;
        public int m_stack = 1;
        public int m_price = 100;
    }

    /// <summary>
    /// Returns every item, while Valheim leaves out items whose required global key is not set.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<TradeItem> GetAvailableItems() => new List<TradeItem>(m_items);
}

public class CharacterAnimEvent : MonoBehaviour { }

// A blank effect or sound: instantiating it prints its name.
public class EffectPlaceholder : MonoBehaviour
{
    private void Awake() => Console.WriteLine($"[fx] {name.Replace("(Clone)", "")}");
}

// One process: a ZDO holds values and an owner; every view sharing it gets the RPCs sent to it.
public class ZDO
{
    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, float value) => m_values[hash] = value;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out var v) && v is string s ? s : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out var v) && v is bool b ? b : defaultValue;
    public float GetFloat(int hash, float defaultValue = 0f) => m_values.TryGetValue(hash, out var v) && v is float f ? f : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public const long LocalSession = 1L;
    // Set before instantiating a view of an existing ZDO (another client's copy of an object).
    public static ZDO m_initZDO;
    private static readonly List<ZNetView> s_views = new List<ZNetView>();

    public long m_session = LocalSession;
    private ZDO m_zdo;
    private Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        m_zdo = m_initZDO ?? new ZDO();
        if (m_initZDO == null) m_zdo.SetOwner(m_session);
        s_views.Add(this);
    }

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.GetOwner() == m_session;
    public ZDO GetZDO() => m_zdo;
    public void Register<T1, T2>(string name, Action<long, T1, T2> f) => m_functions[name] = f;

    // Calls the handler on every view that shares this ZDO, with this view's session as the sender.
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        s_views.RemoveAll(v => !v);
        foreach (var view in s_views.ToList())
            if (view.m_zdo == m_zdo && (target == Everybody || target == view.m_session) && view.m_functions.TryGetValue(method, out var f))
                f.DynamicInvoke(new object[] { m_session }.Concat(parameters).ToArray());
    }
}

// Sets the animator of the object's model; the owner writes the values to the ZDO, other views read them.
public class ZSyncAnimation : MonoBehaviour
{
    private ZNetView m_nview;
    private Animator m_animator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponentInChildren<Animator>();
    }

    private void Update()
    {
        if (m_nview.IsOwner()) return;
        foreach (var p in m_animator.parameters)
            if (p.type != AnimatorControllerParameterType.Trigger)
                m_animator.SetFloat(p.name, m_nview.GetZDO().GetFloat(("anim " + p.name).GetStableHashCode()));
    }

    public void SetBool(string name, bool value) => SetFloat(name, value ? 1f : 0f);
    public void SetFloat(string name, float value)
    {
        m_animator.SetFloat(name, value);
        if (m_nview.IsOwner()) m_nview.GetZDO().Set(("anim " + name).GetStableHashCode(), value);
    }

    // "gpower" stands for the animation whose event activates the guardian power.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTrigger(string name)
    {
        m_animator.SetTrigger(name);
        if (name == "gpower") GetComponent<Player>()?.ActivateGuardianPower();
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private void Awake() => instance = this;
    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<Recipe> m_recipes = new List<Recipe>();
    private void Awake() => instance = this;
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p && p.name == name);
    public StatusEffect GetStatusEffect(int nameHash) => m_StatusEffects.FirstOrDefault(se => se.NameHash() == nameHash);
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    // The time of day set by the host: 0 and 1 are midnight, 0.5 noon.
    public float m_dayFraction = 0.5f;
    private void Awake() => instance = this;
    public static bool IsNight() => instance != null && (instance.m_dayFraction < 0.25f || instance.m_dayFraction > 0.75f);
}

public class Hud : MonoBehaviour
{
    /// <summary>
    /// Always false in this stub. In Valheim it tells whether the build menu's piece selection is
    /// open.
    /// </summary>
    public static bool IsPieceSelectionVisible() => false;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() => instance = this;
    /// <summary>
    /// Prints only the topic and text, ignoring talker, offset, cull distance, ttl and size.
    /// Valheim shows the text floating above the talker for a time.
    /// </summary>
    public void SetNpcText(GameObject talker, Vector3 offset, float cullDistance, float ttl, string topic, string text, bool large)
        => Console.WriteLine($"[{topic}] {text}");
}

// The gamepad: its buttons are never pressed here; "Use" reads the E key.
public static class ZInput
{
    public static bool GetButtonDown(string name) => name == "Use" && Input.GetKeyDown(KeyCode.E);
    public static bool GetButton(string name) => false;
}

// Loads the placeholder content and keeps the player profile; spawns, logs out and respawns the local player.
public class Game : MonoBehaviour
{
    public static Game instance;
    public readonly Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public readonly Dictionary<string, string> m_knownTexts = new Dictionary<string, string>();
    public readonly Inventory m_inventory = new Inventory();
    public readonly Skills m_skills = new Skills();

    private void Awake() => instance = this;

    public static void Load()
    {
        var main = new GameObject("_GameMain");
        main.AddComponent<Game>();
        var scene = main.AddComponent<ZNetScene>();
        var db = main.AddComponent<ObjectDB>();
        main.AddComponent<EnvMan>();
        main.AddComponent<Chat>();

        var player = Prefab(scene, "Player", "character", new Vector3(0.6f, 1.8f, 0.6f));
        player.AddComponent<ZNetView>();
        player.AddComponent<Rigidbody>();
        player.AddComponent<Player>().m_health = 25f;
        player.AddComponent<ZSyncAnimation>();
        var anim = Child(player, "Visual", "Body").AddComponent<Animator>();
        anim.Declare(AnimatorControllerParameterType.Bool, "onGround", "inWater", "crouching");
        anim.Declare(AnimatorControllerParameterType.Float, "forward_speed", "sideway_speed");
        anim.Declare(AnimatorControllerParameterType.Trigger, "swing", "gpower");

        Creature(scene, "Wolf", "attack1", "attack2", "attack3");
        Creature(scene, "Ulv", "attack_bite", "attack_slash");
        Creature(scene, "Fenring", "attack_taunt", "attack_claw0", "attack_claw1", "attack_jump");
        Creature(scene, "Fenring_Cultist", "attack_taunt", "attack_flames", "attack_claw", "attack_claw_double");
        Creature(scene, "Fenring_Cultist_Hildir", "attack_taunt", "attack_flames", "attack_claw", "attack_claw_double");

        Prefab(scene, "Kvastur", "character", new Vector3(0.6f, 1.8f, 0.6f));
        Prefab(scene, "BogWitch", "character", new Vector3(0.6f, 1.8f, 0.6f)).AddComponent<Trader>().m_name = "$npc_bogwitch";
        Prefab(scene, "piece_cauldron", "piece", new Vector3(1f, 1f, 1f)).AddComponent<CraftingStation>().m_name = "$piece_cauldron";
        Prefab(scene, "woodwall", "piece", new Vector3(2f, 2f, 0.2f));

        Item(scene, db, "Raspberry", ItemDrop.ItemData.ItemType.Consumable, 7f, 20f);
        Item(scene, db, "Onion", ItemDrop.ItemData.ItemType.Consumable, 13f, 40f);
        Item(scene, db, "MeadFrostResist", ItemDrop.ItemData.ItemType.Consumable);
        Item(scene, db, "MeadBaseFrostResist", ItemDrop.ItemData.ItemType.Material);
        Item(scene, db, "Silver", ItemDrop.ItemData.ItemType.Material);
        foreach (var trophy in new[] { "TrophyWolf", "TrophyUlv", "TrophyFenring", "TrophyCultist" })
            Item(scene, db, trophy, ItemDrop.ItemData.ItemType.Trophy);

        foreach (var fx in new[] { "vfx_corpse_destruction", "vfx_HitSparks", "vfx_FireballHit", "sfx_wolf_howl", "sfx_wolf_alert",
            "sfx_fenring_idle", "sfx_fenring_attack", "sfx_fenring_attack_claw", "sfx_wolf_attack", "sfx_cultist_attack_fire_start",
            "sfx_cultist_attack", "sfx_cultist_attack_double", "sfx_ulv_attack", "sfx_wood_hit", "fx_fenring_flames" })
            Prefab(scene, fx, "Default", null).AddComponent<EffectPlaceholder>();
        scene.GetPrefab("fx_fenring_flames").AddComponent<ParticleSystem>();
    }

    static GameObject Prefab(ZNetScene scene, string name, string layer, Vector3? colliderSize)
    {
        var go = new GameObject(name) { m_isPrefab = true, layer = LayerMask.NameToLayer(layer) };
        if (colliderSize.HasValue) AddCollider(go, colliderSize.Value);
        scene.m_prefabs.Add(go);
        return go;
    }

    static void AddCollider(GameObject go, Vector3 size)
    {
        var col = go.AddComponent<Collider>();
        col.m_size = size;
        col.m_center = new Vector3(0f, size.y / 2f, 0f);
    }

    static GameObject Child(GameObject parent, string name, string model)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        new GameObject(model).transform.SetParent(child.transform, false);
        return child;
    }

    // A creature: Character on the "character" layer, and a "Visual" child with an Animator, a
    // CharacterAnimEvent, a hitbox collider and a blank model named after the creature.
    static void Creature(ZNetScene scene, string name, params string[] triggers)
    {
        var go = Prefab(scene, name, "character", new Vector3(1f, 1.2f, 1.6f));
        go.AddComponent<Character>().m_name = name;
        var visual = Child(go, "Visual", name);
        visual.layer = LayerMask.NameToLayer("hitbox");
        var anim = visual.AddComponent<Animator>();
        anim.Declare(AnimatorControllerParameterType.Bool, "onGround", "inWater");
        anim.Declare(AnimatorControllerParameterType.Float, "forward_speed", "sideway_speed");
        anim.Declare(AnimatorControllerParameterType.Trigger, triggers);
        if (triggers.Contains("attack_flames")) anim.Declare(AnimatorControllerParameterType.Bool, "attack_fire");
        visual.AddComponent<CharacterAnimEvent>();
        AddCollider(visual, new Vector3(1f, 1.2f, 1.6f));
    }

    static void Item(ZNetScene scene, ObjectDB db, string name, ItemDrop.ItemData.ItemType type, float food = 0f, float stamina = 0f)
    {
        var go = Prefab(scene, name, "Default", null);
        var shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
        shared.m_name = name;
        shared.m_itemType = type;
        shared.m_food = food;
        shared.m_foodStamina = stamina;
        shared.m_icons = new[] { new Sprite { name = name } };
        db.m_items.Add(go);
    }

    // Spawns the local player at the origin with the profile's data and calls OnSpawned.
    public Player SpawnPlayer()
    {
        var player = Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
        player.UseProfile(this);
        Player.m_localPlayer = player;
        player.OnSpawned();
        return player;
    }
}

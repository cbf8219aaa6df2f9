/*
 * Turns hits from wolf-type attackers into a curse status effect on the local player, and provides
 * the shared input and networking that the form behaviours use. Mouse, gamepad and key polling go
 * through FenrirInput. FenrirInput also holds a one-shot key latch, which the curse group appended
 * to the game's radial menu arms, and a timestamp that a prefix uses to swallow one guardian power
 * activation. FenrirNet writes form and fire state into the local player's ZDO and broadcasts
 * animation triggers and effect names over one RPC. Every player object gets a FenrirRemoteForm
 * component when it wakes.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;
using BepInEx;
using BepInEx.Configuration;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;

namespace FenrirCurseMod
{
    // -------------------------------------------------------------------------
    // COMMON INFECTION PATCH
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Player), "OnDamaged")]
    public class FenrirInfectionPatch
    {
        /// <summary>
        /// Runs after the game has applied the damage. Only the local player can be infected, so
        /// each client rolls only for its own character.
        /// </summary>
        static void Postfix(Player __instance, HitData hit)
        {
            if (__instance.IsDead() || hit == null) return;
            if (__instance != Player.m_localPlayer) return;

            Character attacker = hit.GetAttacker();
            if (attacker != null)
            {
                // Names are tested in order, and the first match sets the chance. An attacker
                // named like Fenring_Cultist(Clone) contains both Cultist and Fenring, so it is
                // rolled at 50% as a Cultist. An attacker matching none keeps a chance of 0 and
                // never infects.
                string attackerName = attacker.gameObject.name;
                float infectionChance = 0f;
                string animalType = "";

                // Cultists: 50% chance
                if (attackerName.Contains("Cultist"))
                {
                    infectionChance = 0.50f;
                    animalType = "Cultist";
                }
                // Mid-tier: 25% chance
                else if (attackerName.Contains("Fenring"))
                {
                    infectionChance = 0.25f;
                    animalType = "Fenring";
                }
                else if (attackerName.Contains("Ulv"))
                {
                    infectionChance = 0.25f;
                    animalType = "Ulv";
                }
                // Base-tier: 10% chance
                else if (attackerName.Contains("Wolf"))
                {
                    infectionChance = 0.10f;
                    animalType = "Wolf";
                }

                // UnityEngine.Random.value lies in 0..1 inclusive. With the Wolf chance of 0.10, a
                // roll of 0.07 infects and a roll of 0.35 does not.
                if (infectionChance > 0f && UnityEngine.Random.value <= infectionChance)
                {
                    // A player who already carries either the base or the enhanced curse is not
                    // given the base curse again.
                    if (!__instance.GetSEMan().HaveStatusEffect("SE_FenrirCurse".GetStableHashCode()) &&
                        !__instance.GetSEMan().HaveStatusEffect("SE_EnhancedCurse".GetStableHashCode()))
                    {
                        Jotunn.Logger.LogInfo($"The player has been infected by a {animalType}!");
                        __instance.Message(MessageHud.MessageType.Center, "The beast's blood enters your veins...");
                        __instance.GetSEMan().AddStatusEffect("SE_FenrirCurse".GetStableHashCode(), true, 0, 0f);
                    }
                }
            }
        }
    }

    // -------------------------------------------------------------------------
    // INPUT, RADIAL MENU, ANIMATION/FX AND FORM-STATE NETWORKING
    // -------------------------------------------------------------------------
    public static class FenrirInput
    {
        /// <summary>
        /// Looked up by reflection. If the lookup finds nothing, Allowed treats input as permitted
        /// instead of blocking it.
        /// </summary>
        private static readonly System.Reflection.MethodInfo TakeInputMethod = AccessTools.Method(typeof(Player), "TakeInput");
        /// <summary>
        /// Indexed by mouse button number, so the mouseButton argument of AttackDown and AttackHeld
        /// must be 0, 1 or 2.
        /// </summary>
        private static readonly string[] PadAttackButtons = { "JoyAttack", "JoyBlock", "JoySecondaryAttack" };
        private const float PressWindow = 0.5f;

        /// <summary>
        /// One-shot latch written by Press and consumed by KeyDown. Only the most recently pressed
        /// key is remembered.
        /// </summary>
        private static KeyCode pressed = 0;
        private static float pressedUntil = -1f;

        // While the current time is before this, the next guardian power
        // activation of the local player is skipped once.
        public static float SuppressGuardianPowerUntil = -1f;

        /// <summary>
        /// Gate for every input query in this class. It is false with no local player or while the
        /// build menu is open, and otherwise returns whatever the player's own TakeInput reports.
        /// </summary>
        public static bool Allowed
        {
            get
            {
                var player = Player.m_localPlayer;
                if (player == null) return false;
                // Avoid stealing clicks while the build menu is up.
                if (Hud.IsPieceSelectionVisible()) return false;
                return TakeInputMethod == null || (bool)TakeInputMethod.Invoke(player, null);
            }
        }

        public static bool AttackDown(int mouseButton)
            => Allowed && (Input.GetMouseButtonDown(mouseButton) || ZInput.GetButtonDown(PadAttackButtons[mouseButton]));

        public static bool AttackHeld(int mouseButton)
            => Allowed && (Input.GetMouseButton(mouseButton) || ZInput.GetButton(PadAttackButtons[mouseButton]));

        // Radial-menu clicks synthesise the key the form ability listens for.
        public static void Press(KeyCode key)
        {
            pressed = key;
            pressedUntil = Time.time + PressWindow;
        }

        /// <summary>
        /// Example: Press(KeyCode.G) at time 10 sets the latch until 10.5. KeyDown(G) at 10.2
        /// returns true and clears the latch, so a second call in the same window falls back to the
        /// real keyboard state. Both paths return false while Allowed is false, and a latched press
        /// that nobody reads expires silently.
        /// </summary>
        public static bool KeyDown(KeyCode key)
        {
            if (!Allowed) return false;
            if (pressed == key && Time.time <= pressedUntil)
            {
                pressedUntil = -1f;
                return true;
            }
            return Input.GetKeyDown(key);
        }

        // Skips the next guardian power activation within the given number of seconds.
        public static void SuppressGuardianPowerBriefly(float seconds = 2f)
        {
            SuppressGuardianPowerUntil = Time.time + seconds;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
    public static class SuppressBorrowedGuardianPowerPatch
    {
        /// <summary>
        /// Returning false makes Harmony skip the original ActivateGuardianPower. The deadline is
        /// cleared on the first skipped call, so only one activation is swallowed. For example,
        /// after SuppressGuardianPowerBriefly() at time 30, a call at 31 is skipped and a second
        /// call at 31.5 goes through. Remote players are never affected.
        /// </summary>
        public static bool Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return true;
            if (Time.time > FenrirInput.SuppressGuardianPowerUntil) return true;
            FenrirInput.SuppressGuardianPowerUntil = -1f;
            return false;
        }
    }

    public static class FenrirRadial
    {
        // Adds a curse group to Valheim's own radial menu, next to the emote group.
        // Each entry arms the same latch FenrirInput.KeyDown() reads, so picking an
        // entry acts like pressing its key.
        private class Entry { public string Label; public KeyCode Key; public string Icon; }

        /// <summary>
        /// Setter of RadialMenuElement.Name fetched by reflection. The null-conditional invoke
        /// below leaves the label unset if the setter was not found.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SetName =
            HarmonyLib.AccessTools.PropertySetter(typeof(Valheim.UI.RadialMenuElement), "Name");

        private static bool Has(Player player, string seName)
        {
            return player.GetSEMan() != null
                && player.GetSEMan().HaveStatusEffect(seName.GetStableHashCode());
        }

        //   G : Fenring form, or Cultist form with the enhanced curse.
        //   H : Wolf form, or Ulv form with the enhanced curse.
        //   O : Howl, whenever Fenrir Form or Enhanced Fenrir Form is active.
        private static List<Entry> EntriesFor(Player player)
        {
            // With neither curse, the empty list makes AddGroup add no group. When both curses are
            // present, the enhanced labels win.
            var entries = new List<Entry>();
            bool curse = Has(player, "SE_FenrirCurse");
            bool enhanced = Has(player, "SE_EnhancedCurse");

            if (!curse && !enhanced) return entries;

            // The icon shows the form an entry activates.
            entries.Add(enhanced
                ? new Entry { Label = "Cultist Form", Key = KeyCode.G, Icon = "TrophyCultist" }
                : new Entry { Label = "Fenring Form", Key = KeyCode.G, Icon = "TrophyFenring" });
            entries.Add(enhanced
                ? new Entry { Label = "Ulv Form", Key = KeyCode.H, Icon = "TrophyUlv" }
                : new Entry { Label = "Wolf Form", Key = KeyCode.H, Icon = "TrophyWolf" });

            if (Has(player, "SE_FenrirForm") || Has(player, "SE_EnhancedForm"))
                entries.Add(new Entry { Label = "Howl", Key = KeyCode.O, Icon = "TrophyWolf" });

            return entries;
        }

        /// <summary>
        /// Called from the postfix with the finished element list. It returns quietly when the
        /// player, the radial, the list, the game's radial data or its group template is
        /// unavailable.
        /// </summary>
        public static void AddGroup(
            Valheim.UI.IRadialConfig back,
            Valheim.UI.RadialBase radial,
            System.Collections.Generic.List<Valheim.UI.RadialMenuElement> elements)
        {
            var player = Player.m_localPlayer;
            if (player == null || radial == null || elements == null) return;
            if (Valheim.UI.RadialData.SO == null || Valheim.UI.RadialData.SO.GroupElement == null) return;

            var entries = EntriesFor(player);
            if (entries.Count == 0) return;

            // A fresh copy of the game's group template. Its entries come from the player's status
            // effects at the moment AddGroup runs, so the listed forms change only when the menu
            // is rebuilt.
            var group = UnityEngine.Object.Instantiate(Valheim.UI.RadialData.SO.GroupElement);
            group.Init(new CurseRadialConfig(entries), back, radial);
            elements.Add(group);
        }

        /// <summary>
        /// Returns null, which hides the icon, when ObjectDB is not ready, the name is empty, no
        /// item prefab with an ItemDrop exists, or the item has no icons.
        /// </summary>
        private static UnityEngine.Sprite IconOf(string prefabName)
        {
            if (ObjectDB.instance == null || string.IsNullOrEmpty(prefabName)) return null;
            var go = ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = go != null ? go.GetComponent<ItemDrop>() : null;
            if (drop == null
                || drop.m_itemData?.m_shared?.m_icons == null
                || drop.m_itemData.m_shared.m_icons.Length == 0) return null;

            return drop.m_itemData.GetIcon();
        }

        /// <summary>
        /// Holds the entry list computed in AddGroup. InitRadialConfig turns it into clickable
        /// elements.
        /// </summary>
        private class CurseRadialConfig : Valheim.UI.IRadialConfig
        {
            private readonly System.Collections.Generic.List<Entry> m_entries;

            public CurseRadialConfig(System.Collections.Generic.List<Entry> entries)
            {
                m_entries = entries;
            }

            public string LocalizedName { get { return "Fenrir Curse"; } }

            public UnityEngine.Sprite Sprite
            {
                get
                {
                    // The group's icon is the first entry's icon.
                    return m_entries.Count > 0 ? IconOf(m_entries[0].Icon) : null;
                }
            }

            /// <summary>
            /// Each entry becomes a copy of the game's emote element. Picking it calls
            /// FenrirInput.Press with the entry's key, which FenrirInput.KeyDown reports within the
            /// next half second, and then the menu closes.
            /// </summary>
            public void InitRadialConfig(Valheim.UI.RadialBase radial)
            {
                var elements = new System.Collections.Generic.List<Valheim.UI.RadialMenuElement>();

                foreach (var entry in m_entries)
                {
                    var element = UnityEngine.Object.Instantiate(Valheim.UI.RadialData.SO.EmoteElement);
                    var captured = entry;

                    // Shown as "Label (Key)".
                    FenrirRadial.SetName?.Invoke(element, new object[]
                    {
                        string.Format("{0} ({1})", entry.Label, entry.Key)
                    });
                    element.Interact = () => { FenrirInput.Press(captured.Key); return true; };
                    element.CloseOnInteract = () => true;

                    // The emote entry ships with its own sprite; without replacing it the
                    // ring shows emote icons. Hidden when an id has no published icon.
                    var icon = FenrirRadial.IconOf(entry.Icon);
                    if (element.Icon != null)
                    {
                        element.Icon.gameObject.SetActive(icon != null);
                        element.Icon.sprite = icon;
                    }

                    elements.Add(element);
                }

                radial.ConstructRadial(elements);
            }
        }
    }

    // Postfix, not a Prefix: it gets the finished menu and appends to it, so emotes
    // and every other entry stay and the curse forms count as one more group.
    [HarmonyPatch(typeof(Valheim.UI.ValheimRadialConfig), "AddEmoteGroup")]
    public static class FenrirRadialAddGroupPatch
    {
        public static void Postfix(
            Valheim.UI.ValheimRadialConfig __instance,
            Valheim.UI.RadialBase radial,
            System.Collections.Generic.List<Valheim.UI.RadialMenuElement> elements)
        {
            // Isolate: a throw here would leave the native wheel half-opened.
            try { FenrirRadial.AddGroup(__instance, radial, elements); }
            catch (Exception ex) { Jotunn.Logger.LogWarning($"[FenrirRadial] Could not add the curse group to the radial menu: {ex}"); }
        }
    }

    /// <summary>
    /// Form and fire state live on the local player's ZDO and are written only when this client
    /// owns the view. One-off animation triggers and sound prefabs travel as a single RPC with two
    /// string arguments.
    /// </summary>
    public static class FenrirNet
    {
        public const string RPC_Anim = "FenrirCurse_Anim";

        // Authoritative form-state keys (set on owner, read by everyone).
        // "" means human form; otherwise a prefab name.
        public static readonly int FormKey = "FenrirCurse_Form".GetStableHashCode();
        /// <summary>
        /// Boolean fire flag, stored alongside the form key in the same ZDO.
        /// </summary>
        public static readonly int FireKey = "FenrirCurse_Fire".GetStableHashCode();

        /// <summary>
        /// Form prefab names, matched case-sensitively by the default string comparer.
        /// </summary>
        public static readonly HashSet<string> AllowedForms = new HashSet<string>
        {
            "Fenring", "Fenring_Cultist", "Fenring_Cultist_Hildir", "Wolf", "Ulv"
        };

        /// <summary>
        /// Effect prefab names that IsAllowedFx accepts. PlayFx itself does not consult this list.
        /// </summary>
        private static readonly HashSet<string> AllowedFx = new HashSet<string>
        {
            "sfx_wolf_howl", "sfx_wolf_alert",
            "sfx_fenring_idle", "sfx_fenring_attack", "sfx_fenring_attack_claw",
            "sfx_wolf_attack", "sfx_cultist_attack_fire_start",
            "sfx_cultist_attack", "sfx_cultist_attack_double", "sfx_ulv_attack",
            "sfx_wood_hit",
        };
        public static bool IsAllowedFx(string name) => AllowedFx.Contains(name);

        /// <summary>
        /// Returns the view only when it is valid and owned here, so ZDO writes and broadcasts
        /// become no-ops on any other client state.
        /// </summary>
        static ZNetView LocalOwnedView()
        {
            var player = Player.m_localPlayer;
            if (player == null) return null;
            var nv = player.GetComponent<ZNetView>();
            return (nv != null && nv.IsValid() && nv.IsOwner()) ? nv : null;
        }

        /// <summary>Writes the form state. Owner only.</summary>
        public static void SetForm(string prefabName)
        {
            var nv = LocalOwnedView();
            // A null name is stored as an empty string, which means human form.
            if (nv != null) nv.GetZDO().Set(FormKey, prefabName ?? "");
        }

        /// <summary>Writes the fire state. Owner only.</summary>
        public static void SetFire(bool on)
        {
            var nv = LocalOwnedView();
            if (nv != null) nv.GetZDO().Set(FireKey, on);
        }

        /// <summary>
        /// Sets the trigger on the local animator when there is one, and broadcasts it with an
        /// empty fx name even when anim is null.
        /// </summary>
        public static void Trigger(Animator anim, string trigger)
        {
            if (anim != null) anim.SetTrigger(trigger);
            Broadcast(trigger, "");
        }

        /// <summary>Instantiates the first prefab found locally and broadcasts it.</summary>
        public static bool PlayFx(params string[] prefabNames)
        {
            var player = Player.m_localPlayer;
            if (player == null) return false;

            // Tries names in order and stops at the first cached prefab. For example,
            // PlayFx("sfx_ulv_attack", "sfx_wolf_attack") plays and broadcasts only the wolf sound
            // if the ulv prefab is not in the cache. Returns false with no local player or when no
            // name is found.
            foreach (string name in prefabNames)
            {
                var prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
                if (prefab != null)
                {
                    GameObject.Instantiate(prefab, player.transform.position, Quaternion.identity);
                    Broadcast("", name);
                    return true;
                }
            }
            return false;
        }

        static void Broadcast(string trigger, string fx)
        {
            var nv = LocalOwnedView();
            // Trigger sends an empty fx and PlayFx sends an empty trigger, so each message carries
            // only one kind of payload.
            if (nv != null) nv.InvokeRPC(ZNetView.Everybody, RPC_Anim, trigger, fx);
        }
    }

    /// <summary>
    /// Attaches a FenrirRemoteForm watcher to every player as it is instantiated.
    /// </summary>
    [HarmonyPatch(typeof(Player), "Awake")]
    public static class FenrirRemoteFormAttachPatch
    {
        public static void Postfix(Player __instance)
        {
            // The check keeps a repeated Awake on the same object from adding a duplicate
            // component.
            if (__instance.GetComponent<FenrirRemoteForm>() == null)
                __instance.gameObject.AddComponent<FenrirRemoteForm>();
        }
    }
}

/*
 * Runs a curse mechanic for the local player. Once vanilla prefabs are available, it registers the
 * curse, cure and form status effects, a berry, a potion and the potion's recipe. Curse state
 * lives in two m_customData flags: the curse effects' Setup methods write them, the cure deletes
 * them, and the spawn patch re-applies the effects from them. Each frame G or H runs a coroutine
 * that hides the player's own Visual child and parents a clone of a creature's Visual in its
 * place, or undoes that. Two Harmony prefixes stop attacks while a Fenring or Cultist form buff is
 * active. The isTransformingSequence flag keeps these coroutines from overlapping.
 */
using System.Collections;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FenrirCurseMod
{
    /// <summary>
    /// The BepInDependency on Jotunn makes BepInEx load Jotunn first, which this class needs for
    /// PrefabManager and ItemManager.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class FenrirCurseMod : BaseUnityPlugin
    {
        public const string PluginGUID = "com.quatetra.fenrircurse";
        public const string PluginName = "Fenrir Curse";
        public const string PluginVersion = "1.2.0";

        /// <summary>
        /// These status-effect references stay null until CreateAllModAssets runs. The rest of the
        /// code looks effects up by the stable hash of their name strings, so those names must
        /// match the .name values set below.
        /// </summary>
        public static SE_FenrirCurse curseSE;
        public static SE_Stats formBuffSE;
        public static SE_FenrirCure cureSE;
        
        public static SE_EnhancedCurse enhancedCurseSE;
        public static SE_Stats enhancedFormBuffSE;
        public static SE_CurseBerry curseBerrySE;
        public static SE_Stats wolfFormBuffSE;

        /// <summary>
        /// The cloned creature Visual parented under the player; it is null while the player is in
        /// human form.
        /// </summary>
        private GameObject currentTransformation;
        /// <summary>
        /// Update clears this flag if the clone vanishes while no sequence runs, so the next key
        /// press transforms instead of reverting.
        /// </summary>
        private bool isTransformed = false;
        /// <summary>
        /// True from the start of a transform or revert coroutine until its last step. While it is
        /// set, Update ignores keys and ForceRevert does nothing.
        /// </summary>
        private bool isTransformingSequence = false;

        public static FenrirCurseMod Instance;

        private readonly Harmony harmony = new Harmony(PluginGUID);

        /// <summary>
        /// PatchAll applies every [HarmonyPatch] class in this assembly, including the three
        /// patches below. Instance is set first so status effects can reach the plugin.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            harmony.PatchAll();

            PrefabManager.OnVanillaPrefabsAvailable += CreateAllModAssets;
        }

        private void CreateAllModAssets()
        {
            // Unsubscribing first means the assets are registered only the first time the event
            // fires.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateAllModAssets;

            // The curse adds a Weak modifier for Spirit damage, which is the weakness the
            // compendium text describes.
            curseSE = ScriptableObject.CreateInstance<SE_FenrirCurse>();
            curseSE.name = "SE_FenrirCurse";
            curseSE.m_name = "Fenrir's Curse";
            curseSE.m_tooltip = "You feel the beast's blood. You can transform at night.";
            curseSE.m_mods = new System.Collections.Generic.List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Spirit, m_modifier = HitData.DamageModifier.Weak }
            };

            // The icon is the trophy's first icon. If the prefab is missing or has no icons, the
            // effect simply has no icon.
            GameObject fenringPrefab = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyFenring")?.gameObject;
            if (fenringPrefab != null)
            {
                ItemDrop id = fenringPrefab.GetComponent<ItemDrop>();
                if (id != null && id.m_itemData.m_shared.m_icons.Length > 0)
                {
                    curseSE.m_icon = id.m_itemData.m_shared.m_icons[0];
                }
            }
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(curseSE, false));

            // Fenring buff: speed modifier 1, a jump vector of +1 on Y, fall damage modifier -1,
            // stamina regen ×1.3 and run stamina drain -0.2. The -1 fall value matches the
            // compendium's fall-damage immunity.
            formBuffSE = ScriptableObject.CreateInstance<SE_Stats>();
            formBuffSE.name = "SE_FenrirForm";
            formBuffSE.m_name = "Bestial Fury";
            formBuffSE.m_speedModifier = 1f;
            formBuffSE.m_jumpModifier = new Vector3(0, 1f, 0);
            formBuffSE.m_fallDamageModifier = -1f;
            formBuffSE.m_staminaRegenMultiplier = 1.3f;
            formBuffSE.m_runStaminaDrainModifier = -0.2f;
            formBuffSE.m_icon = null;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(formBuffSE, false));

            // The cure lives for 1 second; its work is all done in SE_FenrirCure.Setup when it is
            // applied.
            cureSE = ScriptableObject.CreateInstance<SE_FenrirCure>();
            cureSE.name = "SE_FenrirCure";
            cureSE.m_name = "Purification";
            cureSE.m_ttl = 1f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(cureSE, false));

            // The enhanced curse carries the same Spirit weakness, so upgrading from the basic
            // curse keeps that penalty.
            enhancedCurseSE = ScriptableObject.CreateInstance<SE_EnhancedCurse>();
            enhancedCurseSE.name = "SE_EnhancedCurse";
            enhancedCurseSE.m_name = "Enhanced Curse";
            enhancedCurseSE.m_tooltip = "The beast's blood boils. You can transform into a Cultist at night.";
            enhancedCurseSE.m_mods = new System.Collections.Generic.List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Spirit, m_modifier = HitData.DamageModifier.Weak }
            };

            GameObject cultistPrefab = PrefabManager.Cache.GetPrefab<ItemDrop>("TrophyCultist")?.gameObject;
            if (cultistPrefab != null)
            {
                ItemDrop id = cultistPrefab.GetComponent<ItemDrop>();
                if (id != null && id.m_itemData.m_shared.m_icons.Length > 0)
                {
                    enhancedCurseSE.m_icon = id.m_itemData.m_shared.m_icons[0];
                }
            }
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(enhancedCurseSE, false));

            // These numbers match formBuffSE exactly. A separately named effect lets the attack
            // patches and ExecuteReversion tell a Cultist form from a Fenring form by name.
            enhancedFormBuffSE = ScriptableObject.CreateInstance<SE_Stats>();
            enhancedFormBuffSE.name = "SE_EnhancedForm";
            enhancedFormBuffSE.m_name = "Cultist Fury";
            enhancedFormBuffSE.m_speedModifier = 1f;
            enhancedFormBuffSE.m_jumpModifier = new Vector3(0, 1f, 0);
            enhancedFormBuffSE.m_fallDamageModifier = -1f;
            enhancedFormBuffSE.m_staminaRegenMultiplier = 1.3f;
            enhancedFormBuffSE.m_runStaminaDrainModifier = -0.2f;
            enhancedFormBuffSE.m_icon = null;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(enhancedFormBuffSE, false));

            // Used for both Wolf and Ulv: speed modifier 0.5, fall damage modifier -0.5 and no
            // jump change, but the same stamina values as the other forms.
            wolfFormBuffSE = ScriptableObject.CreateInstance<SE_Stats>();
            wolfFormBuffSE.name = "SE_WolfForm";
            wolfFormBuffSE.m_name = "Wolf Senses";
            wolfFormBuffSE.m_speedModifier = 0.5f; 
            wolfFormBuffSE.m_fallDamageModifier = -0.5f;
            wolfFormBuffSE.m_staminaRegenMultiplier = 1.3f;
            wolfFormBuffSE.m_runStaminaDrainModifier = -0.2f;
            wolfFormBuffSE.m_icon = null;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(wolfFormBuffSE, false));

            // A 1-second effect whose Setup applies or upgrades the curse when the berry is eaten.
            curseBerrySE = ScriptableObject.CreateInstance<SE_CurseBerry>();
            curseBerrySE.name = "SE_CurseBerry";
            curseBerrySE.m_name = "Curse Infection";
            curseBerrySE.m_ttl = 1f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(curseBerrySE, false));

            // Cloned from Raspberry, with health, stamina and Eitr zeroed so that eating it only
            // applies curseBerrySE.
            CustomItem testBerry = new CustomItem("Curseberry", "Raspberry");
            if (testBerry.ItemPrefab != null)
            {
                ItemDrop id = testBerry.ItemDrop;
                id.m_itemData.m_shared.m_name = "Curseberry (TEST)";
                id.m_itemData.m_shared.m_description = "Infects you with the permanent curse.";
                id.m_itemData.m_shared.m_food = 0f;
                id.m_itemData.m_shared.m_foodStamina = 0f;
                id.m_itemData.m_shared.m_foodEitr = 0f;
                id.m_itemData.m_shared.m_consumeStatusEffect = curseBerrySE;
            }
            ItemManager.Instance.AddItem(testBerry);

            // Cloned from MeadFrostResist; drinking it applies cureSE.
            CustomItem curePotion = new CustomItem("Potion_FenrirCure", "MeadFrostResist");
            if (curePotion.ItemPrefab != null)
            {
                ItemDrop id = curePotion.ItemDrop;
                id.m_itemData.m_shared.m_name = "Purifying Potion";
                id.m_itemData.m_shared.m_description = "Permanently removes Fenrir's curse.";
                id.m_itemData.m_shared.m_consumeStatusEffect = cureSE;
            }
            ItemManager.Instance.AddItem(curePotion);

            // Cauldron recipe: 1 MeadBaseFrostResist, 5 Onion and 1 Silver make 1 potion. Item
            // must match the CustomItem name "Potion_FenrirCure".
            var recipe = new RecipeConfig();
            recipe.Item = "Potion_FenrirCure";
            recipe.CraftingStation = "piece_cauldron";
            recipe.Amount = 1;
            
            recipe.Requirements = new RequirementConfig[]
            {
                new RequirementConfig { Item = "MeadBaseFrostResist", Amount = 1 },
                new RequirementConfig { Item = "Onion", Amount = 5 },
                new RequirementConfig { Item = "Silver", Amount = 1 }
            };
            
            CustomRecipe customRecipe = new CustomRecipe(recipe);
            ItemManager.Instance.AddRecipe(customRecipe);

            FenrirWhiteberry.Register();
        }

        /// <summary>
        /// Polled every frame. If G and H are both pressed in the same frame and the G press starts
        /// a coroutine, that coroutine sets isTransformingSequence before its first yield, so the H
        /// check is skipped that frame.
        /// </summary>
        private void Update()
        {
            if (isTransformed && !isTransformingSequence && currentTransformation == null)
            {
                isTransformed = false;
            }

            if (!isTransformingSequence && FenrirInput.KeyDown(KeyCode.G))
            {
                TryTransform(false);
            }

            if (!isTransformingSequence && FenrirInput.KeyDown(KeyCode.H))
            {
                TryTransform(true);
            }
        }

        /// <summary>
        /// H toggles Wolf or Ulv at any hour. G toggles Fenring or Cultist only at night. Either
        /// key reverts whatever form is active, so pressing H while a Fenring reverts it. Nothing
        /// happens without one of the two curse effects.
        /// </summary>
        private void TryTransform(bool isCanineForm)
        {
            if (EnvMan.instance == null || Player.m_localPlayer == null) return;

            // Effects are found by the stable hash of their names, which must match the names
            // given in CreateAllModAssets.
            bool hasCurse = Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_FenrirCurse".GetStableHashCode());
            bool hasEnhanced = Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_EnhancedCurse".GetStableHashCode());
            
            if (hasCurse || hasEnhanced)
            {
                if (isCanineForm)
                {
                    if (!isTransformed)
                    {
                        StartCoroutine(TransformIntoFormRoutine(true));
                    }
                    else
                    {
                        StartCoroutine(RevertToHumanRoutine());
                    }
                }
                else
                {
                    if (EnvMan.IsNight()) 
                    {
                        if (!isTransformed)
                        {
                            StartCoroutine(TransformIntoFormRoutine(false));
                        }
                        else
                        {
                            StartCoroutine(RevertToHumanRoutine());
                        }
                    }
                    else
                    {
                        // By day, G still reverts any active form, including a Wolf, and then
                        // shows the night-only message.
                        if (isTransformed)
                        {
                            StartCoroutine(RevertToHumanRoutine());
                        }
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The beast rests. You can only transform at night.");
                    }
                }
            }
        }
        /// <summary>
        /// Used by the cure. It does nothing when the player is not transformed or when a sequence
        /// is already running.
        /// </summary>
        public void ForceRevert()
        {
            if (isTransformed && !isTransformingSequence)
            {
                StartCoroutine(RevertToHumanRoutine());
            }
        }

        /// <summary>
        /// Timeline: the "gpower" trigger, a 1.1 s wait, the poof and howl, 0.1 s, the swap, then
        /// for Fenring or Cultist forms a 0.5 s growth to full size. Wolf and Ulv appear at full
        /// size straight away.
        /// </summary>
        private IEnumerator TransformIntoFormRoutine(bool isCanineForm = false)
        {
            isTransformingSequence = true;

            ZSyncAnimation zsyncAnim = Player.m_localPlayer.GetComponent<ZSyncAnimation>();
            if (zsyncAnim != null)
            {
                // The suppression call comes before the trigger is fired.
                FenrirInput.SuppressGuardianPowerBriefly(2f);
                zsyncAnim.SetTrigger("gpower");
            }

            yield return new WaitForSeconds(1.1f);

            SpawnPoofEffect();

            if (ZNetScene.instance != null)
            {
                // If the wolf howl prefab is missing, the Fenring idle sound is used instead; if
                // both are missing, there is no sound.
                GameObject howlPrefab = ZNetScene.instance.GetPrefab("sfx_wolf_howl") ?? ZNetScene.instance.GetPrefab("sfx_fenring_idle");
                if (howlPrefab != null)
                {
                    GameObject.Instantiate(howlPrefab, Player.m_localPlayer.transform.position, Quaternion.identity);
                }
            }

            yield return new WaitForSeconds(0.1f);

            ExecuteTransformation(isCanineForm);

            bool isEnhanced = Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_EnhancedCurse".GetStableHashCode());
            if (currentTransformation != null && currentTransformation.GetComponent<WolfFormBehavior>() == null && currentTransformation.GetComponent<UlvFormBehavior>() == null)
            {
                float elapsed = 0f;
                float duration = 0.5f;
                // The growth starts from the same factor the revert shrinks to. Example: a basic
                // Fenring starts at 0.5, and after 0.25 s Lerp gives 0.5 + 0.5 × 0.5 = 0.75. A
                // Cultist starts at 0.75.
                float humanShrinkScale = isEnhanced ? 0.75f : 0.5f;
                Vector3 startScale = Vector3.one * humanShrinkScale;
                Vector3 endScale = Vector3.one;
                
                currentTransformation.transform.localScale = startScale;
                
                while (elapsed < duration)
                {
                    // If the clone is destroyed mid-growth, the loop stops instead of touching a
                    // destroyed object.
                    if (currentTransformation == null) break;
                    
                    currentTransformation.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                    elapsed += Time.deltaTime;
                    yield return null;
                }

                // Snaps to exactly 1, because the last frame in the loop used elapsed/duration
                // below 1.
                if (currentTransformation != null)
                {
                    currentTransformation.transform.localScale = endScale;
                }
            }

            isTransformingSequence = false;
        }

        private IEnumerator RevertToHumanRoutine()
        {
            // The flag stays set across every yield, so key presses cannot start another sequence
            // during the shrink.
            isTransformingSequence = true;

            if (currentTransformation != null)
            {
                // Each form behaviour is disabled first so it stops acting during the shrink,
                // before the clone is destroyed in ExecuteReversion.
                FenrirFormBehavior fenrirBehavior = currentTransformation.GetComponent<FenrirFormBehavior>();
                if (fenrirBehavior != null)
                {
                    fenrirBehavior.enabled = false;
                }
                
                CultistFormBehavior cultistBehavior = currentTransformation.GetComponent<CultistFormBehavior>();
                if (cultistBehavior != null)
                {
                    cultistBehavior.enabled = false;
                }

                WolfFormBehavior wolfBehavior = currentTransformation.GetComponent<WolfFormBehavior>();
                if (wolfBehavior != null)
                {
                    wolfBehavior.enabled = false;
                }

                UlvFormBehavior ulvBehavior = currentTransformation.GetComponent<UlvFormBehavior>();
                if (ulvBehavior != null)
                {
                    ulvBehavior.enabled = false;
                }

                // Only Fenring or Cultist clones shrink. Example: a Cultist at scale 1 goes to
                // 0.75, and a Fenring goes to 0.5, matching where each one started growing from.
                if (wolfBehavior == null && ulvBehavior == null)
                {
                    float elapsed = 0f;
                    float duration = 0.5f;
                    Vector3 startScale = currentTransformation.transform.localScale;
                    float humanShrinkScale = cultistBehavior != null ? 0.75f : 0.5f;
                    Vector3 endScale = startScale * humanShrinkScale;
                    
                    while (elapsed < duration)
                    {
                        if (currentTransformation == null) break;
                        
                        currentTransformation.transform.localScale = Vector3.Lerp(startScale, endScale, elapsed / duration);
                        elapsed += Time.deltaTime;
                        yield return null;
                    }
                }
            }

            SpawnPoofEffect();

            yield return new WaitForSeconds(0.1f);

            ExecuteReversion();

            isTransformingSequence = false;
        }

        /// <summary>
        /// Both effects spawn one unit above the player's position. Each is skipped on its own if
        /// its prefab is not in the cache.
        /// </summary>
        private void SpawnPoofEffect()
        {
            if (Player.m_localPlayer == null) return;

            Vector3 poofPosition = Player.m_localPlayer.transform.position + Vector3.up;
            GameObject corpsePoofPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_corpse_destruction");
            if (corpsePoofPrefab != null)
            {
                GameObject.Instantiate(corpsePoofPrefab, poofPosition, Quaternion.identity);
            }

            GameObject sparkPrefab = PrefabManager.Cache.GetPrefab<GameObject>("vfx_HitSparks");
            if (sparkPrefab != null)
            {
                GameObject.Instantiate(sparkPrefab, poofPosition, Quaternion.identity);
            }
        }

        /// <summary>
        /// Picks the prefab. H gives Ulv if enhanced, otherwise Wolf. G gives FenrirWhiteberry's
        /// white or cultist prefab if enhanced, otherwise Fenring at night and Wolf if night ended
        /// during the 1.2 s of waits before this call.
        /// </summary>
        private void ExecuteTransformation(bool isCanineForm = false)
        {
            Transform humanVisual = Player.m_localPlayer.transform.Find("Visual");
            bool isEnhanced = Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_EnhancedCurse".GetStableHashCode());

            string targetPrefab = "";

            if (isCanineForm)
            {
                if (isEnhanced)
                {
                    targetPrefab = "Ulv";
                }
                else
                {
                    targetPrefab = "Wolf";
                }
            }
            else
            {
                if (isEnhanced)
                {
                    targetPrefab = FenrirWhiteberry.IsActive(Player.m_localPlayer) ? FenrirWhiteberry.WhitePrefab : FenrirWhiteberry.CultistPrefab;
                }
                else
                {
                    if (EnvMan.IsNight())
                    {
                        targetPrefab = "Fenring";
                    }
                    else
                    {
                        targetPrefab = "Wolf";
                    }
                }
            }

            GameObject formPrefab = PrefabManager.Cache.GetPrefab<GameObject>(targetPrefab);

            // Needs both the creature prefab and the player's Visual child; if either is missing,
            // no buff is added and isTransformed stays false.
            if (formPrefab != null && humanVisual != null)
            {
                // The human model is scaled to 0.001 rather than deactivated; ExecuteReversion
                // restores the scale to 1 and also activates it.
                humanVisual.localScale = Vector3.one * 0.001f;

                Transform formVisual = formPrefab.transform.Find("Visual");
                if (formVisual != null)
                {
                    // The clone is parented to the player at local origin with no rotation, so it
                    // moves and turns with the player.
                    currentTransformation = GameObject.Instantiate(formVisual.gameObject, Player.m_localPlayer.transform);
                    currentTransformation.transform.localPosition = Vector3.zero;
                    currentTransformation.transform.localRotation = Quaternion.identity;

                    // CharacterAnimEvent is removed from the clone by its type name.
                    Component animEvent = currentTransformation.GetComponent("CharacterAnimEvent");
                    if (animEvent != null)
                    {
                        Destroy(animEvent);
                    }

                    // Behaviour and buff follow the prefab name. Ulv and Wolf both get
                    // SE_WolfForm. Any other enhanced form, including the white prefab, is treated
                    // as a Cultist; the rest are Fenring.
                    if (targetPrefab == "Ulv")
                    {
                        currentTransformation.AddComponent<UlvFormBehavior>();
                        Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_WolfForm".GetStableHashCode());
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You are an Ulv!");
                    }
                    else if (targetPrefab == "Wolf")
                    {
                        currentTransformation.AddComponent<WolfFormBehavior>();
                        Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_WolfForm".GetStableHashCode());
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You are a Wolf!");
                    }
                    else if (isEnhanced)
                    {
                        currentTransformation.AddComponent<CultistFormBehavior>();
                        Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_EnhancedForm".GetStableHashCode());
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You are a Cultist!");
                    }
                    else
                    {
                        currentTransformation.AddComponent<FenrirFormBehavior>();
                        Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_FenrirForm".GetStableHashCode());
                        Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You are a Fenring!");
                    }

                    // FenrirNet.SetForm receives the prefab name, and ExecuteReversion later
                    // passes it an empty string.
                    isTransformed = true;
                    FenrirNet.SetForm(targetPrefab);
                }
            }
        }

        /// <summary>
        /// Runs even when no clone exists, so it always restores the human Visual, clears FenrirNet
        /// state, removes all three form buffs and resets isTransformed.
        /// </summary>
        private void ExecuteReversion()
        {
            Transform humanVisual = Player.m_localPlayer.transform.Find("Visual");

            if (currentTransformation != null)
            {
                Destroy(currentTransformation);
            }

            if (humanVisual != null)
            {
                humanVisual.localScale = Vector3.one;
                humanVisual.gameObject.SetActive(true);
            }

            FenrirNet.SetFire(false);
            FenrirNet.SetForm("");

            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_FenrirForm".GetStableHashCode());
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_EnhancedForm".GetStableHashCode());
            Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_WolfForm".GetStableHashCode());
            
            isTransformed = false;

            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "You returned to human form.");
        }
    }

    /// <summary>
    /// A Harmony prefix that returns false skips the original StartAttack. This applies to the
    /// local player only while the Fenring or Cultist buff is present; Wolf and Ulv forms can still
    /// attack.
    /// </summary>
    [HarmonyPatch(typeof(Character), "StartAttack")]
    public static class BlockPlayerLogicAttackPatch
    {
        public static bool Prefix(Character __instance)
        {
            if (__instance != null && __instance == Player.m_localPlayer)
            {
                if (__instance.GetSEMan().HaveStatusEffect("SE_FenrirForm".GetStableHashCode()) ||
                    __instance.GetSEMan().HaveStatusEffect("SE_EnhancedForm".GetStableHashCode()))
                {
                    return false;
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(ZSyncAnimation), "SetTrigger")]
    public static class BlockPlayerAnimationsPatch
    {
        /// <summary>
        /// Blocks any animation trigger whose name, in lower case, contains "attack", "swing" or
        /// "punch". This applies only to the local player in Fenring or Cultist form. Other
        /// triggers, such as "gpower", still pass.
        /// </summary>
        public static bool Prefix(ZSyncAnimation __instance, string name)
        {
            if (Player.m_localPlayer != null && __instance.gameObject == Player.m_localPlayer.gameObject)
            {
                if (Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_FenrirForm".GetStableHashCode()) ||
                    Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_EnhancedForm".GetStableHashCode()))
                {
                    string lowerName = name.ToLower();
                    if (lowerName.Contains("attack") || lowerName.Contains("swing") || lowerName.Contains("punch"))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    public static class PlayerSpawnPatch
    {
        /// <summary>
        /// On spawn, the compendium is refreshed from the stored flags, and each flagged curse
        /// effect is added again. Adding an effect runs its Setup, which writes the flag and
        /// refreshes the page once more.
        /// </summary>
        public static void Postfix(Player __instance)
        {
            if (__instance == Player.m_localPlayer)
            {
                FenrirCompendium.Refresh(__instance);
                
                if (__instance.m_customData.ContainsKey("FenrirCurse_Active") && __instance.m_customData["FenrirCurse_Active"] == "true")
                {
                    __instance.GetSEMan().AddStatusEffect("SE_FenrirCurse".GetStableHashCode());
                }

                if (__instance.m_customData.ContainsKey("EnhancedCurse_Active") && __instance.m_customData["EnhancedCurse_Active"] == "true")
                {
                    __instance.GetSEMan().AddStatusEffect("SE_EnhancedCurse".GetStableHashCode());
                }
            }
        }
    }

    /// <summary>
    /// Setup writes the flag before calling Refresh because Refresh reads the flag, not the effect.
    /// </summary>
    public class SE_FenrirCurse : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            if (character == Player.m_localPlayer)
            {
                Player.m_localPlayer.m_customData["FenrirCurse_Active"] = "true";
                FenrirCompendium.Refresh(Player.m_localPlayer);
            }
        }
    }

    /// <summary>
    /// Removes every curse flag first so Refresh deletes the page. It then removes both curse
    /// effects and reverts any active form. The revert is skipped if a sequence is running at that
    /// moment.
    /// </summary>
    public class SE_FenrirCure : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            if (character == Player.m_localPlayer)
            {
                Player.m_localPlayer.m_customData.Remove("FenrirCurse_Active");
                Player.m_localPlayer.m_customData.Remove("EnhancedCurse_Active");
                Player.m_localPlayer.m_customData.Remove(FenrirWhiteberry.FlagKey);
                FenrirCompendium.Refresh(Player.m_localPlayer);
                
                Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_FenrirCurse".GetStableHashCode());
                Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_EnhancedCurse".GetStableHashCode());
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "The curse has been broken.");

                if (FenrirCurseMod.Instance != null)
                {
                    FenrirCurseMod.Instance.ForceRevert();
                }
            }
        }
    }

    /// <summary>
    /// Sets the enhanced flag and removes the basic flag, so after an upgrade only the enhanced
    /// curse is re-applied on spawn.
    /// </summary>
    public class SE_EnhancedCurse : SE_Stats
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            if (character == Player.m_localPlayer)
            {
                Player.m_localPlayer.m_customData["EnhancedCurse_Active"] = "true";
                Player.m_localPlayer.m_customData.Remove("FenrirCurse_Active");
                FenrirCompendium.Refresh(Player.m_localPlayer);
            }
        }
    }

    /// <summary>
    /// Eating the berry gives the basic curse if uncursed and upgrades a basic curse to enhanced; a
    /// player who already has the enhanced curse gets no change. On an upgrade, the basic flag is
    /// cleared by SE_EnhancedCurse.Setup.
    /// </summary>
    public class SE_CurseBerry : StatusEffect
    {
        public override void Setup(Character character)
        {
            base.Setup(character);
            if (character == Player.m_localPlayer)
            {
                if (Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_FenrirCurse".GetStableHashCode()))
                {
                    Player.m_localPlayer.GetSEMan().RemoveStatusEffect("SE_FenrirCurse".GetStableHashCode());
                    Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_EnhancedCurse".GetStableHashCode());
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Curse Empowered");
                }
                else if (!Player.m_localPlayer.GetSEMan().HaveStatusEffect("SE_EnhancedCurse".GetStableHashCode()))
                {
                    Player.m_localPlayer.GetSEMan().AddStatusEffect("SE_FenrirCurse".GetStableHashCode());
                }
            }
        }
    }
}

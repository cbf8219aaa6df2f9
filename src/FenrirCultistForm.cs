/*
 * Mirrors the local player's animator onto a separate cultist animator every frame and turns mouse
 * and key input into four ground-only abilities: a held fire breath, a howl, and single or double
 * claw strikes. Start finds both animators. While no attack runs, Update copies the ground, water
 * and speed state across and then dispatches input. The fire breath spans many frames: StartFire
 * runs first, UpdateFire runs on each later held frame, and StopFire ends it, all sharing
 * isShootingFire, fireTimer and the spawned flame effect. The howl and claws are coroutines that
 * keep isAttacking set until they finish, and damage comes from overlap-sphere queries in front of
 * the player, filtered to a cone and counted once per target.
 */
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FenrirCurseMod
{
    public class CultistFormBehavior : MonoBehaviour
    {
        private Animator playerAnim;
        /// <summary>
        /// Comes from this object or, failing that, from its first child Animator. Every trigger,
        /// bool and speed float is written here, while playerAnim is only ever read.
        /// </summary>
        private Animator cultistAnim;

        /// <summary>
        /// Set by each coroutine for its whole run. While it is true, Update does nothing, so the
        /// speed floats stay at the zero each routine wrote and no fire or ability input is read.
        /// </summary>
        private bool isAttacking;
        
        // Fire Streamer State
        private bool isShootingFire = false;
        /// <summary>
        /// Sums frame time between fire damage pulses. StopFire does not reset it, so a partial
        /// count carries into the next burst.
        /// </summary>
        private float fireTimer = 0f;
        /// <summary>
        /// Flame effect held by this component while firing. StartFire creates it only when it is
        /// null, so no second copy appears, and StopFire destroys it and clears the reference.
        /// </summary>
        private GameObject fireEffectInstance; 

        private void Start()
        {
            // Assumes the local player already exists and has a child named Visual with an
            // Animator. That animator is the source of every locomotion value copied below.
            Transform playerVisual = Player.m_localPlayer.transform.Find("Visual");
            playerAnim = playerVisual.GetComponent<Animator>();

            cultistAnim = GetComponent<Animator>();
            if (cultistAnim == null)
            {
                cultistAnim = GetComponentInChildren<Animator>();
            }
        }

        private void Update()
        {
            // If either animator is missing, the form stays frozen and no ability or fire input is
            // handled.
            if (playerAnim == null || cultistAnim == null) return;

            if (!isAttacking)
            {
                bool isOnGround = playerAnim.GetBool("onGround");

                // Locomotion updates
                cultistAnim.SetBool("onGround", isOnGround);
                cultistAnim.SetBool("inWater", playerAnim.GetBool("inWater"));

                // Speeds are zeroed in the air and while crouching, so the cultist does not run in
                // place during jumps or sneaking. Otherwise the player's own blend values pass
                // through unchanged.
                if (!isOnGround)
                {
                    cultistAnim.SetFloat("forward_speed", 0f);
                    cultistAnim.SetFloat("sideway_speed", 0f);
                }
                else
                {
                    if (Player.m_localPlayer.IsCrouching())
                    {
                        cultistAnim.SetFloat("forward_speed", 0f);
                        cultistAnim.SetFloat("sideway_speed", 0f);
                    }
                    else
                    {
                        cultistAnim.SetFloat("forward_speed", playerAnim.GetFloat("forward_speed"));
                        cultistAnim.SetFloat("sideway_speed", playerAnim.GetFloat("sideway_speed"));
                    }
                }

                // Fire is evaluated before the claws. Holding right click with eitr above zero
                // sets isShootingFire in this same frame, which blocks a left or middle click
                // further down. Leaving the ground ends an active breath through the else branch.
                if (isOnGround)
                {
                    // 1. Fire Breath (Right Click Hold)
                    if (FenrirInput.AttackHeld(1))
                    {
                        // The first held frame only calls StartFire, so drain and damage begin on
                        // the next frame through UpdateFire. Once eitr reaches zero the breath
                        // stops even while the button stays held.
                        if (Player.m_localPlayer.GetEitr() > 0f)
                        {
                            if (!isShootingFire)
                            {
                                StartFire();
                            }
                            else
                            {
                                UpdateFire();
                            }
                        }
                        else
                        {
                            if (isShootingFire) StopFire();
                        }
                    }
                    else
                    {
                        if (isShootingFire) StopFire();
                    }

                    // 2. Howl (O key)
                    if (FenrirInput.KeyDown(KeyCode.O))
                    {
                        if (isShootingFire) StopFire();
                        // The breath is stopped first so the flame effect and fire state do not
                        // linger through the two-second howl, during which isAttacking keeps the
                        // fire branch from running.
                        StartCoroutine(HowlRoutine());
                    }

                    // 3. Claw Attack Left Click (only while not firing)
                    if (FenrirInput.AttackDown(0) && !isShootingFire)
                    {
                        // Because of the else-if, left click wins over middle click when both are
                        // pressed in the same frame.
                        StartCoroutine(ClawRoutine());
                    }
                    // 4. Double Claw Attack Middle Click
                    else if (FenrirInput.AttackDown(2) && !isShootingFire)
                    {
                        StartCoroutine(DoubleClawRoutine());
                    }
                }
                else
                {
                    if (isShootingFire) StopFire();
                }
            }
        }

        private void PlaySFX(params string[] prefabNames)
        {
            // All names go to FenrirNet.PlayFx together. A warning listing every name is logged
            // only when that call returns false.
            if (FenrirNet.PlayFx(prefabNames)) return;
            Jotunn.Logger.LogWarning($"[CultistForm] Nessun suono trovato tra: {string.Join(", ", prefabNames)}");
        }

        private System.Collections.IEnumerator HowlRoutine()
        {
            isAttacking = true;
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            FenrirNet.Trigger(cultistAnim, "attack_taunt");
            PlaySFX("sfx_wolf_howl", "sfx_wolf_alert", "sfx_fenring_idle");

            yield return new WaitForSeconds(2.0f);
            isAttacking = false;
        }

        private void StartFire()
        {
            // A repeated call while already firing does nothing, and without a local player
            // nothing starts.
            if (Player.m_localPlayer == null || isShootingFire) return;

            isShootingFire = true;
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);
            cultistAnim.SetBool("attack_fire", true);

            // Cultist-specific fire start sound
            PlaySFX("sfx_cultist_attack_fire_start");
            FenrirNet.Trigger(cultistAnim, "attack_flames");
            FenrirNet.SetFire(true);

            // The effect is spawned as a child of the player, 1.5 m up and 1 m forward, so it
            // follows the player's position and facing. If the prefab lookup fails, the breath
            // still deals damage, just with no flames shown.
            if (ZNetScene.instance != null && fireEffectInstance == null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab("fx_fenring_flames");
                if (prefab != null)
                {
                    fireEffectInstance = UnityEngine.Object.Instantiate(prefab, Player.m_localPlayer.transform.position + Vector3.up * 1.5f + Player.m_localPlayer.transform.forward * 1.0f, Player.m_localPlayer.transform.rotation, Player.m_localPlayer.transform);
                    
                    // Lengthen the lifetime of the flame particles
                    ParticleSystem[] particleSystems = fireEffectInstance.GetComponentsInChildren<ParticleSystem>();
                    // Each child particle system's start lifetime is scaled by 1.2, so a particle
                    // that lived 1 s now lives 1.2 s.
                    foreach (var ps in particleSystems)
                    {
                        var main = ps.main;
                        main.startLifetimeMultiplier *= 1.2f;
                    }
                }
            }
        }

        /// <summary>
        /// Runs once per frame while the breath is held after its first frame. The drain scales
        /// with frame time: at 60 fps deltaTime is about 0.0167, giving about 0.21 eitr per frame
        /// and 12.5 per second at any frame rate.
        /// </summary>
        private void UpdateFire()
        {
            // Drain 12.5 Eitr per second (0.25 Eitr per 0.02s tick)
            Player.m_localPlayer.UseEitr(12.5f * Time.deltaTime);
            
            // Keep Cultist grounded and stationary while firing
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            fireTimer += Time.deltaTime;
            
            // Deal damage pulse every 0.2s
            if (fireTimer >= 0.2f)
            {
                // The timer is set back to zero rather than reduced by 0.2, so leftover time is
                // dropped. Each pulse lands on the first frame at or past 0.2 s, which at 60 fps
                // is every 12 frames, or about five pulses per second.
                fireTimer = 0f;
                ExecuteFireDamage();
            }
        }

        /// <summary>
        /// If the form is disabled mid-breath, this removes the flame effect and sends
        /// SetFire(false). Without it, both would stay active.
        /// </summary>
        private void OnDisable()
        {
            if (isShootingFire)
            {
                StopFire();
            }
        }

        /// <summary>
        /// Clears the fire bool and trigger on the cultist animator so it leaves the flame state.
        /// When no effect exists, the destroy step is simply skipped.
        /// </summary>
        private void StopFire()
        {
            isShootingFire = false;
            FenrirNet.SetFire(false);
            cultistAnim.SetBool("attack_fire", false);
            cultistAnim.ResetTrigger("attack_flames");
            
            if (fireEffectInstance != null)
            {
                UnityEngine.Object.Destroy(fireEffectInstance);
                fireEffectInstance = null;
            }
        }

        private void ExecuteFireDamage()
        {
            if (Player.m_localPlayer == null) return;

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            // The sphere centre sits 2.5 m ahead and 1 m up with a 3 m radius. It therefore spans
            // from 0.5 m behind the player's position to 5.5 m ahead, and the cone test below
            // discards whatever lies behind.
            Vector3 attackPos = playerPos + Player.m_localPlayer.transform.forward * 2.5f + Vector3.up * 1.0f;
            float range = 3.0f; // Large sphere covering flame spread

            // Elemental Magic skill progression
            float skillLevel = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.ElementalMagic);
            // Damage per pulse grows by half a point per Elemental Magic level. At level 40 this
            // gives 20 + 40 × 0.5 = 40 fire damage, about 200 per second at five pulses.
            float finalDamage = 20f + (skillLevel * 0.5f);

            int fireMask = LayerMask.GetMask(
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "piece_nonsolid",
                "terrain",
                "character",
                "character_net",
                "character_ghost",
                "hitbox",
                "character_noenv",
                "vehicle"
            );

            Collider[] hits = Physics.OverlapSphere(attackPos, range, fireMask);
            HashSet<GameObject> fireHitObjects = new HashSet<GameObject>();

            // Colliders belonging to the player, to its rigidbody, or to any destructible that
            // resolves to the player are skipped, so the breath never hits its user.
            foreach (Collider hit in hits)
            {
                if (hit.gameObject == Player.m_localPlayer.gameObject) continue;
                if (hit.attachedRigidbody != null && hit.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject) continue;

                IDestructible destructible = hit.GetComponentInParent<IDestructible>();
                if (destructible != null)
                {
                    Character charHit = destructible as Character;
                    if (charHit != null && charHit == Player.m_localPlayer) continue;

                    GameObject destructibleGo = (destructible as MonoBehaviour)?.gameObject;
                    // The set is filled only after a hit lands. A target whose first collider
                    // falls outside the cone can still be hit through another collider in the same
                    // pulse, but never twice in one pulse.
                    if (destructibleGo != null)
                    {
                        // Prevents double flame damage if multiple hitboxes (feet, arms, etc) are targeted
                        if (fireHitObjects.Contains(destructibleGo)) continue;
                    }

                    Vector3 hitPoint = hit.bounds.center;
                    // The direction runs from the player's feet to the collider's bounds centre,
                    // and a target counts when it lies within 45 degrees of the player's facing.
                    // Unlike the claw hits, no line-of-sight test is made here.
                    Vector3 dirToTarget = (hitPoint - playerPos).normalized;

                    // Arc check (90 degree cone)
                    if (Vector3.Angle(Player.m_localPlayer.transform.forward, dirToTarget) < 45f)
                    {
                        // The hit carries the Elemental Magic skill and names the local player as
                        // attacker. It is flagged as dodgeable and blockable.
                        HitData firedmg = new HitData();
                        firedmg.m_damage.m_fire = finalDamage;
                        firedmg.m_point = hitPoint;
                        firedmg.m_dir = Player.m_localPlayer.transform.forward;
                        firedmg.m_skill = Skills.SkillType.ElementalMagic;
                        firedmg.m_dodgeable = true;
                        firedmg.m_blockable = true;
                        firedmg.m_hitType = HitData.HitType.Melee;
                        
                        firedmg.SetAttacker(Player.m_localPlayer);
                        
                        fireHitObjects.Add(destructibleGo);
                        // Apply the fire damage hit
                        destructible.Damage(firedmg);
                        
                        // Play small spark effect
                        if (ZNetScene.instance != null)
                        {
                            // One hit effect is spawned at each damaged point, so there is one per
                            // target per pulse.
                            GameObject hitVfx = ZNetScene.instance.GetPrefab("vfx_FireballHit");
                            if (hitVfx != null)
                            {
                                UnityEngine.Object.Instantiate(hitVfx, hitPoint, Quaternion.identity);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Locks input for 0.5 s in total. Damage lands 0.4 s after the trigger, then 0.1 s passes
        /// before the trigger is reset and isAttacking is cleared.
        /// </summary>
        private System.Collections.IEnumerator ClawRoutine()
        {
            isAttacking = true;
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            FenrirNet.Trigger(cultistAnim, "attack_claw");

            // Wait for the swing to connect
            yield return new WaitForSeconds(0.4f); 
            PlaySFX("sfx_cultist_attack", "sfx_fenring_attack", "sfx_wolf_attack");
            
            // At Unarmed level 30 this deals 85 + 30 = 115 slash damage.
            ExecuteClawDamage(85f);
            
            // Match the dual claws reset
            float remaining = 0.5f - 0.4f;
            if (remaining > 0f)
            {
                yield return new WaitForSeconds(remaining);
            }

            // Reset trigger to return to locomotion
            cultistAnim.ResetTrigger("attack_claw");
            isAttacking = false;
        }

        /// <summary>
        /// Locks input for 1.8 s: 0.6 s until a single damage call of 140 plus the Unarmed level,
        /// then 1.2 s before control returns. Each target takes one hit from the combo, not two.
        /// </summary>
        private System.Collections.IEnumerator DoubleClawRoutine()
        {
            isAttacking = true;
            cultistAnim.SetFloat("forward_speed", 0f);
            cultistAnim.SetFloat("sideway_speed", 0f);

            // Trigger the dual combo animation
            FenrirNet.Trigger(cultistAnim, "attack_claw_double");

            yield return new WaitForSeconds(0.6f); // Wait for exact double hit sweep frame

            PlaySFX("sfx_cultist_attack_double", "sfx_cultist_attack", "sfx_fenring_attack");
            ExecuteClawDamage(140f);
            
            // Leftover cooldown to return to run fluidly
            yield return new WaitForSeconds(1.2f);

            cultistAnim.ResetTrigger("attack_claw_double");
            isAttacking = false;
        }

        private void ExecuteClawDamage(float baseDamage)
        {
            if (Player.m_localPlayer == null) return;

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            // The centre sits 1.5 m ahead and 1 m up with a 2.5 m radius, so the reach is up to 4
            // m in front of the player. Targets count within 70 degrees of the player's facing.
            Vector3 attackPos = playerPos + Player.m_localPlayer.transform.forward * 1.5f + Vector3.up * 1.0f;
            float range = 2.5f;

            float skillLevel = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);
            float finalDamage = baseDamage + skillLevel;

            int unarmedMask = LayerMask.GetMask(
                "Default",
                "static_solid",
                "Default_small",
                "piece",
                "piece_nonsolid",
                "terrain",
                "character",
                "character_net",
                "character_ghost",
                "hitbox",
                "character_noenv",
                "vehicle"
            );

            Collider[] hits = Physics.OverlapSphere(attackPos, range, unarmedMask);
            HashSet<GameObject> clawHitObjects = new HashSet<GameObject>();

            foreach (Collider hit in hits)
            {
                if (hit.gameObject == Player.m_localPlayer.gameObject) continue;
                if (hit.attachedRigidbody != null && hit.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject) continue;

                IDestructible destructible = hit.GetComponentInParent<IDestructible>();
                if (destructible != null)
                {
                    Character charHit = destructible as Character;
                    if (charHit != null && charHit == Player.m_localPlayer) continue;

                    GameObject destructibleGo = (destructible as MonoBehaviour)?.gameObject;
                    if (destructibleGo != null)
                    {
                        if (clawHitObjects.Contains(destructibleGo)) continue;
                    }

                    Vector3 hitPoint = hit.bounds.center;
                    // A linecast runs from 1.5 m above the player's feet to the target's centre on
                    // the Default, static_solid, terrain and piece layers. It must either hit
                    // nothing or hit a collider of the same destructible, so a wall piece can
                    // itself be clawed but anything behind it cannot.
                    Vector3 dirToTarget = (hitPoint - playerPos).normalized;

                    // Arc check (140 degree cone)
                    if (Vector3.Angle(Player.m_localPlayer.transform.forward, dirToTarget) < 70f)
                    {
                        // Raycast check to prevent hitting through walls
                        if (!Physics.Linecast(playerPos + Vector3.up * 1.5f, hitPoint, out RaycastHit blocker,
                            LayerMask.GetMask("Default", "static_solid", "terrain", "piece")) || blocker.collider.GetComponentInParent<IDestructible>() == destructible)
                        {
                            HitData claws = new HitData();
                            claws.m_damage.m_slash = finalDamage;
                            claws.m_pushForce = 30f;
                            claws.m_point = hitPoint;
                            claws.m_dir = Player.m_localPlayer.transform.forward;
                            claws.m_skill = Skills.SkillType.Unarmed;
                            claws.m_dodgeable = true;
                            claws.m_blockable = true;
                            claws.m_hitType = HitData.HitType.Melee;
                            claws.m_toolTier = 0;

                            claws.SetAttacker(Player.m_localPlayer);

                            // As with the fire breath, the object is recorded only after it passes
                            // the cone and line-of-sight checks, so it is damaged at most once per
                            // call.
                            clawHitObjects.Add(destructibleGo);
                            // Apply the native vanilla-compatible Fenrir unarmed hit
                            destructible.Damage(claws);
                        }
                    }
                }
            }
        }
    }
}

/*
 * Drives a Fenrir model by mirroring the local player's animator and offers four ground-only
 * abilities: a howl, two claw strikes with different damage and timing, and a leaping dash attack.
 * Update copies the onGround, inWater and speed values while isAttacking is false. It then starts
 * at most one ability per frame through an else-if chain. Each ability is a coroutine that zeros
 * the speed floats, fires an animator trigger through FenrirNet, waits for its damage moment, and
 * calls ExecuteClawDamage. It keeps isAttacking set until its lock time ends.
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
    public class FenrirFormBehavior : MonoBehaviour
    {
        private Animator playerAnim;
        private Animator fenrirAnim;

        /// <summary>
        /// True for the whole of each coroutine. While it is set, Update skips both locomotion
        /// copying and input, so no new ability can start mid-attack.
        /// </summary>
        private bool isAttacking;

        private void Start()
        {
            // Assumes the local player exists and has a child named Visual with an Animator, which
            // is the only source of the copied locomotion values.
            Transform playerVisual = Player.m_localPlayer.transform.Find("Visual");
            playerAnim = playerVisual.GetComponent<Animator>();
            fenrirAnim = GetComponent<Animator>();

            if (fenrirAnim == null)
            {
                fenrirAnim = GetComponentInChildren<Animator>();
            }
        }

        private void Update()
        {
            if (playerAnim == null || fenrirAnim == null) return;

            if (!isAttacking)
            {
                bool isOnGround = playerAnim.GetBool("onGround");

                // Locomotion updates
                fenrirAnim.SetBool("onGround", isOnGround);
                fenrirAnim.SetBool("inWater", playerAnim.GetBool("inWater"));

                // In the air or while crouching, both speeds are forced to zero. Otherwise the
                // player's blend values are passed through as they are.
                if (!isOnGround)
                {
                    fenrirAnim.SetFloat("forward_speed", 0f);
                    fenrirAnim.SetFloat("sideway_speed", 0f);
                }
                else
                {
                    if (Player.m_localPlayer.IsCrouching())
                    {
                        fenrirAnim.SetFloat("forward_speed", 0f);
                        fenrirAnim.SetFloat("sideway_speed", 0f);
                    }
                    else
                    {
                        fenrirAnim.SetFloat("forward_speed", playerAnim.GetFloat("forward_speed"));
                        fenrirAnim.SetFloat("sideway_speed", playerAnim.GetFloat("sideway_speed"));
                    }
                }

                // Abilities (only execute if on the ground)
                if (isOnGround)
                {
                    // 1. Howl (O key)
                    if (FenrirInput.KeyDown(KeyCode.O))
                    {
                        // Only one branch of this chain runs per frame, so simultaneous presses
                        // resolve in the order howl, right, left, then middle click.
                        StartCoroutine(HowlRoutine());
                    }
                    // 2. Claw Attack 1 (Right Click)
                    else if (FenrirInput.AttackDown(1))
                    {
                        // Right click deals 110 base damage at 0.5 s and locks for 1.2 s in total.
                        // Left click deals 60 at 0.4 s and locks for 1.0 s.
                        StartCoroutine(ClawRoutine("attack_claw1", 110f, 1.2f, 0.50f));
                    }
                    // 3. Claw Attack 0 (Left Click)
                    else if (FenrirInput.AttackDown(0))
                    {
                        StartCoroutine(ClawRoutine("attack_claw0", 60f, 1.0f, 0.40f));
                    }
                    // 4. Jump Attack (Middle Click)
                    else if (FenrirInput.AttackDown(2))
                    {
                        StartCoroutine(JumpAttackRoutine());
                    }
                }
            }
        }

        private void PlaySFX(params string[] prefabNames)
        {
            // A warning naming every candidate is logged only when FenrirNet.PlayFx returns false
            // for the whole list.
            if (FenrirNet.PlayFx(prefabNames)) return;
            Jotunn.Logger.LogWarning($"[FenrirForm] Nessun suono trovato tra: {string.Join(", ", prefabNames)}");
        }

        private System.Collections.IEnumerator HowlRoutine()
        {
            isAttacking = true;
            // Stop normal locomotion to prevent the Fenrir from slipping forward
            fenrirAnim.SetFloat("forward_speed", 0f);
            fenrirAnim.SetFloat("sideway_speed", 0f);

            // Trigger the exact vanilla Fenring howl trigger
            FenrirNet.Trigger(fenrirAnim, "attack_taunt");
            PlaySFX("sfx_wolf_howl", "sfx_wolf_alert", "sfx_fenring_idle");

            yield return new WaitForSeconds(2.0f);
            isAttacking = false;
        }

        private System.Collections.IEnumerator ClawRoutine(string triggerName, float baseDamage, float lockDuration, float dmgDelay)
        {
            isAttacking = true;
            fenrirAnim.SetFloat("forward_speed", 0f);
            fenrirAnim.SetFloat("sideway_speed", 0f);

            // Trigger claw attack
            FenrirNet.Trigger(fenrirAnim, triggerName);
            PlaySFX("sfx_fenring_attack", "sfx_fenring_attack_claw", "sfx_wolf_attack");

            // Wait for damage frame
            yield return new WaitForSeconds(dmgDelay);

            // Damage
            FenrirNet.PlayFx("sfx_fenring_attack");
            // The PlayFx result above is ignored, so a missing sound at the damage moment logs
            // nothing, unlike in PlaySFX.
            ExecuteClawDamage(baseDamage);

            // Full animation lock
            float remaining = lockDuration - dmgDelay;
            // The remaining time is lockDuration minus dmgDelay: 1.2 − 0.5 = 0.7 s for right click
            // and 1.0 − 0.4 = 0.6 s for left click. If the delay ever reached the lock time, this
            // wait would be skipped.
            if (remaining > 0f)
            {
                yield return new WaitForSeconds(remaining);
            }

            // Reset trigger to return to locomotion
            fenrirAnim.ResetTrigger(triggerName);
            isAttacking = false;
        }

        /// <summary>
        /// Locks input for about 1.5 s: a 0.75 s wind-up, a 0.2 s dash, the hit, then 0.55 s of
        /// settling.
        /// </summary>
        private System.Collections.IEnumerator JumpAttackRoutine()
        {
            isAttacking = true;
            fenrirAnim.SetFloat("forward_speed", 0f);
            fenrirAnim.SetFloat("sideway_speed", 0f);

            // Trigger custom jump attack animation
            FenrirNet.Trigger(fenrirAnim, "attack_jump");
            
            // Wait for the wind-up or takeoff frame
            yield return new WaitForSeconds(0.75f);
            
            // Play impact sound
            FenrirNet.PlayFx("sfx_fenring_attack");
            
            // Short physical dash forward
            float dashDuration = 0.20f;
            // Each fixed step moves the rigidbody forward by 31.5 × fixedDeltaTime, plus 13.1 ×
            // fixedDeltaTime upward during the first half of the dash. With a 0.02 s step this is
            // 10 steps, 6.3 m forward and about 1.3 m up in total.
            float elapsedDash = 0f;
            while (elapsedDash < dashDuration)
            {
                if (Player.m_localPlayer != null)
                {
                    Rigidbody rb = Player.m_localPlayer.GetComponent<Rigidbody>();
                    if (rb != null)
                    {
                        // High-speed forward dash (+Y for a slight upward hop, +Z for distance)
                        Vector3 dashVelocity = Player.m_localPlayer.transform.forward * 31.5f;
                        if (elapsedDash < (dashDuration / 2f))
                        {
                            dashVelocity += Vector3.up * 13.1f; // Gentler upward hop
                        }
                        
                        // Move the local player physically forward
                        rb.MovePosition(rb.position + dashVelocity * Time.fixedDeltaTime);
                    }
                }
                
                // The counter advances even when the player or rigidbody is missing, so the loop
                // always ends after the dash time.
                elapsedDash += Time.fixedDeltaTime;
                yield return new WaitForFixedUpdate();
            }

            // Damage applied right after dash
            ExecuteClawDamage(95f);
            
            // Let the animation settle
            yield return new WaitForSeconds(0.55f);
            
            fenrirAnim.ResetTrigger("attack_jump");
            isAttacking = false;
        }

        /// <summary>
        /// Adds one point of slash damage per Unarmed level, so the jump attack at level 20 deals
        /// 95 + 20 = 115. The sphere reaches up to 4 m ahead, and targets within 70 degrees of the
        /// player's facing are hit at most once per call.
        /// </summary>
        private void ExecuteClawDamage(float baseDamage)
        {
            if (Player.m_localPlayer == null) return;

            Vector3 playerPos = Player.m_localPlayer.transform.position;
            Vector3 attackPos = playerPos + Player.m_localPlayer.transform.forward * 1.5f + Vector3.up * 1.0f;
            float range = 2.5f;

            // Fenrir/Cultist Unarmed skill progression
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
                        // Objects enter the set only after a hit lands, so another collider of a
                        // target that failed the cone or line test can still count once.
                        if (clawHitObjects.Contains(destructibleGo)) continue;
                    }

                    Vector3 hitPoint = hit.bounds.center;
                    Vector3 dirToTarget = (hitPoint - playerPos).normalized;
                    
                    // Arc check (140 degree cone)
                    if (Vector3.Angle(Player.m_localPlayer.transform.forward, dirToTarget) < 70f)
                    {
                        // Raycast obstacle check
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

/*
 * Drives the Ulv form for the local player. Each frame it mirrors grounded, water and
 * movement-speed parameters from the player's own Animator onto the form's Animator, and it polls
 * attack input through FenrirInput. The two attack coroutines set isAttacking, which freezes the
 * mirroring and blocks new attacks until they finish. Both end in ExecuteBiteDamage, which hits
 * destructibles in a sphere and cone in front of the player. Triggers and sounds go through
 * FenrirNet.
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
    // ULV BEHAVIOR: Copies player animation states onto the ulv model
    // -------------------------------------------------------------------------
    public class UlvFormBehavior : MonoBehaviour
    {
        private Animator playerAnim;
        private Animator ulvAnim;
        private bool isAttacking = false;

        private void Start()
        {
            // The player's Animator sits on its Visual child. The form's own Animator is on this
            // object or, failing that, is the first one found among its children.
            playerAnim = Player.m_localPlayer.transform.Find("Visual").GetComponent<Animator>();
            ulvAnim = GetComponent<Animator>();
            if (ulvAnim == null)
            {
                ulvAnim = GetComponentInChildren<Animator>();
            }
        }

        private void Update()
        {
            // Nothing runs until a local player exists and Start has found both Animators.
            if (Player.m_localPlayer == null || playerAnim == null || ulvAnim == null) return;

            if (!isAttacking)
            {
                // 1. Copy native locomotion booleans & floats directly from vanilla player humanoid animator
                bool grounded = playerAnim.GetBool("onGround");
                // Each Animator call sits in its own try block, so one failing parameter does not
                // skip the rest.
                try { ulvAnim.SetBool("onGround", grounded); } catch { }
                try { ulvAnim.SetBool("inWater", playerAnim.GetBool("inWater")); } catch { }

                // The ulv stands still while airborne or crouching,
                // otherwise it follows the player's movement speeds.
                if (!grounded)
                {
                    try { ulvAnim.SetFloat("forward_speed", 0f); } catch { }
                    try { ulvAnim.SetFloat("sideway_speed", 0f); } catch { }
                }
                else if (Player.m_localPlayer.IsCrouching())
                {
                    try { ulvAnim.SetFloat("forward_speed", 0f); } catch { }
                    try { ulvAnim.SetFloat("sideway_speed", 0f); } catch { }
                }
                else
                {
                    try { ulvAnim.SetFloat("forward_speed", playerAnim.GetFloat("forward_speed")); } catch { }
                    try { ulvAnim.SetFloat("sideway_speed", playerAnim.GetFloat("sideway_speed")); } catch { }
                }

                // 2. Poll combat input (only allow attacks while grounded for stability)
                if (grounded)
                {
                    // Only the first pressed button acts per frame. Left is a light bite (40 base,
                    // damage at 0.2 s, locked 0.6 s), right is a heavy bite (60 base, 0.3 s, 0.8
                    // s), and middle is the leap.
                    if (FenrirInput.AttackDown(0))
                    {
                        StartCoroutine(UlvAttackRoutine("attack_bite", 40f, 0.6f, 0.2f));
                    }
                    else if (FenrirInput.AttackDown(1))
                    {
                        StartCoroutine(UlvAttackRoutine("attack_bite", 60f, 0.8f, 0.3f));
                    }
                    else if (FenrirInput.AttackDown(2))
                    {
                        StartCoroutine(UlvJumpAttackRoutine());
                    }
                }
            }
        }

        private void PlaySFX(params string[] prefabNames) => FenrirNet.PlayFx(prefabNames);

        private System.Collections.IEnumerator UlvAttackRoutine(string triggerName, float baseDamage, float lockDuration, float dmgDelay)
        {
            // While set, Update stops mirroring and ignores attack input. It is cleared only at
            // the end of this coroutine.
            isAttacking = true;
            try { ulvAnim.SetFloat("forward_speed", 0f); } catch { }
            try { ulvAnim.SetFloat("sideway_speed", 0f); } catch { }
            
            try { FenrirNet.Trigger(ulvAnim, triggerName); } catch { }

            PlaySFX("sfx_ulv_attack", "sfx_wolf_attack", "sfx_fenring_attack");

            yield return new WaitForSeconds(dmgDelay);
            FenrirNet.PlayFx("sfx_wood_hit");
            ExecuteBiteDamage(baseDamage);

            // Example: the light bite waits 0.2 s for damage, then 0.6 - 0.2 = 0.4 s more before
            // the trigger is reset and input reopens.
            float remaining = lockDuration - dmgDelay;
            if (remaining > 0)
            {
                yield return new WaitForSeconds(remaining);
            }
            try { ulvAnim.ResetTrigger(triggerName); } catch { }
            isAttacking = false;
        }

        private void ExecuteBiteDamage(float baseDamage)
        {
            if (Player.m_localPlayer == null) return;
            Vector3 startPos = Player.m_localPlayer.transform.position;
            // The 2 m sphere sits 1.5 m ahead of the player's feet and 0.5 m above them.
            Vector3 attackSphereCenter = startPos + Player.m_localPlayer.transform.forward * 1.5f + Vector3.up * 0.5f;
            float attackSphereRadius = 2.0f;

            float skillLevel = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);
            // Damage is the flat base plus the Unarmed skill level: a 40 base bite at skill 15
            // deals 55 slash.
            float finalDamage = baseDamage + skillLevel;

            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
            Collider[] hits = Physics.OverlapSphere(attackSphereCenter, attackSphereRadius, mask);
            HashSet<GameObject> hitObjects = new HashSet<GameObject>();

            foreach (var hit in hits)
            {
                // Skips the player's own colliders, whether they hit directly or through its
                // rigidbody.
                if (hit.gameObject == Player.m_localPlayer.gameObject || (hit.attachedRigidbody != null && hit.attachedRigidbody.gameObject == Player.m_localPlayer.gameObject)) continue;

                var target = hit.GetComponentInParent<IDestructible>();
                if (target != null)
                {
                    Character character = target as Character;
                    if (character != null && character == Player.m_localPlayer) continue;

                    // Several colliders can belong to one target. The set makes each target take
                    // at most one hit per bite.
                    GameObject tObj = (target as MonoBehaviour)?.gameObject;
                    if (tObj != null)
                    {
                        if (hitObjects.Contains(tObj)) continue;
                    }

                    Vector3 targetPos = hit.bounds.center;
                    Vector3 dirTo = (targetPos - startPos).normalized;
                    // Only targets within 70 degrees of the facing direction count, measured from
                    // the player's feet to the collider's bounds centre.
                    if (Vector3.Angle(Player.m_localPlayer.transform.forward, dirTo) < 70f)
                    {
                        // A line from 1 m above the feet to the target must be clear on four world
                        // layers, or its first blocker must belong to the target itself. Walls
                        // therefore stop bites, while the target's own surface does not.
                        if (!Physics.Linecast(startPos + Vector3.up * 1f, targetPos, out RaycastHit blocker, LayerMask.GetMask("Default", "static_solid", "terrain", "piece")) || blocker.collider.GetComponentInParent<IDestructible>() == target)
                        {
                            HitData hitDataObj = new HitData();
                            hitDataObj.m_damage.m_slash = finalDamage;
                            hitDataObj.m_pushForce = 25f;
                            hitDataObj.m_point = targetPos;
                            hitDataObj.m_dir = Player.m_localPlayer.transform.forward;
                            hitDataObj.m_skill = Skills.SkillType.Unarmed;
                            hitDataObj.m_dodgeable = true;
                            hitDataObj.m_blockable = true;
                            hitDataObj.m_hitType = HitData.HitType.Melee;
                            hitDataObj.m_toolTier = 0;
                            hitDataObj.SetAttacker(Player.m_localPlayer);
                            hitObjects.Add(tObj);
                            target.Damage(hitDataObj);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sequence: trigger and sounds first, then a 0.3 s wind-up, and a 0.25 s leap at 18 m/s
        /// that moves the transform about 4.5 m forward frame by frame. An 80 base bite follows on
        /// landing, then 0.4 s of recovery, about 0.95 s in total.
        /// </summary>
        private System.Collections.IEnumerator UlvJumpAttackRoutine()
        {
            isAttacking = true;
            try { ulvAnim.SetFloat("forward_speed", 0f); } catch { }
            try { ulvAnim.SetFloat("sideway_speed", 0f); } catch { }
            
            try { FenrirNet.Trigger(ulvAnim, "attack_slash"); } catch { }

            PlaySFX("sfx_ulv_attack", "sfx_wolf_attack");

            // Wind-up before the leap
            yield return new WaitForSeconds(0.3f);
            
            // Physically leap the player forward
            float leapDuration = 0.25f;
            float leapSpeed = 18f;
            float elapsed = 0f;
            while (elapsed < leapDuration)
            {
                if (Player.m_localPlayer != null)
                {
                    Vector3 forwardVelocity = Player.m_localPlayer.transform.forward;
                    Player.m_localPlayer.transform.position += forwardVelocity * leapSpeed * Time.deltaTime;
                }
                elapsed += Time.deltaTime;
                yield return null;
            }

            FenrirNet.PlayFx("sfx_wood_hit");
            ExecuteBiteDamage(80f);

            yield return new WaitForSeconds(0.4f);
            
            try { ulvAnim.ResetTrigger("attack_slash"); } catch { }
            isAttacking = false;
        }
    }
}

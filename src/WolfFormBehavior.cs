/*
 * Drives the Wolf form for the local player. Each frame it copies grounded, water and speed
 * parameters from the player's Animator onto the wolf's Animator and turns attack input into timed
 * bites. WolfAttackRoutine holds isAttacking for its lock time, which stops both the mirroring and
 * further attacks. After its delay it calls ExecuteBiteDamage to hit destructibles in front of the
 * player. Triggers and sounds are sent through FenrirNet.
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
    // WOLF BEHAVIOR: Copies player animation states onto the wolf model
    // -------------------------------------------------------------------------
    public class WolfFormBehavior : MonoBehaviour
    {
        private Animator playerAnim;
        private Animator wolfAnim;
        private bool isAttacking = false;

        private void Start()
        {
            // The player's Animator is on its Visual child. The wolf's Animator is on this object
            // or is the first one among its children.
            playerAnim = Player.m_localPlayer.transform.Find("Visual").GetComponent<Animator>();
            wolfAnim = GetComponent<Animator>();
            if (wolfAnim == null)
            {
                wolfAnim = GetComponentInChildren<Animator>();
            }
        }

        private void Update()
        {
            // Update does nothing until Start has found both Animators.
            if (playerAnim == null || wolfAnim == null) return;

            if (!isAttacking)
            {
                // 1. Copy native locomotion booleans & floats directly from vanilla player humanoid animator
                bool grounded = playerAnim.GetBool("onGround");
                // Each call has its own try block, so one failing parameter leaves the others
                // applied.
                try { wolfAnim.SetBool("onGround", grounded); } catch { }
                try { wolfAnim.SetBool("inWater", playerAnim.GetBool("inWater")); } catch { }

                // The wolf stands still while airborne or crouching,
                // otherwise it follows the player's movement speeds.
                if (!grounded)
                {
                    try { wolfAnim.SetFloat("forward_speed", 0f); } catch { }
                    try { wolfAnim.SetFloat("sideway_speed", 0f); } catch { }
                }
                else if (Player.m_localPlayer.IsCrouching())
                {
                    try { wolfAnim.SetFloat("forward_speed", 0f); } catch { }
                    try { wolfAnim.SetFloat("sideway_speed", 0f); } catch { }
                }
                else
                {
                    try { wolfAnim.SetFloat("forward_speed", playerAnim.GetFloat("forward_speed")); } catch { }
                    try { wolfAnim.SetFloat("sideway_speed", playerAnim.GetFloat("sideway_speed")); } catch { }
                }

                // 2. Poll combat input (only allow attacks while grounded for stability)
                if (grounded)
                {
                    // The first pressed button wins. The three bites rise in base damage, delay
                    // and lock; for example, attack3 hits for 80 base after 0.4 s and locks input
                    // for 1.0 s.
                    if (FenrirInput.AttackDown(0))
                    {
                        StartCoroutine(WolfAttackRoutine("attack1", 40f, 0.6f, 0.2f));
                    }
                    else if (FenrirInput.AttackDown(1))
                    {
                        StartCoroutine(WolfAttackRoutine("attack2", 60f, 0.8f, 0.3f));
                    }
                    else if (FenrirInput.AttackDown(2))
                    {
                        StartCoroutine(WolfAttackRoutine("attack3", 80f, 1.0f, 0.4f));
                    }
                }
            }
        }

        private void PlaySFX(params string[] prefabNames) => FenrirNet.PlayFx(prefabNames);

        private System.Collections.IEnumerator WolfAttackRoutine(string triggerName, float baseDamage, float lockDuration, float dmgDelay)
        {
            // Set for the whole lock time. Update ignores input and stops mirroring until the last
            // line of this coroutine clears it.
            isAttacking = true;
            try { wolfAnim.SetFloat("forward_speed", 0f); } catch { }
            try { wolfAnim.SetFloat("sideway_speed", 0f); } catch { }
            FenrirNet.Trigger(wolfAnim, triggerName);

            yield return new WaitForSeconds(dmgDelay);
            FenrirNet.PlayFx("sfx_wolf_attack");
            ExecuteBiteDamage(baseDamage);

            // Example: attack2 deals damage at 0.3 s and then waits 0.8 - 0.3 = 0.5 s more. A
            // delay at or above the lock skips the second wait.
            float remaining = lockDuration - dmgDelay;
            if (remaining > 0)
            {
                yield return new WaitForSeconds(remaining);
            }
            // Resetting the trigger stops a still-pending trigger from replaying the bite after
            // the lock ends.
            wolfAnim.ResetTrigger(triggerName);
            isAttacking = false;
        }

        private void ExecuteBiteDamage(float baseDamage)
        {
            if (Player.m_localPlayer == null) return;
            Vector3 startPos = Player.m_localPlayer.transform.position;
            Vector3 attackSphereCenter = startPos + Player.m_localPlayer.transform.forward * 1.5f + Vector3.up * 0.5f;
            float attackSphereRadius = 2.0f;

            float skillLevel = Player.m_localPlayer.GetSkillLevel(Skills.SkillType.Unarmed);
            // Damage is the flat base plus the Unarmed skill level: attack1 at skill 10 deals 50
            // slash.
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

                    // Each target takes one hit per bite, even when several of its colliders
                    // overlap the sphere.
                    GameObject tObj = (target as MonoBehaviour)?.gameObject;
                    if (tObj != null)
                    {
                        if (hitObjects.Contains(tObj)) continue;
                    }

                    Vector3 targetPos = hit.bounds.center;
                    Vector3 dirTo = (targetPos - startPos).normalized;
                    // Targets must lie within a 70 degree cone from the player's feet to the
                    // collider's bounds centre. A line-of-sight test from 1 m up then passes if
                    // nothing on the four layers blocks it or the blocker is part of the target.
                    if (Vector3.Angle(Player.m_localPlayer.transform.forward, dirTo) < 70f)
                    {
                        if (!Physics.Linecast(startPos + Vector3.up * 1f, targetPos, out RaycastHit blocker, LayerMask.GetMask("Default", "static_solid", "terrain", "piece")) || blocker.collider.GetComponentInParent<IDestructible>() == target)
                        {
                            HitData hitDataObj = new HitData();
                            hitDataObj.m_damage.m_slash = finalDamage;
                            // Lighter knockback than the ulv form's 25.
                            hitDataObj.m_pushForce = 20f;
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
    }
}

using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace FenrirCurseMod
{
	// Shows the form of another player as seen from this client. The form's visual is attached to the
	// player's character, the player's own model is hidden, the animator's movement parameters are
	// mirrored every Update, and fire state is read from the character's ZDO.
	public class FenrirRemoteForm : MonoBehaviour
	{
		private Player m_player;
		private ZNetView m_nview;
		private Transform m_playerVisual;
		private Animator m_playerAnim;

		private GameObject m_formInstance;
		private Animator m_formAnim;
		private string m_form = "";
		/// <summary>
		/// Names of the parameters the form's animator really has. Set calls are limited to these,
		/// so Unity logs no missing-parameter warnings.
		/// </summary>
		private readonly HashSet<string> m_formParams = new HashSet<string>();

		private bool m_fire;                 // broadcast on the ZDO, so all observers carry one flame
		private GameObject m_fireInstance;   // this player's own flame

		private static readonly int OnGround = Animator.StringToHash("onGround");
		private static readonly int InWater = Animator.StringToHash("inWater");
		private static readonly int ForwardSpeed = Animator.StringToHash("forward_speed");
		private static readonly int SidewaySpeed = Animator.StringToHash("sideway_speed");
		private static readonly int Crouching = Animator.StringToHash("crouching");

		private void Awake()
		{
			m_player = GetComponent<Player>();
			m_nview = GetComponent<ZNetView>();
			m_playerVisual = transform.Find("Visual");
			if (m_playerVisual != null)
			{
				m_playerAnim = m_playerVisual.GetComponent<Animator>();
			}
			if (m_nview != null)
			{
				// Registered on every copy; RPC_Anim itself filters by ownership.
				m_nview.Register<string, string>(FenrirNet.RPC_Anim, RPC_Anim);
			}
		}

		// Runs on every copy of a player's character, but only acts on other players as seen from this client.
		private bool IsRemote()
		{
			return m_player != null && m_player != Player.m_localPlayer && m_nview != null && m_nview.IsValid();
		}

		private void Update()
		{
			if (!IsRemote())
			{
				return;
			}

			var zdo = m_nview.GetZDO();
			// A dead player is always shown as human, and an unknown value falls back to human.
			var form = m_player.IsDead() ? "" : zdo.GetString(FenrirNet.FormKey);
			if (!FenrirNet.AllowedForms.Contains(form))
			{
				form = "";
			}

			if (form != m_form)
			{
				ApplyForm(form);
			}

			// Flames are shown only while a form visual exists, even if the ZDO flag is set.
			var fire = m_formInstance != null && zdo.GetBool(FenrirNet.FireKey);
			if (fire != m_fire)
			{
				ApplyFire(fire);
			}

			MirrorMovement();
		}

		private void ApplyForm(string form)
		{
			// Read before m_form is overwritten, so the howl below plays only on a change from
			// human to a form.
			var wasHuman = string.IsNullOrEmpty(m_form);
			m_form = form;
			// Also drops the flame. If the ZDO flag is still set, Update restores it on the next
			// frame for the new form.
			ClearForm();
			if (!m_player.IsDead())
			{
				SpawnPoof();
			}

			if (string.IsNullOrEmpty(form))
			{
				return;
			}

			var prefab = PrefabManager.Cache.GetPrefab<GameObject>(form);
			var visual = prefab != null ? prefab.transform.Find("Visual") : null;
			// m_form already records the form, so a missing prefab or Visual child is not retried
			// until the ZDO value changes.
			if (visual == null)
			{
				return;
			}

			// Only the Visual subtree is copied, so no Character or AI components come with it.
			m_formInstance = Object.Instantiate(visual.gameObject, transform);
			m_formInstance.transform.localPosition = Vector3.zero;
			m_formInstance.transform.localRotation = Quaternion.identity;

			// Presentation only: no animation events and no colliders.
			foreach (var anim in m_formInstance.GetComponentsInChildren<CharacterAnimEvent>(true))
			{
				Object.Destroy(anim);
			}
			foreach (var col in m_formInstance.GetComponentsInChildren<Collider>(true))
			{
				Object.Destroy(col);
			}

			m_formAnim = m_formInstance.GetComponent<Animator>();
			if (m_formAnim == null)
			{
				m_formAnim = m_formInstance.GetComponentInChildren<Animator>();
			}
			if (m_formAnim != null)
			{
				foreach (var param in m_formAnim.parameters)
				{
					m_formParams.Add(param.name);
				}
			}

			// Hide the player's own model while the form is shown.
			if (m_playerVisual != null)
			{
				// Scaled down rather than deactivated, so the player's Visual and Animator stay
				// active for MirrorMovement to read.
				m_playerVisual.localScale = Vector3.one * 0.001f;
			}

			// Howl when taking a form from the untransformed state.
			if (wasHuman && ZNetScene.instance != null)
			{
				GameObject howl = ZNetScene.instance.GetPrefab("sfx_wolf_howl");
				if (howl == null)
				{
					howl = ZNetScene.instance.GetPrefab("sfx_fenring_idle");
				}
				if (howl != null)
				{
					Object.Instantiate(howl, transform.position, Quaternion.identity);
				}
			}
		}

		private void ClearForm()
		{
			ApplyFire(false);
			if (m_formInstance != null)
			{
				Object.Destroy(m_formInstance);
			}
			m_formInstance = null;
			m_formAnim = null;
			m_formParams.Clear();
			if (m_playerVisual != null)
			{
				m_playerVisual.localScale = Vector3.one;
			}
		}

		private void ApplyFire(bool on)
		{
			m_fire = on;
			// The parameter check lets forms without a fire animation still show the flame.
			if (m_formAnim != null && m_formParams.Contains("attack_fire"))
			{
				m_formAnim.SetBool("attack_fire", on);
			}
			if (!on)
			{
				if (m_fireInstance != null)
				{
					Object.Destroy(m_fireInstance);
				}
				m_fireInstance = null;
				return;
			}
			if (m_fireInstance != null || ZNetScene.instance == null)
			{
				return;
			}

			// Visual only, fx_fenring_flames is never instantiated as an actual network object.
			var flames = ZNetScene.instance.GetPrefab("fx_fenring_flames");
			// Prefabs carrying a ZNetView are refused so this local copy never spawns a network
			// object.
			if (flames == null || flames.GetComponent<ZNetView>() != null)
			{
				return;
			}
			m_fireInstance = Object.Instantiate(flames, transform.position + Vector3.up * 1.5f + transform.forward, transform.rotation, transform);
			foreach (var particle in m_fireInstance.GetComponentsInChildren<ParticleSystem>())
			{
				var main = particle.main;
				main.startLifetimeMultiplier *= 1.2f;
			}
		}

		// Mirrors the player's animator parameters onto the form. While crouching or airborne the form idles.
		private void MirrorMovement()
		{
			if (m_formAnim == null || m_playerAnim == null)
			{
				return;
			}
			var onGround = m_playerAnim.GetBool(OnGround);
			// Crouching or airborne gives zero speeds, the same rule the local cultist form
			// follows.
			var idle = !onGround || m_playerAnim.GetBool(Crouching);
			if (m_formParams.Contains("onGround"))
			{
				m_formAnim.SetBool(OnGround, onGround);
			}
			if (m_formParams.Contains("inWater"))
			{
				m_formAnim.SetBool(InWater, m_playerAnim.GetBool(InWater));
			}
			if (m_formParams.Contains("forward_speed"))
			{
				m_formAnim.SetFloat(ForwardSpeed, idle ? 0f : m_playerAnim.GetFloat(ForwardSpeed));
			}
			if (m_formParams.Contains("sideway_speed"))
			{
				m_formAnim.SetFloat(SidewaySpeed, idle ? 0f : m_playerAnim.GetFloat(SidewaySpeed));
			}
		}

		// Poof effects played when the form changes.
		private void SpawnPoof()
		{
			var position = transform.position + Vector3.up;
			var corpse = PrefabManager.Cache.GetPrefab<GameObject>("vfx_corpse_destruction");
			if (corpse != null)
			{
				Object.Instantiate(corpse, position, Quaternion.identity);
			}
			var sparks = PrefabManager.Cache.GetPrefab<GameObject>("vfx_HitSparks");
			if (sparks != null)
			{
				Object.Instantiate(sparks, position, Quaternion.identity);
			}
		}

		// An animation trigger and effect sent by the owner of this character.
		private void RPC_Anim(long sender, string trigger, string fx)
		{
			if (!IsRemote() || m_formInstance == null)
			{
				return;
			}
			// Only the character's owner may trigger animations or effects on its copy.
			if (sender != m_nview.GetZDO().GetOwner())
			{
				return;
			}
			if (!string.IsNullOrEmpty(trigger) && m_formAnim != null && m_formParams.Contains(trigger))
			{
				m_formAnim.SetTrigger(trigger);
			}
			// The effect must be on the allow list and must not be a network prefab.
			if (!string.IsNullOrEmpty(fx) && FenrirNet.IsAllowedFx(fx))
			{
				var effect = PrefabManager.Cache.GetPrefab<GameObject>(fx);
				if (effect != null && effect.GetComponent<ZNetView>() == null)
				{
					Object.Instantiate(effect, transform.position, Quaternion.identity);
				}
			}
		}
	}
}

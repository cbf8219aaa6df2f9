/*
 * Registers a consumable berry, cloned from Raspberry with all food values zeroed, whose consume
 * status effect writes a flag into the local player's custom data. A Harmony postfix on
 * Trader.GetAvailableItems adds the berry to any trader whose name contains "bogwitch". It does so
 * only while the local player has the "EnhancedCurse_Active" flag and lacks the berry flag. The
 * postfix finds the item by name through ObjectDB, so it adds nothing unless Register's item is
 * present there. IsActive and HasEnhancedCurse count a flag as set only when its value is exactly
 * "true".
 */
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace FenrirCurseMod
{
	// A consumable for the Cultist form. Eating a Whiteberry sets WhiteBerry_Active, which gives the
	// form a pale skin.
	public static class FenrirWhiteberry
	{
		public const string ItemName = "Whiteberry";
		public const string FlagKey = "WhiteBerry_Active";
		public const string CultistPrefab = "Fenring_Cultist";
		public const string WhitePrefab = "Fenring_Cultist_Hildir";
		public const int Price = 300;

		public static SE_WhiteBerry berrySE;

		public static bool IsActive(Player player)
		{
			if (player == null)
			{
				return false;
			}
			return player.m_customData.TryGetValue(FlagKey, out var on) && on == "true";
		}

		public static bool HasEnhancedCurse(Player player)
		{
			if (player == null)
			{
				return false;
			}
			return player.m_customData.TryGetValue("EnhancedCurse_Active", out var on) && on == "true";
		}

		public static void Register()
		{
			berrySE = ScriptableObject.CreateInstance<SE_WhiteBerry>();
			berrySE.name = "SE_WhiteBerry";
			berrySE.m_name = ItemName;
			// The effect lasts one second, but the flag it writes in Setup stays in custom data
			// after it ends.
			berrySE.m_ttl = 1f;
			ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(berrySE));

			var berry = new CustomItem(ItemName, "Raspberry");
			if (berry.ItemPrefab != null)
			{
				var item = berry.ItemDrop;
				item.m_itemData.m_shared.m_name = ItemName;
				item.m_itemData.m_shared.m_description = "A pale berry from the swamp. The Cultist form will wear a different skin.";
				item.m_itemData.m_shared.m_food = 0f;
				item.m_itemData.m_shared.m_foodStamina = 0f;
				item.m_itemData.m_shared.m_foodEitr = 0f;
				item.m_itemData.m_shared.m_consumeStatusEffect = berrySE;
			}
			ItemManager.Instance.AddItem(berry);
		}
	}

	public class SE_WhiteBerry : StatusEffect
	{
		public override void Setup(Character character)
		{
			base.Setup(character);
			// Only the local player's data is written; on any other character the effect sets no
			// flag.
			if (character == Player.m_localPlayer)
			{
				Player.m_localPlayer.m_customData[FenrirWhiteberry.FlagKey] = "true";
				Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Your Cultist form turns pale.");
			}
		}
	}

	// Adds the Whiteberry to the Bogwitch's stock for players with the enhanced curse whose white skin
	// is not active yet.
	[HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
	public static class FenrirWhiteberryTraderPatch
	{
		public static void Postfix(Trader __instance, ref System.Collections.Generic.List<Trader.TradeItem> __result)
		{
			if (__result == null || __instance == null || __instance.m_name == null)
			{
				return;
			}
			// The name is lowercased first, so a name such as "$npc_BogWitch" matches.
			if (__instance.m_name.ToLowerInvariant().IndexOf("bogwitch") < 0)
			{
				return;
			}
			var player = Player.m_localPlayer;
			if (!FenrirWhiteberry.HasEnhancedCurse(player) || FenrirWhiteberry.IsActive(player))
			{
				return;
			}
			if (ObjectDB.instance == null)
			{
				return;
			}
			var prefab = ObjectDB.instance.GetItemPrefab(FenrirWhiteberry.ItemName);
			var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
			if (item == null)
			{
				return;
			}
			// Returning early when the berry is already listed keeps repeated calls from adding
			// duplicate entries.
			foreach (var entry in __result)
			{
				if (entry.m_prefab == item)
				{
					return;
				}
			}
			__result.Add(new Trader.TradeItem { m_prefab = item, m_stack = 1, m_price = FenrirWhiteberry.Price });
		}
	}
}

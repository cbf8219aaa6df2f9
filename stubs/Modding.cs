// Stand-ins for BepInEx and Jotunn: the plug-in base class and attributes, and the parts of Jotunn's
// managers and entities that src/ calls, which put the mod's content into the stand-in game. Neither is the real library.
using System;
using System.Linq;
using UnityEngine;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }
}

namespace BepInEx.Configuration
{
    // Placeholder: src/ names this namespace and uses nothing from it.
    public class ConfigFile { }
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        public static void LogInfo(object data) => Console.WriteLine($"[Info] {data}");
        public static void LogWarning(object data) => Console.WriteLine($"[Warning] {data}");
    }
}

namespace Jotunn.Utils
{
    // Placeholder: src/ names this namespace and uses nothing from it.
    public static class AssetUtils { }
}

namespace Jotunn.Extensions
{
    // Placeholder: src/ names this namespace and uses nothing from it.
    public static class ObjectExtension { }
}

namespace Jotunn.Configs
{
    public class RecipeConfig
    {
        public string Item;
        public string CraftingStation;
        public int Amount = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount = 1;
    }
}

namespace Jotunn.Entities
{
    using Jotunn.Configs;

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference = false) { StatusEffect = statusEffect; }
    }

    // A renamed copy of a vanilla prefab.
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        public CustomItem(string name, string basePrefabName)
        {
            var source = Managers.PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName);
            if (source == null) return;
            ItemPrefab = UnityEngine.Object.Clone(source, null, null, null, true);
            ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
        }
    }

    public class CustomRecipe
    {
        public RecipeConfig Config { get; }
        public CustomRecipe(RecipeConfig config) { Config = config; }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        // Raised once the stand-in game has loaded its prefabs.
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        public static class Cache
        {
            // A loaded prefab, custom ones included, or its component T.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                var go = ZNetScene.instance?.GetPrefab(name) ?? ObjectDB.instance?.GetItemPrefab(name);
                if (go == null) return null;
                return go is T asT ? asT : go.GetComponent<T>();
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            ObjectDB.instance.m_StatusEffects.Add(customStatusEffect.StatusEffect);
            return true;
        }

        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemPrefab == null) return false;
            ObjectDB.instance.m_items.Add(customItem.ItemPrefab);
            ZNetScene.instance.m_prefabs.Add(customItem.ItemPrefab);
            return true;
        }

        // Resolves the recipe's names to prefabs and registers it.
        public bool AddRecipe(CustomRecipe customRecipe)
        {
            var config = customRecipe.Config;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + config.Item;
            recipe.m_item = PrefabManager.Cache.GetPrefab<ItemDrop>(config.Item);
            recipe.m_amount = config.Amount;
            recipe.m_craftingStation = PrefabManager.Cache.GetPrefab<CraftingStation>(config.CraftingStation);
            recipe.m_resources = config.Requirements.Select(r => new Piece.Requirement { m_resItem = PrefabManager.Cache.GetPrefab<ItemDrop>(r.Item), m_amount = r.Amount }).ToArray();
            ObjectDB.instance.m_recipes.Add(recipe);
            return true;
        }
    }
}

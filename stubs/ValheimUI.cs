// Stand-in for Valheim's radial menu (Valheim.UI): a ring of elements printed as text, groups that open
// their own ring, and a root config that builds its ring through its private AddEmoteGroup. Not Valheim.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace Valheim.UI
{
    public interface IRadialConfig
    {
        string LocalizedName { get; }
        Sprite Sprite { get; }
        void InitRadialConfig(RadialBase radial);
    }

    public class RadialMenuElement : MonoBehaviour
    {
        public string Name { get; private set; }
        public Func<bool> Interact;
        public Func<bool> CloseOnInteract;
        public Image Icon;

        // A group element: its Interact opens the config's ring.
        public void Init(IRadialConfig config, IRadialConfig back, RadialBase radial)
        {
            Name = config.LocalizedName;
            if (Icon != null) Icon.sprite = config.Sprite;
            Interact = () => { config.InitRadialConfig(radial); return true; };
            CloseOnInteract = () => false;
        }

        internal static RadialMenuElement Emote(string emote)
        {
            var element = Instantiate(RadialData.SO.EmoteElement);
            element.Name = emote;
            // Picking an emote here only prints its name. In the game, the emote element makes the
            // player perform that emote.
            element.Interact = () => { Console.WriteLine($"[emote] {emote}"); return true; };
            element.CloseOnInteract = () => true;
            return element;
        }
    }

    public class RadialData : ScriptableObject
    {
        private static RadialData s_so;
        public RadialMenuElement GroupElement;
        public RadialMenuElement EmoteElement;

        public static RadialData SO => s_so ??= new RadialData { GroupElement = Element("GroupElement", null), EmoteElement = Element("EmoteElement", "emote") };

        static RadialMenuElement Element(string name, string sprite)
        {
            var go = new GameObject(name) { m_isPrefab = true };
            var element = go.AddComponent<RadialMenuElement>();
            var icon = new GameObject("Icon");
            icon.transform.SetParent(go.transform, false);
            element.Icon = icon.AddComponent<Image>();
            element.Icon.sprite = sprite == null ? null : new Sprite { name = sprite };
            return element;
        }
    }

    // Shows a ring; while it is open the player takes no input.
    public class RadialBase : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }
        private List<RadialMenuElement> m_elements = new List<RadialMenuElement>();

        public void Open(IRadialConfig config) => config.InitRadialConfig(this);

        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            m_elements = elements;
            IsOpen = true;
            Console.WriteLine("[radial] " + string.Join(" | ", elements.Select(e =>
                e.Name + (e.Icon != null && e.Icon.gameObject.activeSelf && e.Icon.sprite != null ? $" [{e.Icon.sprite.name}]" : ""))));
        }

        // Chooses the element whose name starts with the label; false if there is none.
        public bool Pick(string label)
        {
            var element = IsOpen ? m_elements.FirstOrDefault(e => e.Name.StartsWith(label, StringComparison.OrdinalIgnoreCase)) : null;
            if (element == null) return false;
            element.Interact?.Invoke();
            if (element.CloseOnInteract != null && element.CloseOnInteract()) Close();
            return true;
        }

        public void Close()
        {
            IsOpen = false;
            Console.WriteLine("[radial] closed");
        }
    }

    public class ValheimRadialConfig : IRadialConfig
    {
        public string LocalizedName => "Radial";
        public Sprite Sprite => null;

        public void InitRadialConfig(RadialBase radial)
        {
            var elements = new List<RadialMenuElement>();
            AddEmoteGroup(radial, elements);
            radial.ConstructRadial(elements);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void AddEmoteGroup(RadialBase radial, List<RadialMenuElement> elements)
        {
            var group = UnityEngine.Object.Instantiate(RadialData.SO.GroupElement);
            group.Init(new EmoteConfig(), this, radial);
            elements.Add(group);
        }

        private class EmoteConfig : IRadialConfig
        {
            public string LocalizedName => "Emotes";
            public Sprite Sprite => null;
            public void InitRadialConfig(RadialBase radial) =>
                radial.ConstructRadial(new[] { "Wave", "Sit", "Point" }.Select(RadialMenuElement.Emote).ToList());
        }
    }
}

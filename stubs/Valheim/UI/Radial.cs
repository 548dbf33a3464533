// Stand-in for the game itself: Valheim.UI's radial (wheel) menu — a menu that a config fills with elements when it opens.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Runtime.CompilerServices;

namespace Valheim.UI
{
    /// <summary>
    /// Open stores a config and has it fill the wheel through ConstructRadial, which destroys the
    /// previous elements and reparents the given ones under the wheel; QueuedClose drops the config
    /// and destroys them too. RadialDataSO.CreateDefault builds an element template whose Icon
    /// child holds the Image that RadialMenuElement.Icon finds.
    /// </summary>
    public interface IRadialConfig
    {
        void InitRadialConfig(RadialBase radial);
    }

    /// <summary>The game's own wheel (emotes and the like); it shows no element here.</summary>
    public class OpenRadialConfig : IRadialConfig
    {
        [MethodImpl(MethodImplOptions.NoInlining)] // patched by name
        public void InitRadialConfig(RadialBase radial)
        {
            radial.ConstructRadial(new List<RadialMenuElement>());
        }
    }

    public class RadialBase : MonoBehaviour
    {
        public IRadialConfig CurrentConfig { get; private set; }
        public bool CanOpen { get; set; } = true;
        public bool ShouldAnimateIn { get; set; }
        public Action<float> OnInteractionDelay { get; set; }

        internal bool IsActive { get; private set; }
        internal readonly List<RadialMenuElement> m_elements = new List<RadialMenuElement>();

        public void Open(IRadialConfig config)
        {
            if (!CanOpen || config == null) return;
            IsActive = true;
            CurrentConfig = config;
            config.InitRadialConfig(this);
        }

        public void ConstructRadial(List<RadialMenuElement> elements)
        {
            ClearElements();
            foreach (RadialMenuElement element in elements)
            {
                element.transform.SetParent(transform, false);
                m_elements.Add(element);
            }
        }

        public void QueuedClose()
        {
            IsActive = false;
            CurrentConfig = null;
            ClearElements();
        }

        private void ClearElements()
        {
            foreach (RadialMenuElement element in m_elements)
                if (element != null)
                    Destroy(element.gameObject);
            m_elements.Clear();
        }
    }

    public class RadialMenuElement : MonoBehaviour
    {
        public string Name { get; private set; } = "";
        public string SubTitle { get; private set; } = "";
        public Func<bool> CloseOnInteract { get; set; }
        public Func<bool> Interact { get; set; }

        /// <summary>The element's icon: the Image on its child.</summary>
        public Image Icon => GetComponentInChildren<Image>(true);
    }

    public class EmoteMapping
    {
        public Emotes Emote;
        public Sprite Sprite;
    }

    public class EmoteMappings : ScriptableObject
    {
        public List<EmoteMapping> m_mappings = new List<EmoteMapping>();

        /// <summary>
        /// An emote with no mapping gets a new mapping with that emote and a null Sprite, so
        /// callers never receive null.
        /// </summary>
        public EmoteMapping GetMapping(Emotes emote) => m_mappings.Find(m => m.Emote == emote) ?? new EmoteMapping { Emote = emote };
    }

    public class RadialDataSO : ScriptableObject
    {
        public RadialMenuElement EmoteElement;
        public EmoteMappings EmoteMappings;

        /// <summary>The game's wheel data: an element template with an icon.</summary>
        internal static RadialDataSO CreateDefault()
        {
            RadialDataSO data = CreateInstance<RadialDataSO>();
            GameObject element = new GameObject("EmoteElement", typeof(RectTransform));
            GameObject icon = new GameObject("Icon", typeof(RectTransform));
            icon.transform.SetParent(element.transform, false);
            icon.AddComponent<Image>();
            data.EmoteElement = element.AddComponent<RadialMenuElement>();
            data.EmoteMappings = CreateInstance<EmoteMappings>();
            return data;
        }
    }

    public class RadialDataInitializer : MonoBehaviour
    {
        private RadialDataSO _dataObject;
    }

    public static class RadialData
    {
        public static RadialDataSO SO { get; private set; }

        public static void Init(RadialDataSO data) => SO = data;
    }
}

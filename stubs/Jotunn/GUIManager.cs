// Stand-in for the Jotunn library: GUIManager builds the UI objects a mod asks for (wood panels, texts, buttons, input
// fields, scroll views) as GameObjects carrying the Unity stand-in's UI components, under the two full-screen GUI roots,
// and counts who blocks the player's input while a window is open. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        private static GUIManager s_instance;
        public static GUIManager Instance => s_instance ??= new GUIManager();

        private static GameObject s_front, s_back;
        private static int s_inputBlocks;

        /// <summary>The full-screen root for a mod's windows, in front of the game's GUI.</summary>
        public static GameObject CustomGUIFront => s_front != null ? s_front : s_front = MakeRoot("CustomGUIFront", 2);

        /// <summary>The full-screen root for a mod's HUD parts, behind the game's GUI.</summary>
        public static GameObject CustomGUIBack => s_back != null ? s_back : s_back = MakeRoot("CustomGUIBack", 0);

        /// <summary>Each window that opens blocks the player's input until it closes; the input comes back when none is left.</summary>
        public static void BlockInput(bool block)
        {
            // Only the count changes here, while Jotunn's BlockInput also keeps the game from
            // taking the player's input while a block is held.
            s_inputBlocks = block ? s_inputBlocks + 1 : Mathf.Max(0, s_inputBlocks - 1);
        }

        private GUIManager()
        {
            GameHooks.Apply();
        }

        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Color ValheimOrange { get; } = new Color(1f, 0.63f, 0.24f, 1f);
        public Color ValheimBeige { get; } = new Color(0.94f, 0.86f, 0.66f, 1f);

        public ColorBlock ValheimScrollbarHandleColorBlock { get; } = new ColorBlock
        {
            normalColor = new Color(0.93f, 0.68f, 0.24f, 1f),
            highlightedColor = new Color(1f, 0.78f, 0.35f, 1f),
            pressedColor = new Color(0.78f, 0.55f, 0.18f, 1f),
            selectedColor = new Color(1f, 0.78f, 0.35f, 1f),
            disabledColor = new Color(0.6f, 0.6f, 0.6f, 0.5f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // The draggable argument is ignored here, while Jotunn adds a drag handler to the
            // panel when it is true.
            GameObject panel = Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>().color = new Color(0.36f, 0.25f, 0.16f, 0.95f);
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Make("Text", parent, anchorMin, anchorMax, position, width, height);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            if (outline) go.AddComponent<Outline>().effectColor = outlineColor;
            if (addContentSizeFitter)
            {
                ContentSizeFitter fitter = go.AddComponent<ContentSizeFitter>();
                fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            }
            return go;
        }

        /// <summary>A button with an Image background and a child "Text" holding its label.</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject go = Make("Button", parent, anchorMin, anchorMax, position, width, height);
            Image background = go.AddComponent<Image>();
            background.color = new Color(0.55f, 0.4f, 0.25f, 1f);
            go.AddComponent<Button>().targetGraphic = background;
            Text label = Stretched("Text", go.transform).AddComponent<Text>();
            label.text = text;
            label.font = AveriaSerifBold;
            label.fontSize = 16;
            label.color = ValheimOrange;
            label.alignment = TextAnchor.MiddleCenter;
            return go;
        }

        /// <summary>An input field with children "Placeholder" (the hint) and "Text" (what is typed).</summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "", int fontSize = 16,
            float width = 0f, float height = 0f)
        {
            GameObject go = Make("InputField", parent, anchorMin, anchorMax, position, width, height);
            Image background = go.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.5f);
            Text placeholder = Stretched("Placeholder", go.transform).AddComponent<Text>();
            placeholder.text = placeholderText;
            placeholder.font = AveriaSerif;
            placeholder.fontSize = fontSize;
            placeholder.fontStyle = FontStyle.Italic;
            placeholder.color = new Color(1f, 1f, 1f, 0.5f);
            Text typed = Stretched("Text", go.transform).AddComponent<Text>();
            typed.font = AveriaSerif;
            typed.fontSize = fontSize;
            typed.supportRichText = false;
            InputField field = go.AddComponent<InputField>();
            field.targetGraphic = background;
            field.textComponent = typed;
            field.placeholder = placeholder;
            field.contentType = contentType;
            return go;
        }

        /// <summary>A scroll view: the returned root holds "Scroll View/Viewport/Content" (rows go under Content) and the scrollbars asked for.</summary>
        public GameObject CreateScrollView(Transform parent, bool showHorizontalScrollbar, bool showVerticalScrollbar, float handleSize,
            float handleDistanceToBorder, ColorBlock handleColors, Color slidingAreaBackgroundColor, float width, float height)
        {
            GameObject root = Make("CustomScrollView", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height);
            GameObject view = Stretched("Scroll View", root.transform);
            view.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            ScrollRect scroll = view.AddComponent<ScrollRect>();
            GameObject viewport = Stretched("Viewport", view.transform);
            viewport.AddComponent<Image>();
            viewport.AddComponent<Mask>().showMaskGraphic = false;
            GameObject content = Make("Content", viewport.transform, new Vector2(0f, 1f), new Vector2(1f, 1f), Vector2.zero, 0f, 0f);
            ((RectTransform)content.transform).pivot = new Vector2(0.5f, 1f);
            scroll.viewport = (RectTransform)viewport.transform;
            scroll.content = (RectTransform)content.transform;
            scroll.horizontal = showHorizontalScrollbar;
            scroll.vertical = showVerticalScrollbar;
            if (showHorizontalScrollbar)
                scroll.horizontalScrollbar = MakeScrollbar("Scrollbar Horizontal", view.transform, Scrollbar.Direction.LeftToRight,
                    new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, handleSize), handleDistanceToBorder, handleColors, slidingAreaBackgroundColor);
            if (showVerticalScrollbar)
                scroll.verticalScrollbar = MakeScrollbar("Scrollbar Vertical", view.transform, Scrollbar.Direction.BottomToTop,
                    new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(handleSize, 0f), handleDistanceToBorder, handleColors, slidingAreaBackgroundColor);
            return root;
        }

        private static Scrollbar MakeScrollbar(string name, Transform parent, Scrollbar.Direction direction, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 size, float border, ColorBlock colors, Color background)
        {
            GameObject go = Make(name, parent, anchorMin, anchorMax, Vector2.zero, size.x, size.y);
            go.AddComponent<Image>().color = background;
            GameObject area = Stretched("Sliding Area", go.transform);
            ((RectTransform)area.transform).sizeDelta = new Vector2(-2f * border, -2f * border);
            GameObject handle = Stretched("Handle", area.transform);
            Image handleImage = handle.AddComponent<Image>();
            Scrollbar bar = go.AddComponent<Scrollbar>();
            bar.direction = direction;
            bar.handleRect = (RectTransform)handle.transform;
            bar.targetGraphic = handleImage;
            bar.colors = colors;
            return bar;
        }

        private static GameObject MakeRoot(string name, int sortingOrder)
        {
            var root = new GameObject(name, typeof(RectTransform));
            Object.DontDestroyOnLoad(root);
            var rect = (RectTransform)root.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = new Vector2(1920f, 1080f);
            Canvas canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            root.AddComponent<GraphicRaycaster>();
            return root;
        }

        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = (RectTransform)go.transform;
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        /// <summary>A child that fills its parent.</summary>
        private static GameObject Stretched(string name, Transform parent) =>
            Make(name, parent, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
    }
}

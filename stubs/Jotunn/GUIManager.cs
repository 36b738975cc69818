// Plain stand-in for Jotunn's GUIManager, written from the plug-in's calls: the front canvas, the
// game's fonts, colours and sprites (blank placeholders), and the panel, text and button makers,
// which build GameObjects with uGUI components whose values can be read back.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        private static GUIManager _instance;
        private readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

        public static GUIManager Instance => _instance ??= new GUIManager();

        /// <summary>The canvas custom panels go on, in front of the game's own.</summary>
        public static GameObject CustomGUIFront { get; private set; }

        public static event Action OnCustomGUIAvailable;

        /// <summary>Whether the game's own input is blocked by a panel.</summary>
        public static bool InputBlocked { get; private set; }

        public Font AveriaSerif { get; } = new Font("AveriaSerifLibre-Regular");
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");
        public Font Norse { get; } = new Font("Norse");
        public Font NorseBold { get; } = new Font("Norsebold");
        public Color ValheimOrange { get; } = new Color(1f, 0.631f, 0.235f);
        public Color ValheimYellow { get; } = new Color(1f, 0.82f, 0f);

        public ColorBlock ValheimButtonColorBlock { get; } = new ColorBlock
        {
            normalColor = new Color(0.824f, 0.824f, 0.824f),
            highlightedColor = Color.white,
            pressedColor = new Color(0.537f, 0.556f, 0.556f),
            selectedColor = Color.white,
            disabledColor = new Color(0.566f, 0.566f, 0.566f, 0.502f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };

        /// <summary>The game's GUI is up: the front canvas is made and the plug-ins are told.</summary>
        public static void GuiAvailable()
        {
            if (CustomGUIFront == null)
            {
                CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas));
                var rect = CustomGUIFront.GetComponent<RectTransform>();
                rect.anchorMin = rect.anchorMax = Vector2.zero;
                rect.sizeDelta = new Vector2(Screen.width, Screen.height);
                if (EventSystem.current == null) new GameObject("EventSystem", typeof(EventSystem));
            }
            OnCustomGUIAvailable?.Invoke();
        }

        public static void BlockInput(bool block) => InputBlocked = block;

        /// <summary>A sprite of the game's by name; the art is a blank placeholder.</summary>
        public Sprite GetSprite(string spriteName)
        {
            if (!_sprites.TryGetValue(spriteName, out var sprite))
            {
                sprite = Sprite.Create(new Texture2D(1, 1, TextureFormat.RGBA32, false), new Rect(0f, 0f, 1f, 1f), Vector2.zero);
                sprite.name = spriteName;
                _sprites[spriteName] = sprite;
            }
            return sprite;
        }

        private static GameObject Place(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rect = go.GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // The draggable argument is ignored in this stub, so the panel cannot be moved; in
            // Jotunn a draggable panel also gets a DragWindowCntrl component that lets the player
            // drag it with the mouse.
            var panel = Place("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>().sprite = GetSprite("woodpanel_trophys");
            return panel;
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            // The outline, outlineColor and addContentSizeFitter arguments are ignored in this
            // stub, unlike Jotunn, which adds an Outline component in outlineColor when outline is
            // set and a ContentSizeFitter when one is asked for.
            var go = Place("Text", parent, anchorMin, anchorMax, position, width, height);
            var t = go.AddComponent<Text>();
            t.text = text;
            t.font = font;
            t.fontSize = fontSize;
            t.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            var go = Place("Button", parent, anchorMin, anchorMax, position, width, height);
            var image = go.AddComponent<Image>();
            image.sprite = GetSprite("button");
            var button = go.AddComponent<Button>();
            button.targetGraphic = image;
            button.colors = ValheimButtonColorBlock;
            CreateText(text, go.transform, Vector2.zero, Vector2.one, Vector2.zero, AveriaSerifBold, 16, Color.white,
                false, Color.black, 0f, 0f, false).GetComponent<Text>().alignment = TextAnchor.MiddleCenter;
            return go;
        }
    }
}

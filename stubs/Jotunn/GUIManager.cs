// Stand-in for Jotunn: the GUI manager - the host's canvas, input blocking, fonts and simple UI builders.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public class GUIManager
    {
        public static GUIManager Instance { get; } = new();

        /// <summary>
        /// Always false here, whereas Jotunn reports true when running headless, as on a dedicated
        /// server.
        /// </summary>
        public static bool IsHeadless() => false;

        // The canvas object the host makes; menus are built under it.
        public static GameObject CustomGUIFront { get; set; }

        public static bool InputBlocked { get; private set; }
        public static void BlockInput(bool block) => InputBlocked = block;

        private readonly Dictionary<string, Sprite> sprites = new();

        public Font AveriaSerif { get; } = new("AveriaSerif");
        public Font AveriaSerifBold { get; } = new("AveriaSerifBold");
        public Color ValheimBeige => new(0.93f, 0.85f, 0.69f, 1f);

        // A blank sprite per name.
        public Sprite GetSprite(string name)
        {
            // Any name yields a blank sprite cached under that name, whereas Jotunn looks the name
            // up among the game's sprites and gives null when it is unknown.
            if (!sprites.TryGetValue(name, out Sprite sprite) || !sprite)
                sprites[name] = sprite = new Sprite { name = name };
            return sprite;
        }

        /// <summary>
        /// The draggable argument is ignored, whereas Jotunn adds a drag handler to the panel when
        /// it is true.
        /// </summary>
        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, bool draggable)
        {
            GameObject panel = Make("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
            Image image = panel.GetComponent<Image>();
            image.sprite = GetSprite("woodpanel");
            image.type = Image.Type.Sliced;
            return panel;
        }

        // Outline and content size fitting are not drawn by the stand-in engine, so they are left out.
        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            GameObject label = Make("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Label(label.GetComponent<Text>(), text, font, fontSize, color);
            return label;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height)
        {
            GameObject button = Make("Button", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            Image image = button.GetComponent<Image>();
            image.sprite = GetSprite("button");
            button.GetComponent<Button>().targetGraphic = image;
            Text label = Fill("Text", button.transform, typeof(Text)).GetComponent<Text>();
            Label(label, text, AveriaSerifBold, 16, ValheimBeige).alignment = TextAnchor.MiddleCenter;
            return button;
        }

        // The placeholder and typed-text children are not drawn by the stand-in engine, so they are left out.
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType, string placeholderText, int fontSize, float width, float height)
        {
            GameObject field = Make("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            InputField input = field.GetComponent<InputField>();
            input.targetGraphic = field.GetComponent<Image>();
            input.contentType = contentType;
            return field;
        }

        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            int fontSize, float width, float height)
        {
            GameObject drop = Make("Dropdown", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Dropdown));
            Dropdown dropdown = drop.GetComponent<Dropdown>();
            dropdown.targetGraphic = drop.GetComponent<Image>();
            Text caption = Fill("Label", drop.transform, typeof(Text)).GetComponent<Text>();
            Label(caption, "", AveriaSerif, fontSize, Color.white);
            dropdown.captionText = caption;
            return drop;
        }

        private static Text Label(Text label, string text, Font font, int fontSize, Color color)
        {
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;
            return label;
        }

        // A UI object on layer 5 under parent, at the given anchors, position and size.
        private static GameObject Make(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width, float height, params Type[] components)
        {
            var types = new List<Type> { typeof(RectTransform) };
            types.AddRange(components);
            var ui = new GameObject(name, types.ToArray()) { layer = 5 };
            ui.transform.SetParent(parent, false);
            RectTransform rect = ui.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return ui;
        }

        // A child that fills its parent.
        private static GameObject Fill(string name, Transform parent, params Type[] components) =>
            Make(name, parent, Vector2.zero, Vector2.one, Vector2.zero, 0, 0, components);
    }
}

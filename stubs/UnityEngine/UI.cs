// Stand-in for the engine: the UI components (graphics, text, buttons, fields, dropdowns, scrolling, masks).
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Mostly holds UI settings as plain fields. Only Button presses, InputField and Dropdown value
    /// changes with their events, and Graphic.Rebuild collecting a subclass's mesh actually act.
    /// </summary>
    public sealed class Canvas : Behaviour { }
}

namespace UnityEngine.UI
{
    // Base of every UI component: it lives on a RectTransform.
    public abstract class UIBehaviour : MonoBehaviour
    {
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class VertexHelper
    {
        readonly List<Vector3> positions = new List<Vector3>();
        readonly List<int> indices = new List<int>();

        public int currentVertCount => positions.Count;
        public int currentIndexCount => indices.Count;

        public void Clear() { positions.Clear(); indices.Clear(); }

        /// <summary>
        /// Colour and uv0 are ignored and only the position is kept, unlike Unity's VertexHelper,
        /// which stores both for each vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color color, Vector2 uv0) => positions.Add(position);

        public void AddTriangle(int idx0, int idx1, int idx2) => indices.AddRange(new[] { idx0, idx1, idx2 });
    }

    public abstract class Graphic : UIBehaviour
    {
        public Color color;
        public bool raycastTarget;

        /// <summary>
        /// Always the plain rect in this stub; Unity snaps it to pixels on a pixel-perfect
        /// screen-space canvas.
        /// </summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;

        // Fills the mesh this graphic draws; Rebuild runs it for whoever draws (here the host's screen).
        protected virtual void OnPopulateMesh(VertexHelper vh) { }

        public VertexHelper Rebuild()
        {
            var mesh = new VertexHelper();
            OnPopulateMesh(mesh);
            return mesh;
        }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Sliced }
        public Sprite sprite;
        public Type type;
        public bool preserveAspect;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public bool resizeTextForBestFit;
        public int resizeTextMinSize;
        public int resizeTextMaxSize;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public sealed class Mask : UIBehaviour
    {
        public bool showMaskGraphic;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float fadeDuration;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;
        public ColorBlock colors;
        public Graphic targetGraphic;

        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();

        // What a click does: nothing unless the button can be pressed.
        public void Press()
        {
            if (IsInteractable()) onClick.Invoke();
        }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard }

        string value = "";
        public ContentType contentType;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();

        public string text
        {
            get => value;
            set
            {
                string v = value ?? "";
                if (v == this.value) return;
                this.value = v;
                onValueChanged.Invoke(v);
            }
        }
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public string text;
            public OptionData(string text) => this.text = text;
        }

        int current;
        public List<OptionData> options = new List<OptionData>();
        public Text captionText;
        public UnityEvent<int> onValueChanged = new UnityEvent<int>();

        public int value
        {
            get => current;
            set
            {
                int v = Clamp(value);
                if (v == current) return;
                current = v;
                RefreshShownValue();
                onValueChanged.Invoke(v);
            }
        }

        public void SetValueWithoutNotify(int v)
        {
            current = Clamp(v);
            RefreshShownValue();
        }

        int Clamp(int v) => Math.Clamp(v, 0, Math.Max(0, options.Count - 1));

        void RefreshShownValue()
        {
            if (captionText != null) captionText.text = current < options.Count ? options[current].text : "";
        }

        public void AddOptions(List<string> texts)
        {
            foreach (var t in texts) options.Add(new OptionData(t));
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            current = 0;
            RefreshShownValue();
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { BottomToTop }
        public RectTransform handleRect;
        public Direction direction;
    }

    // The stand-in does not scroll: its settings are only kept.
    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Clamped }
        public enum ScrollbarVisibility { Permanent }

        public RectTransform content;
        public RectTransform viewport;
        public bool horizontal;
        public bool vertical;
        public MovementType movementType;
        public float scrollSensitivity;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public float verticalNormalizedPosition;

        public void StopMovement() { }
    }
}

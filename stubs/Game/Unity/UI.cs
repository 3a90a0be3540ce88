// Stand-in for the Unity engine's UI toolkit (UnityEngine.UI) and for TextMesh Pro: components hold their settings;
// a button's click listeners run when the host clicks it by its text.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// Built from sizeDelta and pivot alone; Unity's rect also depends on the anchors.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        // Corners in world space, clockwise from the bottom left.
        public void GetWorldCorners(Vector3[] corners)
        {
            // Rotation and scale are ignored; Unity transforms the corners by the full transform.
            var r = rect; var p = position;
            corners[0] = p + new Vector3(r.xMin, r.yMin, 0);
            corners[1] = p + new Vector3(r.xMin, r.yMax, 0);
            corners[2] = p + new Vector3(r.xMax, r.yMax, 0);
            corners[3] = p + new Vector3(r.xMax, r.yMin, 0);
        }
    }

    public class Canvas : Behaviour
    {
        /// <summary>
        /// Empty, as are the LayoutRebuilder calls below: no layout is computed, so sizes and
        /// positions stay as they were set.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public class Sprite : Object { }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action call) => listeners.Add(call);
        public void RemoveListener(Action call) => listeners.Remove(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public float fillAmount { get; set; } = 1;
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
    }

    public class Selectable : Behaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// Defaults to an all-zero block here; Unity starts a selectable with its default color
        /// block.
        /// </summary>
        public ColorBlock colors { get; set; }
        public Navigation navigation { get; set; }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        /// <summary>The text the player reads on the button: its label children, joined.</summary>
        public string Text => string.Join(" ", GetComponentsInChildren<TMPro.TextMeshProUGUI>(false).Where(t => t.enabled).Select(t => t.text).Where(t => !string.IsNullOrEmpty(t)));
        /// <summary>Clicks the first interactable, visible button whose text is this label (its lines joined by " / ", as
        /// the screen shows them); false when none.</summary>
        public static bool Click(string label)
        {
            var button = Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.isActiveAndEnabled && b.interactable &&
                string.Equals(GuiScreen.Strip(b.Text).Replace("\n", " / "), label.Trim(), StringComparison.OrdinalIgnoreCase));
            if (button == null) return false;
            button.onClick.Invoke();
            return true;
        }
    }

    public class LayoutElement : Behaviour
    {
        public float minHeight { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
        public float minWidth { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public bool ignoreLayout { get; set; }
    }
    public class LayoutGroup : Behaviour { }
    public class HorizontalOrVerticalLayoutGroup : LayoutGroup { public float spacing { get; set; } }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class ContentSizeFitter : Behaviour { }
    public static class LayoutRebuilder
    {
        public static void MarkLayoutForRebuild(RectTransform rect) { }
        public static void ForceRebuildLayoutImmediate(RectTransform rect) { }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100 }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }
    public class TMP_FontAsset : UnityEngine.Object { }

    public class TextMeshProUGUI : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public UnityEngine.Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 14;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public UnityEngine.Vector4 margin { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        // Width from a fixed glyph width; height grows by line when the width wraps it.
        public UnityEngine.Vector2 GetPreferredValues(string value, float width, float height)
        {
            // Unity measures the text with its font; here each character is half the font size
            // wide, and the height argument is ignored.
            float glyph = fontSize * 0.5f, natural = (value ?? "").Length * glyph;
            int lines = width > 0 && width < float.PositiveInfinity && enableWordWrapping ? Math.Max(1, (int)Math.Ceiling(natural / width)) : 1;
            return new UnityEngine.Vector2(Math.Min(natural, width), lines * fontSize * 1.2f);
        }
    }
}

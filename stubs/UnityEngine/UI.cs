// Stand-in for the engine's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems): widgets keep
// their values and run their listeners; nothing is laid out on a screen or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A rectangle placed by its anchors in its parent's rectangle; sizes are computed as the engine does.</summary>
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private Vector2 ParentSize => parent is RectTransform rect ? rect.rect.size : Vector2.zero;

        public Rect rect
        {
            get
            {
                var stretch = anchorMax - anchorMin;
                var size = sizeDelta + new Vector2(stretch.x * ParentSize.x, stretch.y * ParentSize.y);
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var stretch = anchorMax - anchorMin;
            sizeDelta = axis == Axis.Horizontal
                ? new Vector2(size - stretch.x * ParentSize.x, sizeDelta.y)
                : new Vector2(sizeDelta.x, size - stretch.y * ParentSize.y);
        }

        /// <summary>
        /// Corners are the position plus the rect offsets, with rotation and scale ignored, unlike
        /// Unity, which applies the whole transform.
        /// </summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = position + new Vector3(r.xMin, r.yMin);
            corners[1] = position + new Vector3(r.xMin, r.yMax);
            corners[2] = position + new Vector3(r.xMax, r.yMax);
            corners[3] = position + new Vector3(r.xMax, r.yMin);
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the screen point is compared with the rectangle around the
        /// transform's position as if both were in one space, unlike Unity, which projects the
        /// point through the camera.
        /// </summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            var r = rect.rect;
            var local = screenPoint - (Vector2)rect.position;
            return local.x >= r.xMin && local.x <= r.xMax && local.y >= r.yMin && local.y <= r.yMax;
        }
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum KeyCode { Escape = 27, Return = 13, KeypadEnter = 271 }

    public class Font : Object
    {
    }

    /// <summary>The keys and buttons pressed this frame; the host sets them.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> keysDown = new();
        public static readonly HashSet<int> mouseButtonsUp = new();
        public static Vector3 mousePosition { get; set; }
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        public static bool GetMouseButtonUp(int button) => mouseButtonsUp.Contains(button);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T0 arg0) { foreach (var call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public static Material defaultGraphicMaterial { get; } = new(Shader.Find("UI/Default"));
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new();
    }

    /// <summary>Setting text runs the change listeners; SetTextWithoutNotify does not.</summary>
    public class InputField : Selectable
    {
        public enum ContentType { Standard, IntegerNumber }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public class EndEditEvent : UnityEvent<string>
        {
        }

        private string value = "";
        public string text
        {
            get => value;
            set
            {
                // The change listeners run on every set, even when the text stays the same, unlike
                // Unity's InputField, which returns early when the new text equals the old.
                SetTextWithoutNotify(value);
                onValueChanged.Invoke(this.value);
            }
        }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public OnChangeEvent onValueChanged { get; set; } = new();
        public EndEditEvent onEndEdit { get; set; } = new();
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public bool wasCanceled { get; set; }

        public void SetTextWithoutNotify(string input)
        {
            value = input ?? "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (textComponent != null) textComponent.text = value;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Camera pressEventCamera { get; set; }
    }

    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    public class EventTrigger : MonoBehaviour
    {
    }
}

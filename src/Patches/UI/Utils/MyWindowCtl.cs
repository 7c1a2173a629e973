/*
 * Builds the plug-in's windows and the small UI pieces they use. CreateWindow places a new
 * inactive object under the game's in-game window layer, gives it a title text child, adds the
 * window component, records it and calls _Create on it. OpenWindow later calls _Open and brings
 * the window to the front. After every UIGame._OnUpdate, the Harmony postfix calls _Update on each
 * recorded window. The Util extensions place a rectangle either from its parent's top-left corner
 * or stretched inside four margins.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectOrbitalRing.Patches.UI.Utils
{
    /// <summary>
    /// The plug-in's own windows: made once under the game's window layer with a title, opened on demand,
    /// and updated with the game's UI each frame.
    /// </summary>
    [HarmonyPatch]
    internal static class MyWindowCtl
    {
        /// <summary>
        /// GetTitleText finds the title child by this object name.
        /// </summary>
        private const string TitleName = "panel-title";
        /// <summary>
        /// Every window CreateWindow has made, in creation order; nothing in this file removes one.
        /// </summary>
        private static readonly List<ManualBehaviour> windows = new();

        internal static T CreateWindow<T>(string name, string title) where T : ManualBehaviour, new()
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new RectTransform's local values instead of preserving its
            // world position.
            gameObject.transform.SetParent(GameObject.Find("UI Root/Overlay Canvas/In Game/Windows").transform, false);
            var titleText = new GameObject(TitleName, typeof(RectTransform)).AddComponent<Text>();
            titleText.text = title;
            titleText.NormalizeRectWithTopLeft(top: 12, left: 30, parent: gameObject.transform);
            // The object is deactivated before the window component is added, so Unity holds back
            // that component's Awake and OnEnable until the object is activated.
            gameObject.SetActive(false);
            var window = gameObject.AddComponent<T>();
            windows.Add(window);
            // _Create runs after the title child exists, so it can already find the title by
            // TitleName.
            window._Create();
            return window;
        }

        internal static void OpenWindow(ManualBehaviour window)
        {
            window._Open();
            // Unity clamps an index past the end to the last place, and the last sibling is drawn
            // above the other windows.
            window.transform.SetSiblingIndex(int.MaxValue);
        }

        internal static RectTransform GetRectTransform(ManualBehaviour window) => (RectTransform)window.transform;

        internal static Text GetTitleText(ManualBehaviour window) => window.transform.Find(TitleName)?.GetComponent<Text>();

        [HarmonyPostfix, HarmonyPatch(typeof(UIGame), nameof(UIGame._OnUpdate))]
        private static void UpdateWindows()
        {
            foreach (var window in windows) window._Update();
        }
    }

    internal static class Util
    {
        /// <summary>A button with a "Text" child holding its label.</summary>
        internal static UIButton CreateButton(string label, float width, float height)
        {
            // The button has no parent here; the caller places it, for example with one of the
            // Normalize methods below.
            var rect = new GameObject("button", typeof(RectTransform)).GetComponent<RectTransform>();
            rect.sizeDelta = new Vector2(width, height);
            var button = rect.gameObject.AddComponent<UIButton>();
            button.button = rect.gameObject.AddComponent<Button>();
            var text = new GameObject("Text", typeof(RectTransform)).AddComponent<Text>();
            text.text = label;
            // Zero margins stretch the label over the whole button.
            text.NormalizeRectWithMargin(top: 0, left: 0, bottom: 0, right: 0, parent: rect);
            return button;
        }

        /// <summary>An icon button with its tip: the button and its icon image.</summary>
        internal static void CreateSignalIcon(string tipTitle, string tipText, out UIButton button, out Image icon)
        {
            var rect = new GameObject("signal-icon", typeof(RectTransform)).GetComponent<RectTransform>();
            icon = rect.gameObject.AddComponent<Image>();
            button = rect.gameObject.AddComponent<UIButton>();
            button.button = rect.gameObject.AddComponent<Button>();
            button.tips.tipTitle = tipTitle;
            button.tips.tipText = tipText;
        }

        /// <summary>Anchors the rectangle at its parent's top-left corner, at left and top from it.</summary>
        internal static RectTransform NormalizeRectWithTopLeft(this Component component, float top, float left, Transform parent = null)
        {
            var rect = (RectTransform)component.transform;
            if (parent != null) rect.SetParent(parent, false);
            // With anchors and pivot at (0, 1), anchoredPosition is an offset from the parent's
            // top-left corner. Because y grows upward, top is negated: top 12 and left 30 give
            // (30, -12).
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(left, -top);
            return rect;
        }

        /// <summary>Stretches the rectangle over its parent, inset by the four margins.</summary>
        internal static RectTransform NormalizeRectWithMargin(this Component component, float top, float left, float bottom, float right, Transform parent = null)
        {
            var rect = (RectTransform)component.transform;
            if (parent != null) rect.SetParent(parent, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            // With anchors spanning the parent, sizeDelta is the growth beyond the parent's size,
            // so negative margins shrink the rectangle. For left 10 and right 30, the width is the
            // parent's minus 40 and the x offset is -10, so the rectangle runs from 10 to 30 short
            // of the right edge.
            rect.sizeDelta = new Vector2(-(left + right), -(top + bottom));
            rect.anchoredPosition = new Vector2((left - right) / 2, (bottom - top) / 2);
            return rect;
        }
    }
}

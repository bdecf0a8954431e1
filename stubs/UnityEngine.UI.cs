// Stand-in for Unity's immediate-mode GUI, uGUI, TextMeshPro and the Input System package
// (UnityEngine.IMGUIModule, UnityEngine.UI, Unity.TextMeshPro, Unity.InputSystem); not the real
// engine. GUI calls are recorded each frame (GUI.Drawn); UI components keep their settings.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// GUI.BeginFrame empties GUI.Drawn and resets GUI.color before each frame's draws are
    /// appended, so a reader only ever sees the current frame; the other types just hold what a
    /// host sets.
    /// </summary>
    public enum EventType { Layout = 8, Repaint = 7 }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4, LowerRight = 8 }
    public enum FontStyle { Normal, Bold }
    public enum RenderMode { ScreenSpaceOverlay }

    public sealed class Event
    {
        public EventType type;
        public static Event current { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Unlike Unity, where Screen.width and height are read-only and report the display, these
        /// start at 1920 by 1080 and can be set.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            fontSize = other.fontSize;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = Color.white } };
    }

    // One thing GUI drew this frame: a texture (text null) or a label.
    public sealed class GUIDrawing
    {
        public Rect rect;
        public Color color;
        public string text;
        public Texture texture;
    }

    public static class GUI
    {
        public static readonly List<GUIDrawing> Drawn = new List<GUIDrawing>();
        public static Color color = Color.white;
        public static Matrix4x4 matrix;
        public static GUISkin skin { get; } = new GUISkin();

        public static void DrawTexture(Rect position, Texture image) =>
            Drawn.Add(new GUIDrawing { rect = position, color = color, texture = image });

        /// <summary>
        /// Unlike Unity, where GUI.color also tints label text, this stub records only the style's
        /// text colour.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) =>
            Drawn.Add(new GUIDrawing { rect = position, color = style.normal.textColor, text = text });

        internal static void BeginFrame()
        {
            Drawn.Clear();
            color = Color.white;
            matrix = default;
        }
    }

    public static class GUIUtility
    {
        // The GUI matrix is not applied to the recorded rects.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, Right = 516 }

    public sealed class TMP_FontAsset : Object { }

    public class TextMeshProUGUI : Behaviour
    {
        public string text = string.Empty;
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public bool enableWordWrapping = true;
        public bool richText = true;
        public bool raycastTarget = true;
        public Color color = Color.white;
        public float alpha { get => color.a; set => color.a = value; }
        public RectTransform rectTransform => transform as RectTransform;
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    public enum Key
    {
        None, Tab, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public sealed class Keyboard
    {
        readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl this[Key key] => _keys.TryGetValue(key, out var k) ? k : _keys[key] = new KeyControl();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    // The host presses and releases a key by setting isPressed.
    public sealed class KeyControl
    {
        public bool isPressed { get; set; }
    }
}

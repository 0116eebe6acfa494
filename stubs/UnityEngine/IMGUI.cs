// Stand-in for Unity's engine: IMGUI (Event, GUI, GUIUtility, styles, skins, content, fonts).
// Controls answer the current event as Unity's do; drawing does nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12, TouchDown = 30, TouchUp = 31, TouchMove = 32 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter }
    public enum TextAlignment { Left, Center }
    public enum TextClipping { Overflow, Clip }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public sealed class Event
    {
        public static Event current { get; set; }
        internal Vector2 rawMouse;
        public EventType type { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public Vector2 delta { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        // In the current GUI space: GUI.matrix and the open groups apply, as in Unity.
        public Vector2 mousePosition { get => GUI.ToLocal(rawMouse); set => rawMouse = GUI.ToScreen(value); }
        public void Use() => type = EventType.Used;
        // While a control holds hotControl, other controls see its mouse events as Ignore.
        public EventType GetTypeForControl(int controlID)
        {
            if (GUIUtility.hotControl == 0) return type;
            return type switch
            {
                EventType.MouseDown or EventType.MouseUp or EventType.MouseMove or EventType.MouseDrag or EventType.TouchDown or EventType.TouchUp or EventType.TouchMove
                    => GUIUtility.hotControl == controlID ? type : EventType.Ignore,
                EventType.KeyDown or EventType.KeyUp
                    => GUIUtility.hotControl == controlID || GUIUtility.keyboardControl == controlID ? type : EventType.Ignore,
                _ => type,
            };
        }
        // Input System positions count from the bottom-left; GUI positions from the top-left.
        internal static Vector2 ToGui(Vector2 screen) => new(screen.x, Screen.height - screen.y);
    }

    public static class GUIUtility
    {
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        internal static int idBase, idCount, nextBase;
        internal static readonly Dictionary<MonoBehaviour, int> bases = new();
        internal static string nextName, focusRequest;
        internal static readonly Dictionary<string, int> named = new();
        public static int GetControlID(FocusType focus) => GetControlID(focus, default);
        // Ids count up within one OnGUI call, so a control keeps its id from event to event.
        public static int GetControlID(FocusType focus, Rect position)
        {
            var id = idBase + ++idCount;
            if (nextName != null)
            {
                named[nextName] = id;
                if (focusRequest == nextName) { keyboardControl = id; focusRequest = null; }
                nextName = null;
            }
            return id;
        }
        internal static void Begin(MonoBehaviour owner)
        {
            if (!bases.TryGetValue(owner, out idBase)) bases[owner] = idBase = (nextBase += 1 << 16);
            idCount = 0;
        }
    }

    public static class GUI
    {
        struct Clip { public Vector2 origin; public Rect visible; }
        static readonly Stack<Clip> clips = new();
        static Clip top = Whole;
        static Clip Whole => new() { visible = new Rect(-1e9f, -1e9f, 2e9f, 2e9f) };
        static Matrix4x4 m = Matrix4x4.identity, inverse = Matrix4x4.identity;
        static GUISkin skinField, defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Matrix4x4 matrix { get => m; set { m = value; inverse = value.inverse; } }
        public static GUISkin skin { get => skinField ??= DefaultSkin; set => skinField = value; }
        static GUISkin DefaultSkin => defaultSkin ??= GUISkin.CreateDefault();

        internal static Vector2 ToLocal(Vector2 raw) => (Vector2)inverse.MultiplyPoint3x4(raw) - top.origin;
        internal static Vector2 ToScreen(Vector2 local) => m.MultiplyPoint3x4(local + top.origin);
        static bool Hit(Rect rect)
        {
            var e = Event.current;
            return rect.Contains(e.mousePosition) && top.visible.Contains((Vector2)inverse.MultiplyPoint3x4(e.rawMouse));
        }

        // Sends one event to every OnGUI, each call starting from a fresh GUI state.
        internal static void Dispatch(Event e)
        {
            var wasMouseUp = e.type == EventType.MouseUp;
            if (e.type is EventType.Layout or EventType.Repaint) e.rawMouse = Event.ToGui(InputSystem.Mouse.current.position.value);
            Event.current = e;
            foreach (var mb in PlayerLoopHost.WithOnGui())
            {
                matrix = Matrix4x4.identity; color = backgroundColor = Color.white; enabled = true; changed = false;
                skinField = null; clips.Clear(); top = Whole;
                GUIUtility.Begin(mb);
                World.Call(mb, World.For(mb).OnGUI);
            }
            if (wasMouseUp) GUIUtility.hotControl = 0;
            Event.current = null;
        }

        public static void BeginGroup(Rect position)
        {
            clips.Push(top);
            var origin = top.origin + position.position;
            top = new Clip { origin = origin, visible = Intersect(top.visible, new Rect(origin, position.size)) };
        }
        public static void EndGroup() { if (clips.Count > 0) top = clips.Pop(); }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false);
        /// <summary>
        /// The two alwaysShow flags are ignored and no scrollbars exist here, so only the wheel
        /// moves the view. In Unity, the scroll view also has bars that can be dragged.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && Hit(position))
            {
                scrollPosition += e.delta * 20f;
                scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - position.width));
                scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0, Math.Max(0, viewRect.height - position.height));
                e.Use();
            }
            clips.Push(top);
            var corner = top.origin + position.position;
            top = new Clip { origin = corner - scrollPosition, visible = Intersect(top.visible, new Rect(corner, position.size)) };
            return scrollPosition;
        }
        public static void EndScrollView() => EndGroup();
        static Rect Intersect(Rect a, Rect b) => Rect.MinMaxRect(Math.Max(a.xMin, b.xMin), Math.Max(a.yMin, b.yMin), Math.Max(Math.Max(a.xMin, b.xMin), Math.Min(a.xMax, b.xMax)), Math.Max(Math.Max(a.yMin, b.yMin), Math.Min(a.yMax, b.yMax)));

        public static void Label(Rect position, GUIContent content) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { }

        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        // A press inside takes hotControl; the release over the button, while it holds it, clicks.
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            var id = GUIUtility.GetControlID(FocusType.Passive, position);
            var e = Event.current;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && Hit(position)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) break;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    return enabled && Hit(position);
            }
            return false;
        }

        public static void SetNextControlName(string name) => GUIUtility.nextName = name;
        public static void FocusControl(string name)
        {
            if (name == null) { GUIUtility.keyboardControl = 0; return; }
            GUIUtility.focusRequest = name;
            if (GUIUtility.named.TryGetValue(name, out var id)) GUIUtility.keyboardControl = id;
        }
        /// <summary>
        /// Edits only at the end of the text: typing appends and Backspace drops the last
        /// character. Unlike Unity's text field, there is no caret, selection or arrow-key movement
        /// here.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            var id = GUIUtility.GetControlID(FocusType.Keyboard, position);
            var e = Event.current;
            text ??= "";
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (enabled && Hit(position)) { GUIUtility.keyboardControl = GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    if (!enabled || GUIUtility.keyboardControl != id) break;
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                    else if (e.character >= ' ' && e.character != (char)127 && (maxLength < 0 || text.Length < maxLength)) text += e.character;
                    else break;
                    changed = true;
                    e.Use();
                    break;
            }
            return text;
        }
    }

    public class GUIContent
    {
        public static GUIContent none => new("");
        public string text { get; set; }
        public Texture image { get; set; }
        public string tooltip { get; set; }
        public GUIContent() : this("") { }
        public GUIContent(string text) : this(text, null, "") { }
        public GUIContent(string text, Texture image, string tooltip) { this.text = text ?? ""; this.image = image; this.tooltip = tooltip ?? ""; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
        internal RectOffset Copy() => new(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;
        internal GUIStyleState Copy() => new() { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public static GUIStyle none => new() { name = "none" };
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new();
        public GUIStyleState hover { get; set; } = new();
        public GUIStyleState active { get; set; } = new();
        public GUIStyleState focused { get; set; } = new();
        public GUIStyleState onNormal { get; set; } = new();
        public GUIStyleState onHover { get; set; } = new();
        public GUIStyleState onActive { get; set; } = new();
        public GUIStyleState onFocused { get; set; } = new();
        public RectOffset border { get; set; } = new();
        public RectOffset padding { get; set; } = new();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public TextClipping clipping { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            border = other.border.Copy(); padding = other.padding.Copy();
        }
        int Size => fontSize > 0 ? fontSize : (font ?? GUI.skin.font)?.fontSize > 0 ? (font ?? GUI.skin.font).fontSize : 13;
        public float lineHeight => MathF.Round(Size * 1.15f);
        string Plain(string text) => richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";
        public Vector2 CalcSize(GUIContent content)
        {
            var lines = Plain(content.text).Split('\n');
            var width = lines.Max(l => Font.Width(l, Size));
            var height = lines.Length * lineHeight;
            if (content.image != null) { width += content.image.width; height = Math.Max(height, content.image.height); }
            return new Vector2(width + padding.horizontal, height + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            var room = width - padding.horizontal;
            var lines = 0;
            foreach (var line in Plain(content.text).Split('\n'))
            {
                if (!wordWrap || room <= 0) { lines++; continue; }
                var count = 1; var used = 0f;
                foreach (var word in line.Split(' '))
                {
                    var w = Font.Width(word + " ", Size);
                    if (used > 0 && used + w > room) { count++; used = 0; }
                    used += w;
                }
                lines += count;
            }
            return lines * lineHeight + padding.vertical;
        }
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus) { }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle label { get; set; }
        public GUIStyle textField { get; set; }
        public GUIStyle textArea { get; set; }
        public GUIStyle toggle { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        internal static GUISkin CreateDefault()
        {
            GUIStyle Style(string name, TextAnchor anchor, bool wrap, RectOffset padding) =>
                new() { name = name, alignment = anchor, wordWrap = wrap, padding = padding, normal = { textColor = new Color(.9f, .9f, .9f) } };
            return new GUISkin
            {
                name = "GameSkin",
                font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"),
                box = Style("box", TextAnchor.UpperCenter, false, new(4, 4, 4, 4)),
                button = Style("button", TextAnchor.MiddleCenter, false, new(6, 6, 3, 3)),
                label = Style("label", TextAnchor.UpperLeft, true, new(2, 2, 1, 2)),
                textField = Style("textfield", TextAnchor.UpperLeft, false, new(3, 3, 3, 3)),
                textArea = Style("textarea", TextAnchor.UpperLeft, true, new(3, 3, 3, 3)),
                toggle = Style("toggle", TextAnchor.UpperLeft, false, new(15, 0, 3, 0)),
                horizontalSlider = Style("horizontalslider", TextAnchor.UpperLeft, false, new(-1, -1, 0, 0)),
            };
        }
        internal override Object Clone()
        {
            var copy = (GUISkin)base.Clone();
            copy.box = new(box); copy.button = new(button); copy.label = new(label); copy.textField = new(textField); copy.textArea = new(textArea);
            copy.toggle = new(toggle); copy.horizontalSlider = new(horizontalSlider);
            return copy;
        }
    }

    public struct CharacterInfo
    {
        public int advance, minY, maxY;
    }

    public sealed class Font : Object
    {
        public int fontSize { get; internal set; }
        public int ascent => (int)MathF.Round((fontSize > 0 ? fontSize : 16) * .9f);
        public Material material { get; set; } = new Material((Shader)null);
        public Font(string name) { this.name = name; }
        /// <summary>
        /// Keeps only the first name and the size. No OS font is loaded, unlike in Unity.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new(fontnames.FirstOrDefault() ?? "") { fontSize = size };
        /// <summary>
        /// Does nothing here, while Unity rasterises the characters into the font texture.
        /// GetCharacterInfo below does not depend on it.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
        // Glyph metrics are estimates from the character's kind: no font is rasterised here.
        public bool GetCharacterInfo(char ch, out CharacterInfo info, int size = 0, FontStyle style = FontStyle.Normal)
        {
            if (size <= 0) size = fontSize > 0 ? fontSize : 16;
            var advance = (int)MathF.Round(Advance(ch) * size);
            info = new CharacterInfo { advance = advance, minY = -(int)MathF.Round(size * .2f), maxY = (int)MathF.Round(size * .75f) };
            // Always succeeds here, unlike in Unity, which gives false for a character not yet
            // requested into the font texture.
            return true;
        }
        internal static float Advance(char c) =>
            c >= 0x2E80 ? 1f : " .,:;'!|iIlj()[]".IndexOf(c) >= 0 ? .3f : "mwMW@%".IndexOf(c) >= 0 ? .85f : char.IsUpper(c) ? .65f : .52f;
        internal static float Width(string text, int size) { var w = 0f; foreach (var c in text) w += Advance(c); return MathF.Ceiling(w * size); }
    }
}
